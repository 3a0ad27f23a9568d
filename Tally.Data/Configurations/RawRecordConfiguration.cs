/*
 * Maps RawRecord as a child of RawTransaction. Each record carries a length-capped fingerprint and
 * a JSON payload, and a fingerprint is unique only within its transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Data.Conventions;
using Tally.Domain.Raw;

namespace Tally.Data.Configurations;

public class RawRecordConfiguration : IEntityTypeConfiguration<RawRecord>
{
    public void Configure(EntityTypeBuilder<RawRecord> builder)
    {
        // Fingerprint is required, so a record without one cannot be stored.
        builder.Property(record => record.Fingerprint).IsRequired().HasMaxLength(RawRecord.FingerprintMaxLength);

        // Payload is flagged for the json_valid check constraint.
        builder.Property(record => record.Payload).IsRequired().IsJson();

        // The same fingerprint may appear under different transactions; only a repeat inside one
        // transaction is rejected.
        builder.HasIndex(record => new { record.RawTransactionId, record.Fingerprint }).IsUnique();

        // Cascade: a record carries no independent meaning without its transaction.
        builder.HasOne(record => record.RawTransaction)
            .WithMany(transaction => transaction.Records)
            .HasForeignKey(record => record.RawTransactionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
