using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Operations;
using Tally.Domain.Raw;

namespace Tally.Data.Configurations;

public class OperationOverrideConfiguration : IEntityTypeConfiguration<OperationOverride>
{
    public void Configure(EntityTypeBuilder<OperationOverride> builder)
    {
        builder.Property(item => item.Chain).IsRequired().HasMaxLength(20);
        builder.Property(item => item.Hash).IsRequired().HasMaxLength(RawTransaction.HashMaxLength);
        builder.Property(item => item.Note).HasMaxLength(OperationOverride.NoteMaxLength);

        // Deliberately a loose (Chain, Hash) pair with no foreign key: an override may exist
        // before the raw transaction has been synced.
        builder.HasIndex(item => new { item.Chain, item.Hash }).IsUnique();
    }
}
