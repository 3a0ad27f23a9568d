/*
 * Tracks staking positions and derives staking rewards for EVM wallets from stored raw data.
 * StoreRewardAsync takes the current value staked at a hub and subtracts the net principal the
 * wallet sent to the given contracts. It also subtracts the rewards already recorded, and stores
 * only the remainder as a new reward record through LedgerStore. EnsurePositionAsync adds a
 * position once per wallet, chain and hub, and ReadAsync decodes a uint from a contract call,
 * treating a revert as zero.
 */
using System.Numerics;
using Microsoft.EntityFrameworkCore;
using Tally.Chains;
using Tally.Chains.Evm;
using Tally.Data;
using Tally.Domain.Chains;  
using Tally.Domain.Classification;
using Tally.Domain.Raw;
using Tally.Domain.Staking;

namespace Tally.Server.Ledger;

public class EvmStakingLedger
{
    /// <summary>
    /// Shared empty result, returned when there is no new gain to store.
    /// </summary>
    public static readonly StoreResult Nothing = new([], 0, 0);

    private TallyDbContext _db;
    private LedgerStore _store;

    public EvmStakingLedger(TallyDbContext db, LedgerStore store) => (_db, _store) = (db, store);

    /// <summary>
    /// Returns true only when a new position row was inserted; the hub address is stored as the
    /// position's Address.
    /// </summary>
    public async Task<bool> EnsurePositionAsync(long walletId, string chain, string hub, string label, CancellationToken cancellationToken)
    {
        if (await _db.StakePositions.AnyAsync(item => item.WalletId == walletId && item.Chain == chain && item.Address == hub, cancellationToken))
            return false;

        _db.StakePositions.Add(new StakePosition { WalletId = walletId, Chain = chain, Address = hub, Validator = label, DiscoveredAt = DateTime.UtcNow });
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<StoreResult> StoreRewardAsync(IEvmProvider provider, ChainInfo chain, string address, string hub, IReadOnlySet<string> contracts, BigInteger value, CancellationToken cancellationToken)
    {
        var principal = await PrincipalAsync(chain, address, contracts, cancellationToken);
        var recorded = await RecordedAsync(chain.Key, address, hub, cancellationToken);
        // Example: value 10, principal 8 and earlier rewards 1 give a gain of 1. Any nonzero gain
        // is stored, including a negative one.
        var gain = value - principal - recorded;
        if (gain.IsZero)
            return Nothing;

        return await _store.StoreRecordsAsync(chain.Key, provider.Name, new[]
        {
            EvmRecords.ToRewardRecord(address, hub, gain, DateTime.UtcNow)
        }, cancellationToken);
    }

    public async Task<BigInteger> PrincipalAsync(ChainInfo chain, string address, IReadOnlySet<string> contracts, CancellationToken cancellationToken)
    {
        // Loads every transaction on the chain that has normal or internal records, without
        // filtering by wallet. The sender is checked in memory after decoding.
        var candidates = await _db.RawTransactions.AsNoTracking()
            .Include(transaction => transaction.Records)
            .Where(transaction => transaction.Chain == chain.Key &&
                                  transaction.Records.Any(record =>
                                      record.Kind == RawRecordKind.Internal ||
                                      record.Kind == RawRecordKind.Normal))
            .ToListAsync(cancellationToken);

        decimal principal = 0;
        foreach (var transaction in candidates)
        {
            var facts = EvmRecords.ToFacts(chain.Key, transaction.Hash, transaction.Time,
                transaction.Records.Select(record => (record.Kind, record.Payload)), chain.NativeDecimals);
            // Only transactions sent by this wallet count, compared by exact string equality.
            if (facts.Sender != address) continue;

            foreach (var leg in facts.Legs.Where(leg => leg.Kind == LegKind.Transfer && leg.Asset == "native"))
            {
                // Native transfers into a listed contract add to principal, and native transfers
                // from a listed contract back to the wallet subtract from it.
                if (leg.From == address && leg.To is not null && contracts.Contains(leg.To)) principal += leg.Amount;
                else if (leg.From is not null && contracts.Contains(leg.From) && leg.To == address) principal -= leg.Amount;
            }
        }

        // Converts whole native units back to base units: 1.5 with 18 decimals becomes
        // 1500000000000000000.
        return new BigInteger(decimal.Round(principal * (decimal)Math.Pow(10, chain.NativeDecimals), 0));
    }

    private async Task<BigInteger> RecordedAsync(string chain, string address, string hub, CancellationToken cancellationToken)
    {
        // Earlier rewards for this wallet and hub are found by fingerprint prefix, and their
        // amounts are summed.
        var prefix = EvmRecords.RewardFingerprint(address, hub);
        var gains = await _db.RawRecords
            .Where(record => record.RawTransaction.Chain == chain &&
                             record.Kind == RawRecordKind.Reward &&
                             record.Fingerprint.StartsWith(prefix))
            .Select(record => record.Payload)
            .ToListAsync(cancellationToken);

        return gains.Aggregate(BigInteger.Zero, (sum, payload) => sum + EvmRecords.RewardAmount(payload));
    }

    /// <summary>
    /// The index selects which uint word to decode from the call result. The function name is used
    /// only in the warning.
    /// </summary>
    public static async Task<BigInteger> ReadAsync(IEvmProvider provider, string contract, string data, string function, int index, ILogger logger, CancellationToken cancellationToken)
    {
        try
        {
            var hex = await provider.CallAsync(contract, data, cancellationToken);
            return Abi.DecodeUint(hex, index);
        }
        catch (ContractCallRevertedException ex)
        {
            logger.LogWarning("{Function} reverted on a staking contract, counted as zero: {Error}", function, ex.Message);
            return BigInteger.Zero;
        }
    }
}
