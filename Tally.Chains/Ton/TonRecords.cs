/*
 * Turns TON event JSON and staking-reward amounts into ChainRecord rows, and later turns those
 * rows' payloads into TransactionFacts with transfer and fee legs. ToRecord keeps an event's raw
 * JSON as its payload. ToRewardRecord instead writes a small JSON object holding account, pool and
 * amount. ToFacts reads either payload back: a Reward record gives a single staking-reward leg,
 * while a Normal event's actions are walked to collect legs, counterparty, program, method and
 * operation. Tokens and Pools scan the same action arrays for jetton metadata and pool addresses.
 * Raw integer amounts are scaled through EvmRecords.ToAmount.
 */
using System.Numerics;
using System.Globalization;
using System.Text.Json;

using Tally.Chains.Evm;
using Tally.Domain.Chains;
using Tally.Domain.Classification;
using Tally.Domain.Operations;
using Tally.Domain.Raw;

namespace Tally.Chains.Ton;

public static class TonRecords
{
    /// <summary>
    /// Used as the scale for the native coin and also as the fallback when a jetton element carries
    /// no numeric decimals.
    /// </summary>
    public const int NativeDecimals = 9;

    public static ChainRecord ToRecord(JsonElement tonEvent)
    {
        // GetProperty throws when event_id is absent, so every event must carry one.
        var id = tonEvent.GetProperty("event_id").GetString()!;
        // The timestamp is read as Unix seconds; an event without one is dated at the epoch rather
        // than rejected.
        var time = tonEvent.TryGetProperty("timestamp", out var seconds)
            ? DateTime.UnixEpoch.AddSeconds(seconds.GetInt64())
            : DateTime.UnixEpoch;
        // The "e|" prefix keeps event fingerprints apart from reward fingerprints, which start
        // with "r|".
        return new ChainRecord(id, TonApiClient.Lt(tonEvent), time, RawRecordKind.Normal, "e|" + id,
            tonEvent.GetRawText());
    }

    public static ChainRecord ToRewardRecord(string account, string pool, BigInteger nanotons, DateTime time)
    {
        // Minute precision, twelve digits from year to minute, so two rewards for the same account
        // in the same minute get the same id.
        var stamp = time.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
        // Math.Min keeps the range valid for short accounts: a 5-character account is used whole,
        // a longer one contributes its last 8 characters.
        var n = Math.Min(8, account.Length);
        var id = stamp + '-' + account[^n..];
        // The amount is stored as a decimal string so RewardAmount and ToFacts can parse it back
        // into an exact BigInteger.
        var payload = JsonSerializer.Serialize(new
        {
            account,
            pool,
            amount = nanotons.ToString(CultureInfo.InvariantCulture)
        });
        // Logical time is fixed at 0, and the fingerprint starts with RewardFingerprint, so all
        // rewards of one account and pool share a prefix.
        return new ChainRecord(
            ChainInfo.RewardHashPrefix + pool + ":" + id,
            0,
            time,
            RawRecordKind.Reward,
            RewardFingerprint(account, pool) + id,
            payload);
    }

    /// <summary>
    /// Yields the common prefix of every reward fingerprint that ToRewardRecord builds for this
    /// account and pool.
    /// </summary>
    public static string RewardFingerprint(string account, string pool) => $"r|{account}|{pool}|";

    public static BigInteger RewardAmount(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        // AllowLeadingSign lets a negative amount written by ToRewardRecord round-trip.
        return BigInteger.Parse(
            document.RootElement.GetProperty("amount").GetString()!,
            NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture);
    }

    public static string Account(JsonElement tonEvent) => TonApiClient.Address(tonEvent, "account")!;

    /// <summary>
    /// Deduplicates jettons by address with ordinal comparison; the first occurrence wins, and
    /// later differing metadata for the same address is ignored.
    /// </summary>
    public static IEnumerable<TokenInfo> Tokens(IEnumerable<JsonElement> events)
    {
        var tokens = new Dictionary<string, TokenInfo>(StringComparer.Ordinal);
        foreach (var action in events.SelectMany(Actions))
        {
            // Detail returns an undefined element when the action is not of the named type, and
            // the object check below filters those out.
            var jettons = new[]
            {
                Detail(action, "JettonTransfer", "jetton"),
                Detail(action, "JettonSwap", "jetton_master_in"),
                Detail(action, "JettonSwap", "jetton_master_out")
            };
            foreach (var jetton in jettons)
            {
                var address = jetton.ValueKind == JsonValueKind.Object ? TonApiClient.Address(jetton, "address") : null;
                if (address is null || tokens.ContainsKey(address))
                {
                    continue;
                }
                // A jetton without numeric decimals is assumed to use the native 9.
                var decimals = jetton.TryGetProperty("decimals", out var value) && value.ValueKind == JsonValueKind.Number
                    ? value.GetInt32()
                    : NativeDecimals;
                tokens[address] = new TokenInfo(address, TonApiClient.Text(jetton, "symbol"), TonApiClient.Text(jetton, "name"), decimals);
            }
        }
        return tokens.Values;
    }

