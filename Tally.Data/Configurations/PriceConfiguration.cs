/*
 * Maps Price as a time series per asset: at most one price per asset per timestamp, with a
 * required, length-capped source, and every price is deleted with its asset.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Prices;

namespace Tally.Data.Configurations;

public class PriceConfiguration : IEntityTypeConfiguration<Price>
{
    public void Configure(EntityTypeBuilder<Price> builder)
    {
        builder.Property(price => price.Source).IsRequired().HasMaxLength(Price.SourceMaxLength);
        // Writing a second price for the same asset and timestamp fails, whatever the source.
        builder.HasIndex(price => new { price.AssetId, price.Timestamp }).IsUnique();

        builder.HasOne(price => price.Asset)
            .WithMany()
            .HasForeignKey(price => price.AssetId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
