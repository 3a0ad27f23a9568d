/*
 * Works out a wallet's total position on the Sonic SFC contract and hands it to the shared staking
 * ledger. PositionsAsync scans stored raw transactions on the chain for calls the wallet sent to
 * that contract, collecting validator ids and (validator, request id) pairs. SyncAsync then
 * queries the contract live for each, sums the results into one BigInteger and stores it through
 * EvmStakingLedger.
 */
using System.Numerics;
using Microsoft.EntityFrameworkCore;
using Tally.Chains.Evm;
using Tally.Data;
using Tally.Domain.Chains;
using Tally.Domain.Raw;

namespace Tally.Server.Ledger;

public class SonicStakingService
{
    private readonly TallyDbContext _db;
    private readonly EvmStakingLedger _ledger;
    private readonly ILogger<SonicStakingService> _logger;

    public SonicStakingService(TallyDbContext db, EvmStakingLedger ledger, ILogger<SonicStakingService> logger)
    {
        _db = db;
        _ledger = ledger;
        _logger = logger;
    }

    public async Task<(StoreResult Result, bool IsNew, BigInteger Staked)> SyncAsync(
        IEvmProvider client,
        long walletId,
        string address,
        ChainInfo chain,
        CancellationToken cancellationToken)
    {
        var (validators, requests) = await PositionsAsync(chain.Key, address, cancellationToken);
        // Every request also adds its validator, so an empty validator set means requests is empty
        // too; returning here skips EnsurePositionAsync, so no position is created.
        if (validators.Count == 0)
        {
            return (EvmStakingLedger.Nothing, false, BigInteger.Zero);
        }
        var isNew = await _ledger.EnsurePositionAsync(walletId, chain.Key, EvmRecords.SonicSfc, "SFC", cancellationToken);
        var value = BigInteger.Zero;
        foreach (var validator in validators)
        {
            // Both reads feed one running sum, so stake and pending rewards are stored together;
            // e.g. stake 100 and pending 5 on each of two validators gives 210.
            value += await EvmStakingLedger.ReadAsync(client, EvmRecords.SonicSfc, Abi.Call(StakeSignature, address, validator), "getStake", 0, _logger, cancellationToken);
            value += await EvmStakingLedger.ReadAsync(client, EvmRecords.SonicSfc, Abi.Call(PendingSignature, address, validator), "pendingRewards", 0, _logger, cancellationToken);
        }
        foreach (var (validator, requestId) in requests)
        {
            // Each distinct (validator, request id) pair is read once, since the HashSet drops
            // repeats such as undelegate then withdraw on the same request.
            value += await EvmStakingLedger.ReadAsync(client, EvmRecords.SonicSfc, Abi.Call(RequestSignature, address, validator, requestId), "getWithdrawalRequest", 2, _logger, cancellationToken);
        }
        var result = await _ledger.StoreRewardAsync(client, chain, address, EvmRecords.SonicSfc, new HashSet<string>([EvmRecords.SonicSfc], StringComparer.Ordinal), value, cancellationToken);
        return (result, isNew, value);
    }

    public static readonly string StakeSignature = "getStake(address,uint256)";
    public static readonly string PendingSignature = "pendingRewards(address,uint256)";
    public static readonly string RequestSignature = "getWithdrawalRequest(address,uint256,uint256)";

    private async Task<(HashSet<BigInteger> Validators, HashSet<(BigInteger Validator, BigInteger RequestId)> Requests)> PositionsAsync(
        string chain,
        string address,
        CancellationToken cancellationToken)
    {
        // Pulls every Normal and Token record on the chain, not just this wallet's; sender
        // filtering happens in memory below.
        var records = await _db.RawRecords
            .Where(record => record.RawTransaction.Chain == chain && (record.Kind == RawRecordKind.Normal || record.Kind == RawRecordKind.Token))
            .Select(record => new { record.Kind, record.Payload })
            .ToListAsync(cancellationToken);
        var validators = new HashSet<BigInteger>();
        var requests = new HashSet<(BigInteger Validator, BigInteger RequestId)>();
        foreach (var record in records)
        {
            if (EvmRecords.Call(record.Kind, record.Payload) is not { } call)
            {
                continue;
            }
            if (call.From != address || call.To != EvmRecords.SonicSfc)
            {
                continue;
            }
            var input = call.Input;
            // A selector is "0x" plus eight hex digits, so shorter input can't name a method and
            // would make Substring throw.
            if (input == null || input.Length < 10)
            {
                continue;
            }
            switch (EvmRecords.KnownMethod(input.Substring(0, 10).ToLowerInvariant()))
            {
                case "delegate":
                case "claimRewards":
                case "restakeRewards":
                    // Only the first uint argument, the validator id, is kept; a null result skips
                    // the call.
                    var arguments = EvmRecords.UintArguments(input, 1);
                    if (arguments != null)
                    {
                        validators.Add(arguments[0]);
                    }
                    break;
                case "undelegate":
                case "withdraw":
                    // The first two uint arguments are taken as validator and request id; adding
                    // the validator also gets its stake and rewards queried.
                    var pair = EvmRecords.UintArguments(input, 2);
                    if (pair != null)
                    {
                        validators.Add(pair[0]);
                        requests.Add((pair[0], pair[1]));
                    }
                    break;
            }
        }
        return (validators, requests);
    }
}
