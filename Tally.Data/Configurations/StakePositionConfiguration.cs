/*
 * Maps StakePosition per wallet, chain and address. Validator is optional, and positions are
 * deleted with their wallet.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Staking;

namespace Tally.Data.Configurations;

public class StakePositionConfiguration : IEntityTypeConfiguration<StakePosition>
{
    public void Configure(EntityTypeBuilder<StakePosition> builder)
    {
        builder.Property(position => position.Chain).IsRequired().HasMaxLength(20);
        builder.Property(position => position.Address).IsRequired().HasMaxLength(100);
        // No IsRequired here, so Validator may be null.
        builder.Property(position => position.Validator).HasMaxLength(100);

        // Uniqueness covers all three columns, so one wallet can hold positions at several
        // addresses on one chain, or the same address on different chains.
        builder.HasIndex(position => new { position.WalletId, position.Chain, position.Address }).IsUnique();

        builder.HasOne(position => position.Wallet)
            .WithMany()
            .HasForeignKey(position => position.WalletId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
