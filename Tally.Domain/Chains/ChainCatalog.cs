namespace Tally.Domain.Chains;

/// <summary>Per-chain static configuration.</summary>
public sealed record ChainInfo(
    string Key,
    string Name,
    ChainFamily Family,
    long? EvmChainId,
    string NativeSymbol,
    string NativeName,
    int NativeDecimals,
    string? WrappedNativeContract,
    string ExplorerTxUrl,
    string ExplorerAccountUrl,
    string? NativePriceId = null,
    // Alchemy network id for the prices API; null when Alchemy has none for the chain.
    string? AlchemyNetwork = null,
    // LI.FI chain id; null when LI.FI has no route for the chain.
    long? LifiChainId = null)
{
    /// <summary>Synthetic hash prefix for reward events that have no transaction of their own
    /// but that must get a clickable link. Followed by "{reward address}:{unix ms}";
    /// <see cref="TxUrl"/> resolves it to the reward address's account URL.</summary>
    public const string RewardHashPrefix = "reward:";

    /// <summary>Explorer URL for a hash; a reward hash links to the account page instead.</summary>
    public string? TxUrl(string hash)
    {
        // Ordinal match, so culture settings cannot change the prefix test.
        if (hash.StartsWith(RewardHashPrefix, StringComparison.Ordinal))
        {
            var rest = hash[RewardHashPrefix.Length..];
            // The last colon splits off the timestamp, so a reward address that holds colons still
            // comes through whole.
            var colon = rest.LastIndexOf(':');

            // Needs a non-empty address before the colon; a malformed reward hash gives no link
            // instead of a broken one.
            return colon > 0 ? string.Format(ExplorerAccountUrl, rest[..colon]) : null;
        }

        // Explorer templates take the hash as placeholder {0}.
        return string.Format(ExplorerTxUrl, hash);
    }
}

public static class ChainCatalog
{
    /// <summary>Keys of the supported chains.</summary>
    public const string Bsc = "bsc";
    public const string Polygon = "polygon";
    public const string Sonic = "sonic";
    public const string Solana = "solana";
    public const string Ton = "ton";

    public static readonly IReadOnlyList<ChainInfo> All =
    [
        new(Bsc, "BNB Smart Chain", ChainFamily.Evm, 56, "BNB", "BNB", 18,
            "0xbb4cdb9cbd36b01bd1cbaebf2de08d9173bc095c",
            "https://bscscan.com/tx/{0}", "https://bscscan.com/address/{0}",
            AlchemyNetwork: "bnb-mainnet", LifiChainId: 56),

        new(Polygon, "Polygon", ChainFamily.Evm, 137, "POL", "Polygon Ecosystem Token", 18,
            "0x0d500b1d8e8ef31e21c99d1db9a6444d3adf1270",
            "https://polygonscan.com/tx/{0}", "https://polygonscan.com/address/{0}",
            AlchemyNetwork: "polygon-mainnet", LifiChainId: 137),

        new(Sonic, "Sonic", ChainFamily.Evm, 146, "S", "Sonic", 18,
            "0x039e2fb66102314ce7b64ce5ce3e5183bc94ad38",
            "https://sonicscan.org/tx/{0}", "https://sonicscan.org/address/{0}",
            LifiChainId: 146),

        new(Solana, "Solana", ChainFamily.Solana, null, "SOL", "Solana", 9,
            "So11111111111111111111111111111111111111112",
            "https://solscan.io/tx/{0}", "https://solscan.io/account/{0}",
            AlchemyNetwork: "solana-mainnet", LifiChainId: 1151111081099710),

        new(Ton, "TON", ChainFamily.Ton, null, "TON", "Toncoin", 9,
            null,
            "https://tonviewer.com/transaction/{0}", "https://tonviewer.com/{0}",
            NativePriceId: "coingecko:the-open-network"),
    ];

    /// <summary>
    /// Built from All once at type load; two chains with the same key would make ToDictionary
    /// throw.
    /// </summary>
    private static readonly Dictionary<string, ChainInfo> _byKey = All.ToDictionary(chain => chain.Key, StringComparer.Ordinal);

    /// <summary>
    /// A null or unknown key gives null; Get throws instead.
    /// </summary>
    public static ChainInfo? Find(string? key) => key is not null && _byKey.TryGetValue(key, out var chain) ? chain : null;

    public static ChainInfo Get(string key) => Find(key) ?? throw new ArgumentException($"Unknown chain '{key}'.", nameof(key));

    /// <summary>
    /// Null when no chain has that LI.FI id; chains without one never match.
    /// </summary>
    public static ChainInfo? ByLifiChainId(long id) => All.FirstOrDefault(chain => chain.LifiChainId == id);

    public static IEnumerable<ChainInfo> OfFamily(ChainFamily family) => All.Where(chain => chain.Family == family);
}
