/*
 * Maps WalletChain, the per-chain sync state of a wallet: the chain is required, and LastSyncError
 * and SyncCursor are capped. There is one row per wallet and chain, and the rows are deleted with
 * the wallet.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Wallets;

namespace Tally.Data.Configurations;

public class WalletChainConfiguration : IEntityTypeConfiguration<WalletChain>
{
    public void Configure(EntityTypeBuilder<WalletChain> builder)
    {
        builder.Property(chain => chain.Chain).IsRequired().HasMaxLength(20);
        // Error text longer than the cap is not truncated here, so callers storing long messages
        // must shorten them first.
        builder.Property(chain => chain.LastSyncError).HasMaxLength(2000);
        builder.Property(chain => chain.SyncCursor).HasMaxLength(200);

        // One sync state per wallet per chain; adding a chain twice fails.
        builder.HasIndex(chain => new { chain.WalletId, chain.Chain }).IsUnique();

        // Weak ownership: a chain state has no standalone meaning without its wallet.
        builder.HasOne(chain => chain.Wallet)
            .WithMany(wallet => wallet.Chains)
            .HasForeignKey(chain => chain.WalletId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
