/*
 * Serves EVM scan data and balances from an EtherscanClient. FetchAsync awaits the normal,
 * internal and token list requests in that order, one after another, and concatenates their
 * records in the same order. Tokens come only from token events, and staking share contracts come
 * from the normal and token lists. knownTokens is never read, so no metadata lookup takes place.
 */
using System.Globalization;
using System.Numerics;

namespace Tally.Chains.Evm;

/// <summary>
/// EVM data through the Etherscan API.
/// </summary>
public class EtherscanEvmProvider : IEvmProvider
{
    private EtherscanClient _client;

    public const string ProviderName = "etherscan";

    public EtherscanEvmProvider(EtherscanClient client)
    {
        _client = client;
    }

    public string Name => ProviderName;

    public Task<long> GetLatestBlockAsync(CancellationToken cancellationToken)
    {
        return _client.GetLatestBlockAsync(cancellationToken);
    }

    public async Task<EvmBatch> FetchAsync(
        string address,
        long fromBlock,
        long toBlock,
        IReadOnlySet<string> knownTokens,
        CancellationToken cancellationToken)
    {
        var normal = await _client.ListAsync(EtherscanList.Normal, address, fromBlock, toBlock, cancellationToken);
        var internals = await _client.ListAsync(EtherscanList.Internal, address, fromBlock, toBlock, cancellationToken);
        var tokenEvents = await _client.ListAsync(EtherscanList.Token, address, fromBlock, toBlock, cancellationToken);

        var records = EtherscanRecords.ToRecords(EtherscanList.Normal, normal)
            .Concat(EtherscanRecords.ToRecords(EtherscanList.Internal, internals))
            .Concat(EtherscanRecords.ToRecords(EtherscanList.Token, tokenEvents))
            .ToList();

        return new EvmBatch(
            records,
            EtherscanRecords.Tokens(tokenEvents).ToList(),
            EtherscanRecords.StakingShareContracts(normal, tokenEvents).ToList());
    }

    public async Task<BigInteger> GetBalanceAsync(string address, CancellationToken cancellationToken)
    {
        // The client returns the balance as a decimal string; Parse with the invariant culture
        // throws on anything non-numeric rather than returning zero.
        return BigInteger.Parse(await _client.GetNativeBalanceAsync(address, cancellationToken), CultureInfo.InvariantCulture);
    }

    public async Task<IReadOnlyDictionary<string, BigInteger>> GetTokenBalancesAsync(
        string address,
        IReadOnlyList<string> contracts,
        CancellationToken cancellationToken)
    {
        // Ordinal keys mean that contract strings differing only in letter case become separate
        // entries.
        var balances = new Dictionary<string, BigInteger>(StringComparer.Ordinal);

        // One request per contract, each awaited in turn; an empty list yields an empty
        // dictionary, and a repeated contract is fetched again and overwrites its earlier value.
        foreach (var contract in contracts)
        {
            var balance = await _client.GetTokenBalanceAsync(contract, address, cancellationToken);
            balances[contract] = BigInteger.Parse(balance, CultureInfo.InvariantCulture);
        }

        return balances;
    }

    public Task<string> CallAsync(string to, string data, CancellationToken cancellationToken)
    {
        return _client.CallAsync(to, data, cancellationToken);
    }
}
