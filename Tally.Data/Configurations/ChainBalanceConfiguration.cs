/*
 * Maps ChainBalance as a join between a wallet and an asset: there is at most one row per pair,
 * and the row is removed when either the wallet or the asset is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Balances;

namespace Tally.Data.Configurations;

public class ChainBalanceConfiguration : IEntityTypeConfiguration<ChainBalance>
{
    public void Configure(EntityTypeBuilder<ChainBalance> builder)
    {
        // Repeat writes for the same wallet and asset must update the existing row; a second
        // insert violates this index.
        builder.HasIndex(balance => new { balance.WalletId, balance.AssetId }).IsUnique();

        builder.HasOne(balance => balance.Wallet)
            .WithMany()
            .HasForeignKey(balance => balance.WalletId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting an asset also deletes every balance held in it.
        builder.HasOne(balance => balance.Asset)
            .WithMany()
            .HasForeignKey(balance => balance.AssetId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
