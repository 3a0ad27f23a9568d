/*
 * Serves EVM scan data and balances by forwarding to an AlchemyClient. FetchAsync makes one pass
 * over the window's transfers: it turns them into records, then adds a receipt-based record for
 * each hash that SentBy yields for the address, then resolves metadata for tokens outside the
 * caller's known set. The other members pass straight through to the client.
 */
using System.Numerics;

namespace Tally.Chains.Evm;

/// <summary>
/// EVM data through Alchemy's enhanced, Transfers-API-backed calls.
/// </summary>
public class AlchemyEvmProvider : IEvmProvider
{
    private AlchemyClient _client;

    public const string ProviderName = "alchemy";

    public AlchemyEvmProvider(AlchemyClient client)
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
        var transfers = await _client.GetTransfersAsync(address, fromBlock, toBlock, cancellationToken);

        var records = EvmRecords.ToRecords(transfers).ToList();

        // Receipts are requested one hash at a time, each awaited before the next, so the window
        // costs one client round trip per yielded hash; their records come after all the transfer
        // records in the list.
        foreach (var (hash, block, timestamp) in EvmRecords.SentBy(transfers, address))
        {
            var (receipt, transaction) = await _client.GetReceiptAsync(hash, cancellationToken);
            records.Add(EvmRecords.ToReceiptRecord(hash, block, timestamp, receipt, transaction));
        }

        // Tokens not yet in the catalog get their metadata resolved through Alchemy.
        var tokens = new List<TokenInfo>();
        foreach (var token in EvmRecords.Tokens(transfers))
        {
            // Known contracts keep the values taken from the transfers and skip the metadata
            // request; how contract strings match depends on the comparer of the set the caller
            // passed.
            if (knownTokens.Contains(token.Contract))
            {
                tokens.Add(token);
                continue;
            }

            var metadata = await _client.GetTokenMetadataAsync(token.Contract, cancellationToken);
            // A missing symbol or decimals value falls back to the value taken from the transfers,
            // while Name is always taken from the metadata.
            tokens.Add(token with
            {
                Symbol = metadata.Symbol ?? token.Symbol,
                Name = metadata.Name,
                Decimals = metadata.Decimals ?? token.Decimals,
            });
        }

        return new EvmBatch(records, tokens, EvmRecords.StakingShareContracts(transfers).ToList());
    }

    public Task<BigInteger> GetBalanceAsync(string address, CancellationToken cancellationToken)
    {
        return _client.GetBalanceAsync(address, cancellationToken);
    }

    public async Task<IReadOnlyDictionary<string, BigInteger>> GetTokenBalancesAsync(
        string address,
        IReadOnlyList<string> contracts,
        CancellationToken cancellationToken)
    {
        return await _client.GetTokenBalancesAsync(address, contracts, cancellationToken);
    }

    public Task<string> CallAsync(string to, string data, CancellationToken cancellationToken)
    {
        return _client.CallAsync(to, data, cancellationToken);
    }
}
