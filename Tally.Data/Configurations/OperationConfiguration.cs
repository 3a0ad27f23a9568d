/*
 * Maps Operation, the row derived from a RawTransaction: its chain and hash are required and
 * capped by the raw transaction's hash limit, and they are unique together. Time is indexed, and
 * the row is tied one-to-one to its raw transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Operations;
using Tally.Domain.Raw;

namespace Tally.Data.Configurations;

public class OperationConfiguration : IEntityTypeConfiguration<Operation>
{
    public void Configure(EntityTypeBuilder<Operation> builder)
    {
        builder.Property(operation => operation.Chain).IsRequired().HasMaxLength(20);
        // The hash length reuses RawTransaction's limit, so any hash the raw table accepts also
        // fits here.
        builder.Property(operation => operation.Hash).IsRequired().HasMaxLength(RawTransaction.HashMaxLength);
        builder.Property(operation => operation.Protocol).HasMaxLength(Operation.ProtocolMaxLength);
        builder.Property(operation => operation.Method).HasMaxLength(Operation.MethodMaxLength);
        // The note shares OperationOverride's limit, so an override note can be copied in without
        // truncation.
        builder.Property(operation => operation.Note).HasMaxLength(OperationOverride.NoteMaxLength);

        builder.HasIndex(operation => new { operation.Chain, operation.Hash }).IsUnique();
        // Non-unique: many operations can share a timestamp; the index only speeds filtering and
        // ordering by time.
        builder.HasIndex(operation => operation.Time);

        // One derived Operation per RawTransaction: enforces the 1:1 at the storage layer.
        builder.HasIndex(operation => operation.RawTransactionId).IsUnique();

        // The navigation is declared as many-to-one, and the unique index above narrows it to
        // one-to-one. Deleting the raw transaction deletes its operation, and through
        // OperationFlowConfiguration its flows.
        builder.HasOne(operation => operation.RawTransaction)
            .WithMany()
            .HasForeignKey(operation => operation.RawTransactionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
