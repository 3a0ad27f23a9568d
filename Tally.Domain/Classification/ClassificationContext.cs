using Tally.Domain.Labels;

namespace Tally.Domain.Classification;

/// <summary>Identifies a smart-contract address ("air dropper", "DEX router", "AMM pool", ...).</summary>
public sealed record KnownContract(string Protocol, ContractKind Kind);

/// <summary>
/// The user-managed knowledge the classifier leans on: which addresses are "mine", which contracts
/// are known, and which assets are spam/scam. Deliberately a plain data holder — no lookups over
/// storage here — so the classifier stays a pure function and trivially testable.
/// </summary>
public sealed class ClassificationContext
{
    /// <summary>All wallet/custody addresses the user considers their own (any chain).</summary>
    public required IReadOnlySet<string> OwnedAddresses { get; init; }

    /// <summary>Known contracts keyed by address → what it is.</summary>
    public IReadOnlyDictionary<string, KnownContract> Contracts { get; init; } =
        new Dictionary<string, KnownContract>();

    /// <summary>Asset symbols flagged as scam/spam.</summary>
    public IReadOnlySet<string> SpamAssets { get; init; } = new HashSet<string>();

    /// <summary>Asset symbols the user chose to ignore entirely.</summary>
    public IReadOnlySet<string> IgnoredAssets { get; init; } = new HashSet<string>();

    /// <summary>Wrapped-native token addresses → their native symbol (e.g. WETH → ETH).</summary>
    public IReadOnlyDictionary<string, string> WrappedNative { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Null address yields null rather than throwing, so callers can pass a transaction's optional
    /// To directly. Lookup uses whatever comparer the Contracts dictionary was built with; the
    /// default one is case-sensitive, so differently cased addresses miss.
    /// </summary>
    public KnownContract? Contract(string? address) =>
        address is not null && Contracts.TryGetValue(address, out var contract) ? contract : null;

    /// <summary>
    /// A null address is never owned. Matching follows the comparer of OwnedAddresses, so
    /// mixed-case addresses match only if the set was built case-insensitive.
    /// </summary>
    public bool Owns(string? address) => address is not null && OwnedAddresses.Contains(address);
}
