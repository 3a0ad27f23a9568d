using System.Text.Json;
using Microsoft.EntityFrameworkCore;

using Tally.Chains.Evm;
using Tally.Chains.Solana;
using Tally.Chains.Ton;
using Tally.Domain.Chains;
using Tally.Domain.Classification;
using Tally.Domain.Operations;
using Tally.Domain.Raw;

namespace Tally.Server.Ledger;

public partial class ClassificationService
{
    /// <summary>
    /// Derives one operation per raw transaction, with its flows, from the family's reader and the
    /// classifier. What an override or an active link decided is applied again on top.
    /// </summary>
    async Task ClassifyBatchAsync(long[] rawTransactionIds, CancellationToken cancellationToken)
    {
        // Records are loaded with each transaction because the facts are built from them.
        List<RawTransaction> transactions = await _db.RawTransactions.Include(transaction => transaction.Records)
            .Where(transaction => rawTransactionIds.Contains(transaction.Id))
            .ToListAsync(cancellationToken);
        // Keyed by raw transaction, so classifying again updates the earlier operation in place
        // instead of adding a second one.
        Dictionary<long, Operation> existing = await _db.Operations.Include(operation => operation.Flows)
            .Where(operation => rawTransactionIds.Contains(operation.RawTransactionId))
            .ToDictionaryAsync(operation => operation.RawTransactionId, cancellationToken);
        List<string> hashes = transactions.Select(transaction => transaction.Hash).Distinct().ToList();
        // Matched by hash only, across chains; the chain is checked when an override is picked for
        // a transaction.
        List<OperationOverride> overrides = await _db.OperationOverrides.Where(item => hashes.Contains(item.Hash))
            .ToListAsync(cancellationToken);
        List<long> operationIds = existing.Values.Select(operation => operation.Id).ToList();
        // Only active links touching operations that already exist are loaded; they shape the
        // effective type unless an override sets it.
        List<OperationLink> links = await _db.OperationLinks
            .Where(link => link.Status == LinkStatus.Active
                && (operationIds.Contains(link.OutOperationId) || operationIds.Contains(link.InOperationId)))
            .ToListAsync(cancellationToken);

        foreach (IGrouping<string, RawTransaction> group in transactions.GroupBy(transaction => transaction.Chain))
        {
            ChainInfo chain = ChainCatalog.Get(group.Key);
            // Owned addresses are those of the family's wallets; a Solana wallet's stake accounts
            // count as its own too, and their flows book to that wallet.
            Dictionary<string, long> owners = await _db.Wallets.Where(wallet => wallet.Family == chain.Family)
                .ToDictionaryAsync(wallet => wallet.Address, wallet => wallet.Id, StringComparer.Ordinal, cancellationToken);
            var positions = await _db.StakePositions.Where(position => position.Chain == chain.Key)
                .Select(position => new { position.Address, position.WalletId }).ToListAsync(cancellationToken);
            // For other families the set stays empty, so no position address becomes owned and no
            // flow is marked staked.
            HashSet<string> stakeAccounts = chain.Family == ChainFamily.Solana
                ? positions.Select(position => position.Address).ToHashSet(StringComparer.Ordinal) : [];
            // A stake account that is also a wallet address keeps that wallet's id.
            foreach (var position in positions.Where(position => stakeAccounts.Contains(position.Address)))
                owners.TryAdd(position.Address, position.WalletId);

            ClassificationContext context = await BuildContextAsync(chain, owners.Keys, cancellationToken);
            var classified = new List<(RawTransaction Transaction, TransactionFacts Facts, Classification Result)>();
            foreach (RawTransaction transaction in group)
            {
                try
                {
                    var records = transaction.Records.Select(record => (record.Kind, (string?)record.Payload));
                    TransactionFacts facts = chain.Family switch
                    {
                        ChainFamily.Evm => EvmRecords.ToFacts(chain.Key, transaction.Hash, transaction.Time, records!, chain.NativeDecimals),
                        ChainFamily.Solana => SolanaRecords.ToFacts(chain.Key, transaction.Hash, transaction.Time, records),
                        _ => TonRecords.ToFacts(chain.Key, transaction.Hash, transaction.Time, records),
                    };
                    classified.Add((transaction, facts, Classifier.Classify(facts, context)));
                }
                catch (Exception exception) when (exception is JsonException or InvalidOperationException
                                                      or KeyNotFoundException or FormatException or ArgumentException)
                {
                    _logger.LogWarning(exception, "{Chain} transaction {Hash} cannot be read, skipped.", chain.Key, transaction.Hash);
                }
            }

            // Assets are resolved once per chain for every flow, and each flow's asset is looked
            // up in this result when flows are rebuilt.
            var assets = await _assets.ResolveAsync(chain.Key,
                classified.SelectMany(item => item.Result.Flows).Select(flow => flow.Asset), cancellationToken);

            foreach (var (transaction, facts, result) in classified)
            {
                // A new operation has no links yet, since links were loaded only for operations
                // that already existed.
                if (!existing.TryGetValue(transaction.Id, out Operation? operation))
                {
                    operation = new Operation { RawTransactionId = transaction.Id };
                    _db.Operations.Add(operation);
                }
                OperationOverride? correction = overrides.FirstOrDefault(item => item.Chain == transaction.Chain && item.Hash == transaction.Hash);

                operation.Chain = transaction.Chain;
                operation.Hash = transaction.Hash;
                operation.Time = transaction.Time;
                operation.DetectedType = result.Type;
                operation.Failed = facts.Failed;
                operation.Protocol = AssetStore.Truncate(result.Protocol, Operation.ProtocolMaxLength);
                operation.Method = AssetStore.Truncate(facts.Method, Operation.MethodMaxLength);
                // An override's type wins; otherwise the detected type is adjusted by whether the
                // operation is the in or out side of an active link.
                operation.Type = correction?.Type ?? BridgeLinkService.EffectiveType(result.Type,
                    links.Any(link => link.InOperationId == operation.Id), links.Any(link => link.OutOperationId == operation.Id));
                operation.Hidden = correction?.Hidden ?? result.Hidden;
                // The note is cleared when no override applies.
                operation.Note = correction?.Note;
                operation.IsOverridden = correction is not null;

                // Old flows are dropped and rebuilt, so classifying again never duplicates them.
                // Every flow address must be owned; an unknown one throws here, outside the
                // per-transaction catch.
                _db.OperationFlows.RemoveRange(operation.Flows);
                operation.Flows = result.Flows.Select(flow => new OperationFlow
                {
                    WalletId = owners[flow.Address],
                    AssetId = assets[flow.Asset].Id,
                    Amount = flow.Amount,
                    IsFee = flow.IsFee,
                    IsStaked = stakeAccounts.Contains(flow.Address),
                }).ToList();
            }
        }

        // One save for the whole batch, so a failure above leaves nothing half written.
        await _db.SaveChangesAsync(cancellationToken);
    }
}
