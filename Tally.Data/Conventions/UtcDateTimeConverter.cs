using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Tally.Data.Conventions;

// SQLite string columns store what they're given and hand it back verbatim: normalize on
// both sides so every stored value reads back with Kind == Utc.
public class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
{
    /// <summary>
    /// Local values are shifted to UTC. Unspecified values are relabelled as UTC without any shift,
    /// so their clock time must already be UTC.
    /// </summary>
    public UtcDateTimeConverter()
        : base(
            value => value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc),
            value => DateTime.SpecifyKind(value, DateTimeKind.Utc))
    {
    }
}
