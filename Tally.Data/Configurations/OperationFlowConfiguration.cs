/*
 * Maps OperationFlow as a child of Operation. Flows are removed together with their operation, but
 * they block deletion of the wallet or asset they reference.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Operations;

namespace Tally.Data.Configurations;

public class OperationFlowConfiguration : IEntityTypeConfiguration<OperationFlow>
{
    public void Configure(EntityTypeBuilder<OperationFlow> builder)
    {
        builder.HasOne(flow => flow.Operation)
            .WithMany(operation => operation.Flows)
            .HasForeignKey(flow => flow.OperationId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict means a wallet can't be deleted while any flow points at it, even though its
        // balances and chain states cascade; the delete fails until those flows are gone.
        builder.HasOne(flow => flow.Wallet)
            .WithMany()
            .HasForeignKey(flow => flow.WalletId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(flow => flow.Asset)
            .WithMany()
            .HasForeignKey(flow => flow.AssetId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