    /// <summary>
    /// Reads each action's own typed object and yields its pool address; actions without one are
    /// dropped, and duplicates are not removed.
    /// </summary>
    public static IEnumerable<string> Pools(JsonElement tonEvent) =>
        Actions(tonEvent).Select(action => TonApiClient.Address(Detail(action, TypeOf(action)), "pool")).Where(pool => pool is not null)!;

    public static TransactionFacts ToFacts(
        string chain,
        string hash,
        DateTime time,
        IEnumerable<(RawRecordKind Kind, string? Payload)> records)
    {
        // Materialized once so the list can be searched twice, first for a Reward record and then
        // for the Normal one.
        var all = records.ToList();
        // A reward record takes priority: when any Reward record is present, the envelope is
        // never read and the facts come only from the reward payload.
        var reward = all.FirstOrDefault(record => record.Kind == RawRecordKind.Reward);
        // When no Reward record exists, FirstOrDefault yields a default tuple whose Payload is
        // null.
        if (reward.Payload is not null)
        {
            using var rewardDocument = JsonDocument.Parse(reward.Payload);
            var root = rewardDocument.RootElement;
            var amount = BigInteger.Parse(
                root.GetProperty("amount").GetString()!,
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture);
            var account = root.GetProperty("account").GetString()!;
            var pool = root.GetProperty("pool").GetString()!;
            var rewards = new List<Leg>();
            // The sign sets the direction, and AddLeg stores the absolute value: 5 becomes a leg
            // of 5 from pool to account, while -5 becomes 5 from account to pool. Zero gives no
            // leg at all.
            AddLeg(rewards, "native", amount, NativeDecimals, amount > 0 ? pool : account, amount > 0 ? account : pool);
            return new TransactionFacts(
                chain,
                hash,
                time,
                account,
                pool,
                "reward",
                false,
                rewards,
                null,
                OperationType.StakingReward);
        }
        // Single throws unless exactly one Normal record is present.
        using var document = JsonDocument.Parse(all.Single(record => record.Kind == RawRecordKind.Normal).Payload!);
        var tonEvent = document.RootElement;
        var wallet = Account(tonEvent);
        var scam = tonEvent.TryGetProperty("is_scam", out var isScam) && isScam.ValueKind == JsonValueKind.True;
        var legs = new List<Leg>();
        string? program = null;
        string? counterparty = null;
        string? method = null;
        // A scam event starts as Spam, and because later assignments use ??=, no action can
        // override it.
        OperationType? operation = scam ? OperationType.Spam : null;

        foreach (var action in Actions(tonEvent))
        {
            var type = TypeOf(action);
            // The method is the first action's type and is taken before the scam and status skips,
            // so a scam or failed first action still names the transaction.
            method ??= type;
            // Scam events produce no legs, counterparty or program.
            if (scam)
            {
                continue;
            }
            var status = TonApiClient.Text(action, "status");
            // A missing status counts as success; any other value skips the action.
            if (status is not null && status != "ok")
            {
                continue;
            }
            var detail = Detail(action, type);
            switch (type)
            {
                case "TonTransfer":
                    AddLeg(legs, "native", TonApiClient.Integer(detail, "amount"), NativeDecimals,
                        TonApiClient.Address(detail, "sender"), TonApiClient.Address(detail, "recipient"));
                    // Across all actions, the first counterparty found wins.
                    counterparty ??= TonApiClient.Address(detail, "recipient");
                    break;
                case "JettonTransfer":
                {
                    // If the jetton element or its address is missing, AddLeg receives a null
                    // asset and drops the leg.
                    var jetton = detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("jetton", out var element)
                        ? element
                        : default;
                    AddLeg(
                        legs,
                        TonApiClient.Address(jetton, "address"),
                        TonApiClient.Integer(detail, "amount"),
                        Decimals(jetton),
                        TonApiClient.Address(detail, "sender"),
                        TonApiClient.Address(detail, "recipient"));
                    break;
                }
                case "JettonSwap":
                {
                    // Swap legs run sender to router for the input and router to sender for the
                    // output; a native input or output takes priority over a jetton one.
                    var sender = TonApiClient.Address(detail, "user_wallet");
                    var router = TonApiClient.Address(detail, "router");
                    program ??= Title(TonApiClient.Text(detail, "dex"));
                    counterparty ??= router;
                    // Program and counterparty are set above even when detail is not an object.
                    if (detail.ValueKind != JsonValueKind.Object)
                    {
                        break;
                    }
                    if (detail.TryGetProperty("ton_in", out _))
                    {
                        AddLeg(legs, "native", TonApiClient.Integer(detail, "ton_in"), NativeDecimals, sender, router);
                    }
                    else if (detail.TryGetProperty("jetton_master_in", out var input))
                    {
                        AddLeg(legs, TonApiClient.Address(input, "address"), TonApiClient.Integer(detail, "amount_in"), Decimals(input), sender, router);
                    }
                    if (detail.TryGetProperty("ton_out", out _))
                    {
                        AddLeg(legs, "native", TonApiClient.Integer(detail, "ton_out"), NativeDecimals, router, sender);
                    }
                    else if (detail.TryGetProperty("jetton_master_out", out var output))
                    {
                        AddLeg(legs, TonApiClient.Address(output, "address"), TonApiClient.Integer(detail, "amount_out"), Decimals(output), router, sender);
                    }
                    break;
                }
                case "DepositStake":
                    AddLeg(legs, "native", TonApiClient.Integer(detail, "amount"), NativeDecimals,
                        TonApiClient.Address(detail, "staker"), TonApiClient.Address(detail, "pool"));
                    operation ??= OperationType.Stake;
                    counterparty ??= TonApiClient.Address(detail, "pool");
                    program ??= Title(TonApiClient.Text(detail, "implementation"));
                    break;
                // A withdrawal request moves no coins here, so it only sets the operation,
                // counterparty and program.
                case "WithdrawStakeRequest":
                    operation ??= OperationType.Unstake;
                    counterparty ??= TonApiClient.Address(detail, "pool");
                    program ??= Title(TonApiClient.Text(detail, "implementation"));
                    break;
                case "WithdrawStake":
                    AddLeg(legs, "native", TonApiClient.Integer(detail, "amount"), NativeDecimals,
                        TonApiClient.Address(detail, "pool"), TonApiClient.Address(detail, "staker"));
                    operation ??= OperationType.Withdraw;
                    counterparty ??= TonApiClient.Address(detail, "pool");
                    program ??= Title(TonApiClient.Text(detail, "implementation"));
                    break;
                case "SmartContractExec":
                    AddLeg(legs, "native", TonApiClient.Integer(detail, "ton_attached"), NativeDecimals,
                        TonApiClient.Address(detail, "executor"), TonApiClient.Address(detail, "contract"));
                    counterparty ??= TonApiClient.Address(detail, "contract");
                    break;
            }
        }
        // The event's extra value is the wallet's net native change. A negative value becomes a
        // Fee leg paid by the wallet, with no recipient, and a positive value becomes an incoming
        // transfer with no sender.
        var extra = TonApiClient.Integer(tonEvent, "extra");
        if (extra < 0)
        {
            // GetValueOrDefault turns a failed conversion into a zero fee instead of skipping the
            // leg.
            var amount = EvmRecords.ToAmount(BigInteger.Abs(extra).ToString(CultureInfo.InvariantCulture), NativeDecimals).GetValueOrDefault();
            legs.Add(new Leg("native", amount, wallet, null, LegKind.Fee));
        }
        else if (extra > 0)
        {
            AddLeg(legs, "native", extra, NativeDecimals, null, wallet);
        }
        return new TransactionFacts(chain, hash, time, wallet, counterparty, method, false, legs, program, operation);
    }

