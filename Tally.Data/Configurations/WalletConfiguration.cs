/*
 * Maps Wallet with a required label and address, unique per family.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Wallets;

namespace Tally.Data.Configurations;

public class WalletConfiguration : IEntityTypeConfiguration<Wallet>
{
    public void Configure(EntityTypeBuilder<Wallet> builder)
    {
        builder.Property(wallet => wallet.Label).IsRequired().HasMaxLength(100);
        builder.Property(wallet => wallet.Address).IsRequired().HasMaxLength(100);

        // The same address under two different families gives two wallets; a duplicate within one
        // family fails.
        builder.HasIndex(wallet => new { wallet.Family, wallet.Address }).IsUnique();
    }
}
