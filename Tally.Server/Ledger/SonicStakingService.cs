namespace Tally.Server.Ledger;
public class SonicStakingService {
    private Tally.Data.TallyDbContext _db;
    private EvmStakingLedger _ledger;
    private Microsoft.Extensions.Logging.ILogger<SonicStakingService> _logger;
    public SonicStakingService(Tally.Data.TallyDbContext _db, EvmStakingLedger _ledger, Microsoft.Extensions.Logging.ILogger<SonicStakingService> _logger) {
        this._db = _db;
        this._ledger = _ledger;
        this._logger = _logger;
    }
    public async System.Threading.Tasks.Task<System.ValueTuple<Tally.Server.Ledger.StoreResult, bool, System.Numerics.BigInteger>> SyncAsync(
        Tally.Chains.Evm.IEvmProvider client,
        long walletId,
        string address,
        Tally.Domain.Chains.ChainInfo chain,
        System.Threading.CancellationToken cancellationToken) {
        // Validator ids and withdrawal requests come only from stored transaction records on this
        // chain, so stake held through calls that were never recorded is not counted.
        System.ValueTuple<System.Collections.Generic.HashSet<System.Numerics.BigInteger>, System.Collections.Generic.HashSet<System.ValueTuple<System.Numerics.BigInteger, System.Numerics.BigInteger>>> positions = await PositionsAsync(chain.Key, address, cancellationToken);
        System.Collections.Generic.HashSet<System.Numerics.BigInteger> validators = positions.Item1;
        System.Collections.Generic.HashSet<System.ValueTuple<System.Numerics.BigInteger, System.Numerics.BigInteger>> requests = positions.Item2;
        // With no recorded delegation there is nothing to read: no position is created and no
        // reward is stored, and the caller gets Nothing, false and zero.
        if (validators.Count == 0) {
            return new System.ValueTuple<Tally.Server.Ledger.StoreResult, bool, System.Numerics.BigInteger>(Tally.Server.Ledger.EvmStakingLedger.Nothing, false, System.Numerics.BigInteger.Zero);
        }
        // The position is ensured before any contract read, so it exists even if a later read or
        // the store step fails.
        bool isNew = await _ledger.EnsurePositionAsync(walletId, chain.Key, "0xfc00face00000000000000000000000000000000", "SFC", cancellationToken);
        System.Numerics.BigInteger value = System.Numerics.BigInteger.Zero;
        // Stake and pending rewards are read per validator and added into a single total. The hash
        // sets mean a validator seen in many records is read only once.
        foreach (System.Numerics.BigInteger validator in validators) {
            value += await Tally.Server.Ledger.EvmStakingLedger.ReadAsync(client, "0xfc00face00000000000000000000000000000000", Tally.Chains.Evm.Abi.Call(StakeSignature, new object[] { address, validator }), "getStake", 0, _logger, cancellationToken);
            value += await Tally.Server.Ledger.EvmStakingLedger.ReadAsync(client, "0xfc00face00000000000000000000000000000000", Tally.Chains.Evm.Abi.Call(PendingSignature, new object[] { address, validator }), "pendingRewards", 0, _logger, cancellationToken);
        }
        foreach (System.ValueTuple<System.Numerics.BigInteger, System.Numerics.BigInteger> request in requests) {
            // For a withdrawal request only output index 2 is taken, unlike index 0 for stake and
            // rewards, so pending withdrawals join the same total.
            value += await Tally.Server.Ledger.EvmStakingLedger.ReadAsync(client, "0xfc00face00000000000000000000000000000000", Tally.Chains.Evm.Abi.Call(RequestSignature, new object[] { address, request.Item1, request.Item2 }), "getWithdrawalRequest", 2, _logger, cancellationToken);
        }
        // The staking contract is passed both as the position address and as the only entry of an
        // ordinal set, so its casing must match the literal used here.
        Tally.Server.Ledger.StoreResult result = await _ledger.StoreRewardAsync(client, chain, address, "0xfc00face00000000000000000000000000000000", new System.Collections.Generic.HashSet<string>(new string[] { "0xfc00face00000000000000000000000000000000" }, System.StringComparer.Ordinal), value, cancellationToken);
        return new System.ValueTuple<Tally.Server.Ledger.StoreResult, bool, System.Numerics.BigInteger>(result, isNew, value);
    }
    public static readonly string StakeSignature = "getStake(address,uint256)";
    public static readonly string PendingSignature = "pendingRewards(address,uint256)";
    public static readonly string RequestSignature = "getWithdrawalRequest(address,uint256,uint256)";
    /// <summary>
    /// Builds the set of validator ids and the set of (validator, request id) pairs from the
    /// wallet's recorded calls to the staking contract.
    /// </summary>
    private async System.Threading.Tasks.Task<System.ValueTuple<System.Collections.Generic.HashSet<System.Numerics.BigInteger>, System.Collections.Generic.HashSet<System.ValueTuple<System.Numerics.BigInteger, System.Numerics.BigInteger>>>> PositionsAsync(
        string chain,
        string address,
        System.Threading.CancellationToken cancellationToken) {
        // Only kind and payload are loaded for event and token-transfer records on this chain; the
        // sender and target filtering happens below in memory.
        var records = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(
            System.Linq.Queryable.Select(
                System.Linq.Queryable.Where(_db.RawRecords, record => record.RawTransaction.Chain == chain && (record.Kind == Tally.Domain.Raw.RawRecordKind.Normal || record.Kind == Tally.Domain.Raw.RawRecordKind.Token)),
                record => new { record.Kind, record.Payload }),
            cancellationToken);
        System.Collections.Generic.HashSet<System.Numerics.BigInteger> validators = new System.Collections.Generic.HashSet<System.Numerics.BigInteger>();
        System.Collections.Generic.HashSet<System.ValueTuple<System.Numerics.BigInteger, System.Numerics.BigInteger>> requests = new System.Collections.Generic.HashSet<System.ValueTuple<System.Numerics.BigInteger, System.Numerics.BigInteger>>();
        foreach (var record in records) {
            System.Nullable<System.ValueTuple<string, string, string>> call = Tally.Chains.Evm.EvmRecords.Call(record.Kind, record.Payload);
            if (!call.HasValue) {
                continue;
            }
            System.ValueTuple<string, string, string> details = call.GetValueOrDefault();
            // This is an ordinal comparison, so the sender must match the address exactly,
            // including casing.
            if (details.Item1 != address || details.Item2 != "0xfc00face00000000000000000000000000000000") {
                continue;
            }
            string input = details.Item3;
            // A usable input needs at least "0x" plus an eight-hex-digit selector, which is ten
            // characters.
            if (input == null || input.Length < 10) {
                continue;
            }
            // The selector is lowercased before lookup, so calls are recognised whatever their
            // stored hex casing.
            switch (Tally.Chains.Evm.EvmRecords.KnownMethod(input.Substring(0, 10).ToLowerInvariant())) {
                case "delegate":
                case "claimRewards":
                case "restakeRewards":
                    // For these calls the first uint argument is taken as the validator id. Calls
                    // whose arguments cannot be read are skipped.
                    System.Collections.Generic.IReadOnlyList<System.Numerics.BigInteger> arguments = Tally.Chains.Evm.EvmRecords.UintArguments(input, 1);
                    if (arguments != null) {
                        validators.Add(arguments[0]);
                    }
                    break;
                case "undelegate":
                case "withdraw":
                    // For undelegate and withdraw the first two uint arguments are read as
                    // validator id and request id. The validator is also added so its stake and
                    // rewards are read.
                    System.Collections.Generic.IReadOnlyList<System.Numerics.BigInteger> pair = Tally.Chains.Evm.EvmRecords.UintArguments(input, 2);
                    if (pair != null) {
                        validators.Add(pair[0]);
                        requests.Add(new System.ValueTuple<System.Numerics.BigInteger, System.Numerics.BigInteger>(pair[0], pair[1]));
                    }
                    break;
            }
        }
        return new System.ValueTuple<System.Collections.Generic.HashSet<System.Numerics.BigInteger>, System.Collections.Generic.HashSet<System.ValueTuple<System.Numerics.BigInteger, System.Numerics.BigInteger>>>(validators, requests);
    }
}
