using Tally.Domain.Assets;

namespace Tally.Domain.Prices;

/// <summary>
/// Market reference price for an asset at an instant, in USD and EUR, as
/// recorded by one source.
/// </summary>
public class Price : Entity
{
    /// <summary>
    /// Upper length of the source name.
    /// </summary>
    public const int SourceMaxLength = 300;

    public long AssetId { get; set; }
    public Asset Asset { get; set; } = null!;

    /// <summary>The instant the price applies to.</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Null when the source had no USD rate for the asset.</summary>
    public decimal? Usd { get; set; }

    /// <summary>The USD->EUR conversion the provider reported alongside the tick.</summary>
    public decimal? UsdEurRate { get; set; }

    /// <summary>
    /// Nullable like the USD price; nothing shown here derives it from Usd and UsdEurRate.
    /// </summary>
    public decimal? Eur { get; set; }

    public string Source { get; set; } = null!;
    public DateTime FetchedAt { get; set; }
}
