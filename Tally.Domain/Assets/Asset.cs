using Tally.Domain.Operations;

namespace Tally.Domain.Assets;

/// <summary>A token or a chain's native coin.</summary>
public class Asset : Entity
{
    /// <summary>Reserved contract value for the chain's native coin.</summary>
    public const string NativeContract = "native";

    /// <summary>
    /// Length limits for the text columns below.
    /// </summary>
    public const int ContractMaxLength = 100;
    public const int SymbolMaxLength = 50;
    public const int NameMaxLength = 200;
    public const int PriceIdMaxLength = 200;

    /// <summary>ChainInfo.Key — "bsc", "polygon", "sonic", "solana", "ton".</summary>
    public string Chain { get; set; } = null!;

    /// <summary>NativeContract for the native coin, otherwise the token's contract or mint address.</summary>
    public string Contract { get; set; } = null!;

    public string? Symbol { get; set; }
    public string? Name { get; set; }

    /// <summary>Decimal places of the asset.</summary>
    public int Decimals { get; set; }

    /// <summary>Marks the asset as spam.</summary>
    public bool IsSpam { get; set; }

    /// <summary>Locks the automatic spam detector out of this asset (manual classification wins).</summary>
    public bool SpamSetManually { get; set; }

    /// <summary>True for a liquid-staking receipt token.</summary>
    public bool IsStakingShare { get; set; }

    /// <summary>The native coin a wrapper folds onto; null on every other row.</summary>
    public long? CanonicalAssetId { get; set; }
    /// <summary>
    /// Navigation for CanonicalAssetId.
    /// </summary>
    public Asset? CanonicalAsset { get; set; }

    /// <summary>The asset's price id, e.g. "coingecko:the-open-network".</summary>
    public string? PriceId { get; set; }

    /// <summary>
    /// Exact, case-sensitive comparison with the reserved value.
    /// </summary>
    public bool IsNative => Contract == NativeContract;
}
