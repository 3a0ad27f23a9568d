using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Operations;

namespace Tally.Data.Configurations;

public class OperationOverrideConfiguration : IEntityTypeConfiguration<OperationOverride>
{
    public void Configure(EntityTypeBuilder<OperationOverride> builder)
    {
        builder.Property(item => item.Chain).IsRequired().HasMaxLength(20);
        builder.Property(item => item.Hash).IsRequired().HasMaxLength(100);
        builder.Property(item => item.Note).HasMaxLength(1000);

        // Deliberately a loose (Chain, Hash) pair with no foreign key: an override may exist
        // before the raw transaction has been synced.
        builder.HasIndex(item => new { item.Chain, item.Hash }).IsUnique();
    }
}
