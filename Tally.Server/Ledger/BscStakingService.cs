/*
 * Tracks an address's BNB staking on an EVM chain through share-token contracts. MarkSharesAsync
 * flags the given asset contracts as staking shares and clears their spam flag. SyncAsync then
 * finds the flagged share contracts that the address has sent or received in stored token
 * transfers, and ensures a StakeHub position exists for the wallet. It sums the pooled and locked
 * BNB read from each of those contracts and passes the total to the ledger's reward store. The
 * share flags in the Assets table are the state that links the two methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Tally.Chains.Evm;
using Tally.Data;
using Tally.Domain.Chains;
using Tally.Domain.Raw;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Tally.Server.Ledger;

public class BscStakingService
{
    TallyDbContext _db;
    EvmStakingLedger _ledger;
    ILogger<BscStakingService> _logger;

    const string StakeHubContract = EvmRecords.StakeHub;
    const string StakeHubProtocol = "StakeHub";

    public static readonly string PooledSignature = "getPooledBNB(address)";
    public static readonly string LockedSignature = "lockedBNBs(address,uint256)";

    public BscStakingService(TallyDbContext db, EvmStakingLedger ledger, ILogger<BscStakingService> logger)
    {
        _db = db;
        _ledger = ledger;
        _logger = logger;
    }

    /// <summary>
    /// Returns true only when at least one asset was newly flagged. Already-flagged assets are
    /// filtered out by the query, so repeating a call with the same contracts returns false. An
    /// empty list returns false before any database access.
    /// </summary>
    public async Task<bool> MarkSharesAsync(string chain, IReadOnlyList<string> contracts, CancellationToken cancellationToken)
    {
        if (contracts.Count == 0) {
            return false;
        }

        var assets = await _db.Assets
            .Where(asset => asset.Chain == chain && contracts.Contains(asset.Contract) && !asset.IsStakingShare)
            .ToListAsync(cancellationToken);

        foreach (var asset in assets) {
            asset.IsStakingShare = true;
            asset.IsSpam = false;
        }
        await _db.SaveChangesAsync(cancellationToken);
        return assets.Count > 0;
    }

    public async Task<(StoreResult Result, bool IsNew, BigInteger Staked)> SyncAsync(
        IEvmProvider client, long walletId, string address, ChainInfo chain, CancellationToken cancellationToken)
    {
        // When the address touched no share contract, no position is ensured and the ledger's
        // Nothing result comes back with zero stake.
        var shareContracts = await ShareContractsAsync(chain.Key, address, cancellationToken);
        if (shareContracts.Count == 0) {
            return (EvmStakingLedger.Nothing, false, BigInteger.Zero);
        }

        var isNew = await _ledger.EnsurePositionAsync(walletId, chain.Key, StakeHubContract, StakeHubProtocol, cancellationToken);

        var staked = BigInteger.Zero;
        foreach (var contract in shareContracts) {
            // Each contract adds two reads, pooled BNB and locked BNB at index zero. For example,
            // pooled 5 plus locked 2 on one contract and pooled 1 on another gives a staked total
            // of 8.
            staked += await EvmStakingLedger.ReadAsync(client, contract, Abi.Call(PooledSignature, address), "getPooledBNB", 0, _logger, cancellationToken);
            staked += await EvmStakingLedger.ReadAsync(client, contract, Abi.Call(LockedSignature, address, BigInteger.Zero), "lockedBNBs", 0, _logger, cancellationToken);
        }

        var allShares = await _db.Assets
            .Where(asset => asset.Chain == chain.Key && asset.IsStakingShare)
            .Select(asset => asset.Contract)
            .ToListAsync(cancellationToken);
        // Holds every flagged share contract on the chain plus StakeHub itself, not just the
        // contracts this address touched, compared ordinally.
        var ignored = allShares.Append(StakeHubContract).ToHashSet(StringComparer.Ordinal);

        var result = await _ledger.StoreRewardAsync(client, chain, address, StakeHubContract, ignored, staked, cancellationToken);
        return (result, isNew, staked);
    }

    /// <summary>
    /// Loads every raw token record for the chain and filters it in memory.
    /// </summary>
    async Task<List<string>> ShareContractsAsync(string chain, string address, CancellationToken cancellationToken)
    {
        var shares = await _db.Assets
            .Where(asset => asset.Chain == chain && asset.IsStakingShare)
            .Select(asset => asset.Contract)
            .ToListAsync(cancellationToken);
        if (shares.Count == 0) {
            return [];
        }

        var payloads = await _db.RawRecords
            .Where(record => record.RawTransaction.Chain == chain && record.Kind == RawRecordKind.Token)
            .Select(record => record.Payload)
            .ToListAsync(cancellationToken);

        var holders = new HashSet<string>(StringComparer.Ordinal);
        foreach (var payload in payloads) {
            var (contract, from, to) = EvmRecords.TokenTransfer(payload);
            // Records whose payload yields no contract are skipped. Contract matching uses exact
            // string equality.
            if (contract is null || !shares.Contains(contract)) {
                continue;
            }
            // Both addresses are compared exactly, so a difference in letter case means no match.
            if (to == address || from == address) {
                holders.Add(contract);
            }
        }
        // Each contract appears once. Order follows the hash set, not the order of the records.
        return [.. holders];
    }
}
