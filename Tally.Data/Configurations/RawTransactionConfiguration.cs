/*
 * Maps RawTransaction: chain, hash and provider are required and length-capped. A transaction is
 * unique by (Chain, Hash), and Time is indexed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Raw;

namespace Tally.Data.Configurations;

public class RawTransactionConfiguration : IEntityTypeConfiguration<RawTransaction>
{
    public void Configure(EntityTypeBuilder<RawTransaction> builder)
    {
        builder.Property(transaction => transaction.Chain).IsRequired().HasMaxLength(20);
        builder.Property(transaction => transaction.Hash).IsRequired().HasMaxLength(RawTransaction.HashMaxLength);
        builder.Property(transaction => transaction.Provider).IsRequired().HasMaxLength(RawTransaction.ProviderMaxLength);
        // Provider is not part of the key, so the same chain and hash fetched from two providers
        // must share one row.
        builder.HasIndex(transaction => new { transaction.Chain, transaction.Hash }).IsUnique();
        // Non-unique index for filtering and ordering by time.
        builder.HasIndex(transaction => transaction.Time);
    }
}
