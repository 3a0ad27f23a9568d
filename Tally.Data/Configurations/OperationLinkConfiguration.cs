/*
 * Maps OperationLink as a directed pair of operations. Each ordered pair appears at most once, and
 * the link disappears when either operation is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Operations;

namespace Tally.Data.Configurations;

public class OperationLinkConfiguration : IEntityTypeConfiguration<OperationLink>
{
    public void Configure(EntityTypeBuilder<OperationLink> builder)
    {
        // The pair is ordered, so (A, B) and (B, A) are two distinct rows and both are allowed.
        builder.HasIndex(link => new { link.OutOperationId, link.InOperationId }).IsUnique();

        builder.HasOne(link => link.OutOperation)
            .WithMany()
            .HasForeignKey(link => link.OutOperationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Either end cascading is enough: deleting the out or the in operation removes the link.
        builder.HasOne(link => link.InOperation)
            .WithMany()
            .HasForeignKey(link => link.InOperationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
