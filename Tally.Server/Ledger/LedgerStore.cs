/*
 * Persists records fetched from a chain provider, and per-wallet chain balances, through the EF
 * Core context. StoreRecordsAsync groups records by transaction hash, loads stored transactions
 * with their records 200 hashes at a time, adds missing transactions and unseen records, and saves
 * once per batch. SaveChainBalancesAsync sums amounts per asset and upserts one balance row each,
 * stamped with a single read time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Tally.Chains;
using Tally.Data;
using Tally.Domain.Balances;
using Tally.Domain.Raw;

namespace Tally.Server.Ledger;

public class LedgerStore(TallyDbContext _db)
{
  public async Task<StoreResult> StoreRecordsAsync(string chain, string provider, IEnumerable<ChainRecord> records, CancellationToken cancellationToken)
  {
    List<long> touched = [];
    int newTransactions = 0, newRecords = 0;
    // Chunking bounds the hash list sent in the Contains query; 450 distinct hashes give batches
    // of 200, 200 and 50, each saved separately.
    foreach (IGrouping<string, ChainRecord>[] batch in records.GroupBy(record => record.Hash).Chunk(200))
    {
      var hashes = batch.Select(group => group.Key).ToList();
      Dictionary<string, RawTransaction> existing = await _db.RawTransactions
        .Include(transaction => transaction.Records)
        .Where(transaction => transaction.Chain == chain && hashes.Contains(transaction.Hash))
        .ToDictionaryAsync(transaction => transaction.Hash, cancellationToken);

      List<RawTransaction> changed = [];
      foreach (IGrouping<string, ChainRecord> group in batch)
      {
        ChainRecord first = group.First();
        if (!existing.TryGetValue(group.Key, out RawTransaction? transaction))
        {
          transaction = new RawTransaction
          {
            Chain = chain,
            Hash = group.Key,
            BlockNumber = first.BlockNumber,
            Time = first.Time,
            Provider = provider,
            FetchedAt = DateTime.UtcNow
          };
          _db.RawTransactions.Add(transaction);
          newTransactions++;
        }
        // known.Add returns false for a fingerprint already stored or seen earlier in this group,
        // so repeated input records are added once.
        var known = transaction.Records.Select(record => record.Fingerprint).ToHashSet(StringComparer.Ordinal);
        var added = group.Where(record => known.Add(record.Fingerprint)).ToList();
        foreach (ChainRecord record in added)
        {
          transaction.Records.Add(new RawRecord { Kind = record.Kind, Fingerprint = record.Fingerprint, Payload = record.Payload });
        }

        newRecords += added.Count;
        if (added.Count > 0) changed.Add(transaction);
      }

      await _db.SaveChangesAsync(cancellationToken);
      // Only transactions that gained records are reported, whether new or already stored.
      touched.AddRange(changed.Select(transaction => transaction.Id));
    }

    // Detaches everything loaded or added here so later work on the same context starts without
    // these entities.
    _db.ChangeTracker.Clear();
    return new StoreResult(touched, newTransactions, newRecords);
  }

  public async Task SaveChainBalancesAsync(long walletId, IEnumerable<(long AssetId, decimal Amount)> read, CancellationToken cancellationToken)
  {
    // Duplicate assets are summed first, e.g. (5, 1.5) and (5, 2) become (5, 3.5), so each asset
    // gets one row.
    List<(long AssetId, decimal Amount)> balances = [.. read.GroupBy(item => item.AssetId).Select(group => (group.Key, group.Sum(item => item.Amount)))];
    DateTime now = DateTime.UtcNow;
    List<long> ids = [.. balances.Select(item => item.AssetId)];
    Dictionary<long, ChainBalance> existing = await _db.ChainBalances
      .Where(balance => balance.WalletId == walletId && ids.Contains(balance.AssetId))
      .ToDictionaryAsync(balance => balance.AssetId, cancellationToken);
    foreach ((long assetId, decimal amount) in balances)
    {
      if (!existing.TryGetValue(assetId, out ChainBalance? balance))
      {
        balance = new ChainBalance { WalletId = walletId, AssetId = assetId };
        _db.ChainBalances.Add(balance);
      }

      // The amount replaces the stored quantity rather than adding to it; assets not in the input
      // keep their old rows.
      balance.Quantity = amount;
      balance.ReadAt = now;
    }

    await _db.SaveChangesAsync(cancellationToken);
  }
}

public sealed record BackfillResult(int Requested, int Found, int Missing, int Failed);
