/*
 * Maps the Asset entity to storage: required, length-capped chain and contract columns, a unique
 * (Chain, Contract) index, and an optional link from an asset to a canonical asset of the same
 * type. IsNative is left out of the table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Assets;

namespace Tally.Data.Configurations;

public class AssetConfiguration : IEntityTypeConfiguration<Asset>
{
    public void Configure(EntityTypeBuilder<Asset> builder)
    {
        builder.Property(asset => asset.Chain).IsRequired().HasMaxLength(20);
        builder.Property(asset => asset.Contract).IsRequired().HasMaxLength(Asset.ContractMaxLength);
        builder.Property(asset => asset.Symbol).HasMaxLength(Asset.SymbolMaxLength);
        builder.Property(asset => asset.Name).HasMaxLength(Asset.NameMaxLength);
        builder.Property(asset => asset.PriceId).HasMaxLength(Asset.PriceIdMaxLength);

        // A contract address is unique per chain, so the same address on two chains gives two
        // rows, while a second insert of an existing pair fails at the database.
        builder.HasIndex(asset => new { asset.Chain, asset.Contract }).IsUnique();

        // Self-reference: deleting a canonical asset clears the link on its variants.
        builder.HasOne(asset => asset.CanonicalAsset)
            .WithMany()
            .HasForeignKey(asset => asset.CanonicalAssetId)
            .OnDelete(DeleteBehavior.SetNull);

        // IsNative gets no column, so it can't appear in a LINQ filter that must be translated to
        // SQL.
        builder.Ignore(asset => asset.IsNative);
    }
}
