/*
 * Runs classification over stored raw transactions, either all of them or a given set of ids, in
 * chunks of 200 that are each passed to ClassifyBatchAsync, with the EF Core change tracker
 * cleared after each chunk. BuildContextAsync loads per-chain lookup data into a
 * ClassificationContext: contract labels, spam and staking-share asset contracts, and the chain's
 * wrapped native contract, all keyed with ordinal (case-sensitive) comparison.
 */
using Microsoft.EntityFrameworkCore;

using Tally.Chains.Evm;
using Tally.Chains.Solana;
using Tally.Chains.Ton;
using Tally.Domain.Assets;
using Tally.Domain.Chains;
using Tally.Domain.Classification;
using Tally.Domain.Labels;
using Tally.Domain.Operations;
using Tally.Domain.Raw;
using Tally.Domain.Wallets;
using Tally.Data;

namespace Tally.Server.Ledger;

public partial class ClassificationService(TallyDbContext _db, AssetStore _assets, ILogger<ClassificationService> _logger)
{
    // How many transactions one pass takes.
    const int BatchSize = 200;

    // Everything, ids ascending.
    public async Task<int> ClassifyAllAsync(CancellationToken cancellationToken)
    {
        // Only ids are loaded rather than whole rows, and the ordering makes batches run in
        // ascending id order.
        List<long> ids = await _db.RawTransactions
            .OrderBy(transaction => transaction.Id)
            .Select(transaction => transaction.Id)
            .ToListAsync(cancellationToken);
        await ClassifyAsync(ids, cancellationToken);
        // Returns the number of ids read, not a count of successful classifications.
        return ids.Count;
    }

    // Targeted: only the ones passed in.
    public async Task ClassifyAsync(IReadOnlyCollection<long> rawTransactionIds, CancellationToken cancellationToken)
    {
        // Repeated ids are dropped before chunking, so an id passed twice is classified once; 450
        // distinct ids give batches of 200, 200 and 50, and an empty collection runs none.
        foreach (long[] batch in rawTransactionIds.Distinct().Chunk(BatchSize))
        {
            // Batches are awaited one at a time because one DbContext cannot run overlapping
            // operations.
            await ClassifyBatchAsync(batch, cancellationToken);
            // The tracker cache is an unbounded dictionary: uncleared, it grows with every entity seen.
            _db.ChangeTracker.Clear();
        }
    }

    async Task<ClassificationContext> BuildContextAsync(ChainInfo chain, IEnumerable<string> owned, CancellationToken cancellationToken)
    {
        // ToDictionary throws if two labels on this chain share an address.
        List<ContractLabel> labels = await _db.ContractLabels.Where(label => label.Chain == chain.Key)
            .ToListAsync(cancellationToken);
        List<string> spam = await _db.Assets
            .Where(asset => asset.Chain == chain.Key && asset.IsSpam)
            .Select(asset => asset.Contract)
            .ToListAsync(cancellationToken);
        // Staking-share contracts go into IgnoredAssets, a set kept apart from spam.
        List<string> ignored = await _db.Assets
            .Where(asset => asset.Chain == chain.Key && asset.IsStakingShare)
            .Select(asset => asset.Contract)
            .ToListAsync(cancellationToken);
        // WrappedNative maps the chain's wrapped native contract, when one is set, to "native";
        // otherwise it stays empty.
        return new ClassificationContext
        {
            OwnedAddresses = owned.ToHashSet(StringComparer.Ordinal),
            Contracts = labels.ToDictionary(label => label.Address, label => new KnownContract(label.Protocol, label.Kind), StringComparer.Ordinal),
            SpamAssets = spam.ToHashSet(StringComparer.Ordinal),
            IgnoredAssets = ignored.ToHashSet(StringComparer.Ordinal),
            WrappedNative = chain.WrappedNativeContract is { } contract
                ? new Dictionary<string, string> { [contract] = "native" }
                : new Dictionary<string, string>()
        };
    }
}
