/*
 * Maps Setting as a key/value table with a unique, capped key, a required value and an optional,
 * capped UpdatedBy.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Tally.Domain.Settings;

namespace Tally.Data.Configurations;

public class SettingConfiguration : IEntityTypeConfiguration<Setting>
{
    public void Configure(EntityTypeBuilder<Setting> builder)
    {
        builder.Property(setting => setting.Key).IsRequired().HasMaxLength(100);
        // A second row with an existing key fails, so changes must update in place.
        builder.HasIndex(setting => setting.Key).IsUnique();

        // Required forbids null only; an empty string is still accepted.
        builder.Property(setting => setting.Value).IsRequired();
        builder.Property(setting => setting.UpdatedBy).HasMaxLength(200);
    }
}
