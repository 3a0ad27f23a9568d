/*
 * Converts Solana JSON transactions and inflation rewards into stored ChainRecords, then rebuilds
 * a set of stored raw records into TransactionFacts. ToRecord keeps the full transaction JSON, or
 * a small JSON object for a reward, keyed by signature or by stake account and epoch. ToFacts
 * returns a single staking-reward leg whenever a Reward record is present. Otherwise it parses the
 * one Normal record and derives native legs from lamport balance deltas, token legs from netted
 * token balances, and a separate fee leg. It then names the program and operation from a stake
 * instruction if there is one, else from the first top-level instruction that is not noise. Tokens
 * and StakeAccounts scan transactions for mints and for the stake accounts they touch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Tally.Chains.Evm;
using Tally.Domain.Chains;
using Tally.Domain.Classification;
using Tally.Domain.Operations;
using Tally.Domain.Raw;

namespace Tally.Chains.Solana;

public static class SolanaRecords
{
    public const int NativeDecimals = 9;

    /// <summary>
    /// Takes the first signature. It throws if the transaction or signatures properties are missing
    /// or the array is empty.
    /// </summary>
    public static string Signature(this JsonElement transaction) => transaction.GetProperty("transaction").GetProperty("signatures")[0].GetString()!;

    /// <summary>
    /// A missing slot becomes 0 rather than an error.
    /// </summary>
    public static long Slot(this JsonElement transaction) => transaction.TryGetProperty("slot", out var value) ? value.GetInt64() : 0;

    public static ChainRecord ToRecord(this JsonElement transaction)
    {
        var signature = Signature(transaction);
        // A missing or null blockTime falls back to the Unix epoch itself. A number is read as
        // seconds since the epoch.
        var time = transaction.TryGetProperty("blockTime", out var value) && value.ValueKind == JsonValueKind.Number ? DateTime.UnixEpoch.AddSeconds(value.GetInt64()) : DateTime.UnixEpoch;
        return new(signature, Slot(transaction), time, RawRecordKind.Normal, $"s|{signature}", transaction.GetRawText());
    }

    /// <summary>
    /// The key combines stake account and epoch, so each account gets at most one reward hash per
    /// epoch.
    /// </summary>
    public static string RewardHash(string stakeAccount, long epoch) => $"{ChainInfo.RewardHashPrefix}{stakeAccount}:{epoch}";

    public static ChainRecord ToRecord(this InflationReward reward, DateTime time)
    {
        // ToFacts reads back the property names amount and stakeAccount, so they must not be
        // renamed.
        var raw = JsonSerializer.Serialize(new { stakeAccount = reward.Address, epoch = reward.Epoch, amount = reward.Lamports, postBalance = reward.PostBalance,
            effectiveSlot = reward.EffectiveSlot, commission = reward.Commission });
        return new(RewardHash(reward.Address, reward.Epoch), reward.EffectiveSlot, time, RawRecordKind.Reward, $"r|{reward.Address}|{reward.Epoch}", raw);
    }

    /// <summary>
    /// Mints are deduplicated across pre and post balances of all transactions. Decimals come from
    /// the first balance seen, and the two other fields are left null.
    /// </summary>
    public static IEnumerable<TokenInfo> Tokens(this IEnumerable<JsonElement> transactions) =>
        transactions.SelectMany(transaction => TokenBalances(transaction, "preTokenBalances").Concat(TokenBalances(transaction, "postTokenBalances")))
            .Where(balance => balance.Mint is not null)
            .GroupBy(balance => balance.Mint!)
            .Select(group => new TokenInfo(group.Key, null, null, group.First().Decimals));

    public static IEnumerable<string> StakeAccounts(this JsonElement transaction)
    {
        // Covers inner instructions too, so stake calls made through other programs are found.
        foreach (var instruction in Instructions(transaction).Where(instruction => Text(instruction, "programId") == SolanaRpcClient.StakeProgram))
        {
            if (instruction.TryGetProperty("parsed", out var parsed) && parsed.ValueKind == JsonValueKind.Object && parsed.TryGetProperty("info", out var info))
            {
                // A parsed info.stakeAccount is preferred. Only when it is absent does the first
                // account of the instruction stand in. The same account can be yielded more than
                // once.
                var account = Text(info, "stakeAccount"); if (account is not null) { yield return account; continue; }
            }
            if (instruction.TryGetProperty("accounts", out var accounts) && accounts.ValueKind == JsonValueKind.Array && accounts.GetArrayLength() > 0)
                yield return accounts[0].GetString()!;
        }
    }

    public static TransactionFacts ToFacts(string chain, string hash, DateTime time, IEnumerable<(RawRecordKind Kind, string? Raw)> records)
    {
        var all = records.ToList();
        // With no Reward record, the default tuple has a null Raw, so control falls through to the
        // transaction path.
        var reward = all.FirstOrDefault(record => record.Kind == RawRecordKind.Reward);
        if (reward.Raw is not null)
        {
            using var document = JsonDocument.Parse(reward.Raw);
            var value = document.RootElement;
            var amount = value.GetProperty("amount").GetInt64();
            var normalized = EvmRecords.ToAmount(amount.ToString(CultureInfo.InvariantCulture), NativeDecimals).GetValueOrDefault();
            var stake = value.GetProperty("stakeAccount").GetString()!;
            return new(chain, hash, time, null, SolanaRpcClient.StakeProgram, "reward", false,
                [new("native", normalized, null, stake, LegKind.Transfer)], null, OperationType.StakingReward);
        }
        // Single throws unless exactly one Normal record is present.
        var subject = all.Single(record => record.Kind == RawRecordKind.Normal).Raw!;
        using var transactionDocument = JsonDocument.Parse(subject);
        var transaction = transactionDocument.RootElement;
        var meta = transaction.GetProperty("meta");
        var accounts = AccountKeys(transaction);
        // The first account key is the fee payer. It is null when there are no keys.
        string? feePayer = accounts.FirstOrDefault();
        var feeRaw = meta.TryGetProperty("fee", out var feeValue) && feeValue.ValueKind == JsonValueKind.Number ? feeValue.GetInt64() : 0;
        // A failed transaction still yields its balance and fee legs.
        bool failed = meta.TryGetProperty("err", out var errorValue) && errorValue.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;

        var legs = new List<Leg>();
        var before = Lamports(meta, "preBalances"); var after = Lamports(meta, "postBalances");
        // Stops at the shortest of the three lists, so mismatched lengths never index out of
        // range.
        for (var i = 0; i < accounts.Count && i < before.Count && i < after.Count; i++)
        {
            // The fee is added back on the payer so it is not counted twice. For example, pre
            // 1,000,000, post 994,000 and fee 5,000 give a transfer delta of -1,000, and the 5,000
            // becomes the fee leg below.
            var delta = after[i] - before[i]; if (i == 0) delta += feeRaw;
            AddLeg(legs, "native", delta, NativeDecimals, accounts[i]);
        }
        // Post balances are added and pre balances subtracted for each owner and mint. For
        // example, pre 300 and post 1,000 net to +700, an incoming leg. Balances without an owner
        // are ignored, and the stored decimals end up from the pre side because it is processed
        // last.
        var balances = new Dictionary<(string Owner, string Mint), (BigInteger Raw, int Decimals)>();
        foreach (var (values, sign) in new[] { (TokenBalances(transaction, "postTokenBalances"), 1), (TokenBalances(transaction, "preTokenBalances"), -1) })
        foreach (var balance in values.Where(balance => balance.Owner is not null))
        {
            var key = (balance.Owner!, balance.Mint!); balances[key] = (balances.GetValueOrDefault(key).Raw + sign * balance.Raw, balance.Decimals);
        }
        // Zero nets and null mints are dropped inside AddLeg.
        foreach (var ((owner, mint), (raw, decimals)) in balances) AddLeg(legs, mint, raw, decimals, owner);
        // The fee leg appears only for a positive fee, with the payer in the sending slot.
        if (feeRaw > 0 && feePayer is not null) legs.Add(new("native", EvmRecords.ToAmount(feeRaw.ToString(CultureInfo.InvariantCulture), NativeDecimals).GetValueOrDefault(), feePayer, null, LegKind.Fee));

        // Only top-level instructions with a string programId outside the noise set are
        // considered.
        var instructions = TopLevelInstructions(transaction).Where(instruction =>
            Text(instruction, "programId") is { } p && !_noisePrograms.Contains(p)).ToList();
        // A stake instruction wins over whichever instruction comes first.
        var stakingIndex = instructions.FindIndex(instruction => Text(instruction, "programId") == SolanaRpcClient.StakeProgram);
        var subjectInstruction = stakingIndex >= 0 ? instructions[stakingIndex] : instructions.FirstOrDefault();
        // With no instructions left, the default element is not an object, so program and
        // operation both stay null.
        var program = subjectInstruction.ValueKind == JsonValueKind.Object ? Text(subjectInstruction, "programId") : null;
        // The operation is the parsed type string, such as a stake action. Unparsed instructions
        // give null.
        var operation = subjectInstruction.ValueKind == JsonValueKind.Object && subjectInstruction.TryGetProperty("parsed", out var parsed) && parsed.ValueKind == JsonValueKind.Object ? Text(parsed, "type") : null;
        // No OperationType is set here, unlike the reward path.
        return new(chain, hash, time, feePayer, program, operation, failed, legs, null, null);
    }

    private static void AddLeg(List<Leg> legs, string asset, BigInteger raw, int decimals, string account)
    {
        // Null account or asset, including a balance whose mint was null, produces no leg.
        if (raw.IsZero || account is null || asset is null) return;
        var amount = EvmRecords.ToAmount(BigInteger.Abs(raw).ToString(CultureInfo.InvariantCulture), decimals);
        // The magnitude is converted. A null or non-positive result is skipped.
        if (amount is not > 0) return;
        // Both directions use LegKind.Transfer; the sign only decides whether the account goes in
        // the receiving or the sending slot.
        legs.Add(raw > 0 ? new(asset, amount!.Value, null, account, LegKind.Transfer) : new(asset, amount!.Value, account, null, LegKind.Transfer));
    }

    private sealed record TokenBalance(string? Owner, string? Mint, BigInteger Raw, int Decimals);

    private static IEnumerable<TokenBalance> TokenBalances(JsonElement transaction, string name)
    {
        if (!transaction.TryGetProperty("meta", out var meta) || !meta.TryGetProperty(name, out var values) || values.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var value in values.EnumerateArray())
        {
            // The raw integer string is parsed with NumberStyles.None, so a sign, decimal point or
            // whitespace makes the entry skipped.
            var amount = value.TryGetProperty("uiTokenAmount", out var ui) ? ui : default;
            if (amount.ValueKind == JsonValueKind.Object && BigInteger.TryParse(Text(amount, "amount"), NumberStyles.None, CultureInfo.InvariantCulture, out var raw))
            {
                // Missing decimals default to 0.
                int decimals = amount.TryGetProperty("decimals", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0;
                yield return new(Text(value, "owner"), Text(value, "mint"), raw, decimals);
            }
        }
    }

    private static List<string> AccountKeys(JsonElement transaction)
    {
        var keys = new List<string>();
        var message = transaction.GetProperty("transaction").GetProperty("message");
        // Keys arrive either as plain strings or as objects with a pubkey. Their order must match
        // the preBalances and postBalances indexes.
        if (message.TryGetProperty("accountKeys", out var array)) keys.AddRange(array.EnumerateArray().Select(key => key.ValueKind == JsonValueKind.String ? key.GetString()! : Text(key, "pubkey")!));
        return keys;
    }

    /// <summary>
    /// A missing array yields an empty list, so the native-leg loop adds nothing.
    /// </summary>
    private static List<long> Lamports(JsonElement meta, string name) =>
        meta.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(value => value.GetInt64()).ToList()
            : [];

    /// <summary>
    /// Throws if transaction.message is missing. A missing instructions array gives an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<JsonElement> TopLevelInstructions(JsonElement transaction) =>
        transaction.GetProperty("transaction").GetProperty("message").TryGetProperty("instructions", out var values) && values.ValueKind == JsonValueKind.Array
            ? values.EnumerateArray() : [];

    /// <summary>
    /// Yields the top-level instructions first, then each inner group in its stored order.
    /// </summary>
    private static IEnumerable<JsonElement> Instructions(JsonElement transaction)
    {
        foreach (var instruction in TopLevelInstructions(transaction)) yield return instruction;
        if (transaction.TryGetProperty("meta", out var meta) && meta.TryGetProperty("innerInstructions", out var innerList) && innerList.ValueKind == JsonValueKind.Array)
        foreach (var inner in innerList.EnumerateArray())
            if (inner.TryGetProperty("instructions", out var values) && values.ValueKind == JsonValueKind.Array)
                foreach (var instruction in values.EnumerateArray()) yield return instruction;
    }

    /// <summary>
    /// Returns null for non-objects, missing properties and non-string values, so callers only
    /// null-check.
    /// </summary>
    private static string? Text(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    // Programs that move no value and carry no tax-relevant identity — compute-budget and memo instructions.
    private static readonly HashSet<string> _noisePrograms =
    [
        "ComputeBudget111111111111111111111111111111",
        "MemoSq4gqABAXKb96qnH8TysNcWxMyWCqXgDLGmfcHr",
        "Memo1UhkJRfHyvLMcVucJwxXeuD728EqVDDwQDxFMNo"
    ];
}
