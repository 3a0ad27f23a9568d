using System.Numerics;

namespace Tally.Chains.Evm;

/// <summary>
/// The full data source for an EVM link: a scan yields <see cref="ChainRecord"/>s
/// plus the link's token catalog.
/// </summary>
public interface IEvmProvider
{
    /// <summary>Registry key of the provider.</summary>
    string Name { get; }

    /// <summary>
    /// Highest block the provider currently reports; callers use it to bound a scan window.
    /// </summary>
    Task<long> GetLatestBlockAsync(CancellationToken cancellationToken);

    /// <summary>
    /// One scan window: normal + internal + token activity for the address.
    /// A contract already in <paramref name="knownTokens"/> (the link's prior
    /// catalog) may come back without freshly resolved metadata.
    /// </summary>
    Task<EvmBatch> FetchAsync(
        string address,
        long fromBlock,
        long toBlock,
        IReadOnlySet<string> knownTokens,
        CancellationToken cancellationToken);

    /// <summary>Current native balance in wei.</summary>
    Task<BigInteger> GetBalanceAsync(string address, CancellationToken cancellationToken);

    /// <summary>Current balances for the given token contracts, keyed by contract.</summary>
    Task<IReadOnlyDictionary<string, BigInteger>> GetTokenBalancesAsync(
        string address,
        IReadOnlyList<string> contracts,
        CancellationToken cancellationToken);

    /// <summary>Read-only contract call.</summary>
    Task<string> CallAsync(string to, string data, CancellationToken cancellationToken);
}
