/*
 * Maps ContractLabel to storage by making its chain, address and protocol required columns, each
 * with a length cap.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Labels;

namespace Tally.Data.Configurations;

public class ContractLabelConfiguration : IEntityTypeConfiguration<ContractLabel>
{
    public void Configure(EntityTypeBuilder<ContractLabel> builder)
    {
        // The 20-character cap on Chain matches the width that every other configuration here
        // gives its Chain column.
        builder.Property(label => label.Chain).IsRequired().HasMaxLength(20);
        builder.Property(label => label.Address).IsRequired().HasMaxLength(ContractLabel.AddressMaxLength);
        builder.Property(label => label.Protocol).IsRequired().HasMaxLength(ContractLabel.ProtocolMaxLength);
        // At most one label per contract address on each chain.
        builder.HasIndex(label => new { label.Chain, label.Address }).IsUnique();
    }
}
