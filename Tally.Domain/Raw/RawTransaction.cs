namespace Tally.Domain.Raw;

/// <summary>
/// A fetched on chain event with no operator established type, grouped by
/// transaction.
/// </summary>
public class RawTransaction : Entity
{
    /// <summary>
    /// Length limits, presumably for the storage columns; longer values are not cut here.
    /// </summary>
    public const int HashMaxLength = 100;
    public const int ProviderMaxLength = 50;

    /// <summary>Chain name as stored on wallets and flows.</summary>
    public string Chain { get; set; } = null!;

    /// <summary>Chain's transaction identifier; the fetches key on it.</summary>
    public string Hash { get; set; } = null!;

    /// <summary>
    /// Stored alongside the time; nothing shown here orders by it.
    /// </summary>
    public long BlockNumber { get; set; }

    /// <summary>On chain timestamp.</summary>
    public DateTime Time { get; set; }

    /// <summary>The name of the chain provider that produced the records.</summary>
    public string Provider { get; set; } = null!;

    /// <summary>When the platform stored the transaction.</summary>
    public DateTime FetchedAt { get; set; }

    /// <summary>
    /// Records of one transaction; the fingerprint tells them apart within it.
    /// </summary>
    public List<RawRecord> Records { get; set; } = new();
}