    /// <summary>
    /// Stores the absolute value and drops legs with a null asset, an unconvertible amount or a
    /// zero amount.
    /// </summary>
    private static void AddLeg(List<Leg> legs, string? asset, BigInteger raw, int decimals, string? from, string? to)
    {
        var amount = EvmRecords.ToAmount(BigInteger.Abs(raw).ToString(CultureInfo.InvariantCulture), decimals);
        if (asset is not null && amount.HasValue && amount.Value > 0)
        {
            legs.Add(new Leg(asset, amount.Value, from, to, LegKind.Transfer));
        }
    }

    /// <summary>
    /// A missing or non-array actions property yields no actions, so ToFacts then builds legs only
    /// from extra.
    /// </summary>
    private static IEnumerable<JsonElement> Actions(JsonElement tonEvent)
    {
        return tonEvent.TryGetProperty("actions", out var actions) && actions.ValueKind == JsonValueKind.Array
            ? actions.EnumerateArray()
            : [];
    }

    private static string? TypeOf(JsonElement action) => TonApiClient.Text(action, "type");

    /// <summary>
    /// Returns an undefined element when the type is null or absent or is not an object; with child
    /// set, it returns that nested property, or undefined.
    /// </summary>
    private static JsonElement Detail(JsonElement action, string? type, string? child = null)
    {
        if (type is null || !action.TryGetProperty(type, out var value) || value.ValueKind != JsonValueKind.Object)
        {
            return default;
        }
        return child is not null
            ? value.TryGetProperty(child, out var nested) ? nested : default
            : value;
    }

    /// <summary>
    /// Falls back to NativeDecimals unless the jetton element is an object holding a numeric
    /// decimals value.
    /// </summary>
    private static int Decimals(JsonElement jetton) => jetton.ValueKind == JsonValueKind.Object &&
                                                       jetton.TryGetProperty("decimals", out var value) &&
                                                       value.ValueKind == JsonValueKind.Number
        ? value.GetInt32()
        : NativeDecimals;

    /// <summary>
    /// Capitalizes only the first character, so "abc" becomes "Abc"; null or empty text gives null.
    /// </summary>
    private static string? Title(string? text) => string.IsNullOrEmpty(text) ? null : char.ToUpperInvariant(text[0]) + text[1..];
}
