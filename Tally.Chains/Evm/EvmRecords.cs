/*
 * Turns transfer JSON and JSON-RPC receipts into stored ChainRecord rows, and later reads those
 * rows back into TransactionFacts with asset legs, a fee leg, the initiator, the counterparty and
 * a function name. Records are written with fixed fingerprint prefixes and payload shapes ("a|",
 * "rc|", "r|"), and the readers depend on those shapes: receipt payloads wrap a receipt and a
 * transaction, and reward payloads hold account, hub and a signed amount. ToFacts gives a reward
 * record precedence, then combines records read here with Etherscan-shaped ones handled by
 * EtherscanRecords, joining their legs through Merge. Every address is lowercased on read, so it
 * compares equal to the lowercase constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Tally.Domain.Chains;
using Tally.Domain.Classification;
using Tally.Domain.Operations;
using Tally.Domain.Raw;

namespace Tally.Chains.Evm;

/// <summary>
/// Maps chain responses into raw chain records and per-transaction accounting facts.
/// Transfer records keep Alchemy's original response text.
/// </summary>
public static class EvmRecords
{
    /// <summary>
    /// Compared against lowercased "to" addresses in StakingShareContracts, so it must stay
    /// lowercase.
    /// </summary>
    public const string StakeHub = "0x0000000000000000000000000000000000002002";
    /// <summary>
    /// Marks mints (sender) and burns (recipient) of ERC-20 shares in StakingShareContracts.
    /// </summary>
    public const string ZeroAddress = "0x0000000000000000000000000000000000000000";

    /// <summary>The Sonic SFC contract address.</summary>
    public const string SonicSfc = "0xfc00face00000000000000000000000000000000";

    /// <summary>
    /// Used when a token transfer has no rawContract.decimal.
    /// </summary>
    private const int FallbackDecimals = 18;

    /// <summary>
    /// Keyed by Abi.Selector of each signature, with the name before the parenthesis as the value,
    /// so both withdraw overloads map to "withdraw". ReadAlchemy looks up the first ten input
    /// characters, lowercased, so the keys must have that form; a repeated key would make
    /// ToDictionary throw.
    /// </summary>
    private static readonly Dictionary<string, string> _knownMethods =
        new[]
        {
            "delegate(address,bool)", "undelegate(address,uint256)", "redelegate(address,address,uint256,bool)", "claim(address,uint256)",
            "claimBatch(address[],uint256[])", "delegate(uint256)", "undelegate(uint256,uint256,uint256)", "withdraw(uint256,uint256)",
            "claimRewards(uint256)", "restakeRewards(uint256)", "approve(address,uint256)", "transfer(address,uint256)",
            "transferFrom(address,address,uint256)", "deposit()", "withdraw(uint256)"
        }.ToDictionary(Abi.Selector, signature => signature[..signature.IndexOf('(')], StringComparer.Ordinal);

    /// <summary>A readable known selector, or null for unknown contract methods.</summary>
    public static string? KnownMethod(string? selector) => _knownMethods.GetValueOrDefault(selector ?? "");

    /// <summary>Builds one chain record per Alchemy transfer.</summary>
    public static IEnumerable<ChainRecord> ToRecords(IEnumerable<JsonElement> transfers)
    {
        // Iteration is lazy, so nothing is parsed until the caller enumerates the result.
        foreach (var transfer in transfers)
        {
            // Any category other than external or internal, including erc20 or a missing one, is
            // stored as Token.
            var kind = Text(transfer, "category") switch
            {
                "external" => RawRecordKind.Normal,
                "internal" => RawRecordKind.Internal,
                _ => RawRecordKind.Token
            };
            // The hash is lowercased, and blockNum is hex-decoded and cast to long. The
            // fingerprint is "a|" plus uniqueId, which is just "a|" when uniqueId is missing. The
            // payload keeps the element's raw text unchanged.
            yield return new(
                Hash(transfer)!,
                (long)AlchemyClient.Hex(Text(transfer, "blockNum")),
                Time(transfer),
                kind,
                "a|" + Text(transfer, "uniqueId"),
                transfer.GetRawText());
        }
    }

    /// <summary>Builds a receipt record from a JSON-RPC receipt and its transaction.</summary>
    public static ChainRecord ToReceiptRecord(string hash, long block, DateTime time, JsonElement receipt, JsonElement transaction)
    {
        // Wraps both elements in one object, so Call and ReadAlchemy can read the "receipt" and
        // "transaction" properties back.
        var payload = JsonSerializer.Serialize(new { receipt, transaction });
        // The fingerprint depends only on the hash, so each transaction has one receipt identity.
        return new(hash, block, time, RawRecordKind.Receipt, "rc|" + hash, payload);
    }

    /// <summary>External transfers sent from this address, one per transaction hash.</summary>
    public static IEnumerable<(string Hash, long Block, DateTime Time)> SentBy(IEnumerable<JsonElement> transfers, string address) =>
        transfers.Where(transfer => Text(transfer, "category") == "external" && Address(transfer, "from") == address)
            .Select(transfer => (Hash(transfer)!, (long)AlchemyClient.Hex(Text(transfer, "blockNum")), Time(transfer)))
            .DistinctBy(item => item.Item1);

    /// <summary>ERC-20 tokens seen in the transfers, one per contract.</summary>
    public static IEnumerable<TokenInfo> Tokens(IEnumerable<JsonElement> transfers)
        => transfers.Where(transfer => Text(transfer, "category") == "erc20")
            .GroupBy(Contract)
            .Where(group => group.Key is not null)
            .Select(group => new TokenInfo(group.Key!, Text(group.First(), "asset"), null, Decimals(group.First()) ?? FallbackDecimals));

    /// <summary>A synthetic record for a validator reward withdrawal.</summary>
    public static ChainRecord ToRewardRecord(string account, string hub, BigInteger wei, DateTime time)
    {
        // The suffix has minute resolution plus the last eight characters of the account. Two
        // rewards for the same account and hub in the same minute therefore share an identity. An
        // account shorter than eight characters throws.
        var suffix = time.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture) + "-" + account[^8..];
        // The amount is stored as a decimal string, because BigInteger has no JSON number form
        // here; RewardAmount parses it back.
        var payload = JsonSerializer.Serialize(new { account, hub, amount = wei.ToString(CultureInfo.InvariantCulture) });
        // The block is always 0, and the hash is synthetic, built from the reward prefix, the hub
        // and the suffix.
        return new(ChainInfo.RewardHashPrefix + hub + ":" + suffix, 0, time, RawRecordKind.Reward, RewardFingerprint(account, hub) + suffix, payload);
    }

    /// <summary>The time-independent prefix of a reward record's identity.</summary>
    public static string RewardFingerprint(string account, string hub) => $"r|{account}|{hub}|";

    /// <summary>The native amount stored in a reward record payload.</summary>
    public static BigInteger RewardAmount(string payload)
    {
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        // AllowLeadingSign lets the negative amounts that ToFacts reads as account-to-hub flows
        // round-trip.
        return BigInteger.Parse(root.GetProperty("amount").GetString()!, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
    }

    /// <summary>ERC-20 contracts minting or burning tokens in a transaction that also sent native value to the StakeHub.</summary>
    public static IEnumerable<string> StakingShareContracts(IEnumerable<JsonElement> transfers)
    {
        // Materialized because the transfers are scanned twice.
        var list = transfers.ToList();
        // Hashes of transactions whose external transfer went to the StakeHub.
        var toHub = list.Where(transfer => Text(transfer, "category") == "external" && Address(transfer, "to") == StakeHub).Select(Hash).ToHashSet(StringComparer.Ordinal);
        // Keeps ERC-20 transfers in those transactions that mint from or burn to the zero address,
        // and returns each contract once.
        return list.Where(transfer => Text(transfer, "category") == "erc20" && toHub.Contains(Hash(transfer)!) &&
            (Address(transfer, "from") == ZeroAddress || Address(transfer, "to") == ZeroAddress))
            .Select(Contract).Where(contract => contract is not null).Distinct()!;
    }

    /// <summary>
    /// Gives sender, recipient and calldata for Normal and Receipt records, and null for any other
    /// kind.
    /// </summary>
    public static (string? From, string? To, string? Input)? Call(RawRecordKind kind, string payload)
    {
        if (kind is not (RawRecordKind.Normal or RawRecordKind.Receipt)) return null;
        using var document = JsonDocument.Parse(payload); var root = document.RootElement;
        if (kind == RawRecordKind.Receipt)
        {
            var receipt = root.GetProperty("receipt");
            // Receipts carry from and to, but the calldata comes from the wrapped transaction.
            return (Address(receipt, "from"), Address(receipt, "to"), Text(root.GetProperty("transaction"), "input"));
        }
        // Normal records built by ToRecords lack input, so only Etherscan-shaped payloads give a
        // call here.
        return EtherscanRecords.IsEtherscan(root) ? (Address(root, "from"), Address(root, "to"), Text(root, "input")) : null;
    }

    /// <summary>The whole-word ABI arguments that follow a four-byte selector.</summary>
    public static IReadOnlyList<BigInteger>? UintArguments(string? input, int count)
    {
        // The input is "0x" plus eight selector characters (10 characters), then 64 hex characters
        // per word. For count 2 it needs at least 138 characters, and word 1 is read at offset 74.
        if (input is null || input.Length < 10 + count * 64) return null;
        return Enumerable.Range(0, count).Select(index => AlchemyClient.Hex("0x" + input.Substring(10 + index * 64, 64))).ToList();
    }

    public static (string? Contract, string? From, string? To) TokenTransfer(string payload)
    {
        using var document = JsonDocument.Parse(payload); var root = document.RootElement;
        // Etherscan-shaped payloads are delegated; otherwise the contract comes from
        // rawContract.address.
        return EtherscanRecords.IsEtherscan(root) ? EtherscanRecords.TokenTransfer(root) : (Contract(root), Address(root, "from"), Address(root, "to"));
    }

    /// <summary>The accounting facts of one transaction, read from its stored records.</summary>
    public static TransactionFacts ToFacts(string chain, string hash, DateTime time,
        IEnumerable<(RawRecordKind Kind, string Payload)> records, int nativeDecimals)
    {
        var rows = records.ToList();
        // A missing reward gives a default tuple whose Payload is null, which is what the next
        // check tests.
        var reward = rows.FirstOrDefault(record => record.Kind == RawRecordKind.Reward);
        if (reward.Payload is not null)
        {
            using var document = JsonDocument.Parse(reward.Payload);
            var root = document.RootElement;
            var account = root.GetProperty("account").GetString();
            var wei = RewardAmount(reward.Payload);
            var legs = new List<Leg>();
            var hub = root.GetProperty("hub").GetString();
            // The sign of the stored amount decides direction. A positive amount flows from the hub
            // to the account, and a negative one from the account to the hub, with the absolute
            // value used as the amount.
            AddLeg(legs, "native", BigInteger.Abs(wei), nativeDecimals, wei > 0 ? hub : account, wei > 0 ? account : hub, LegKind.Transfer);
            // A reward record overrides every other record for the hash.
            return new(chain, hash, time, account, hub, "reward", false, legs, null, OperationType.StakingReward);
        }

        // Each payload is parsed once here and disposed in the finally block, even if reading
        // throws.
        var parsed = rows.Select(record => (record.Kind, Document: JsonDocument.Parse(record.Payload))).ToList();
        try
        {
            // Receipts always go to ReadAlchemy, even when other records are Etherscan-shaped.
            var etherscanRecords = parsed.Where(item => item.Kind != RawRecordKind.Receipt && EtherscanRecords.IsEtherscan(item.Document.RootElement)).ToList();
            var alchemy = ReadAlchemy(parsed.Except(etherscanRecords)
                .Select(item => (item.Kind, item.Document.RootElement.GetRawText())).ToList(), nativeDecimals);
            if (etherscanRecords.Count == 0)
                return new(chain, hash, time, alchemy.Initiator, alchemy.Counterparty, alchemy.Function, alchemy.ReceiptFailed, alchemy.Legs);
            var etherscan = EtherscanRecords.Read(etherscanRecords.Select(item => (item.Kind, item.Document.RootElement)), nativeDecimals);
            // Values read by ReadAlchemy win, and Etherscan values only fill nulls. Either side
            // reporting failure marks the transaction failed.
            return new(chain, hash, time, alchemy.Initiator ?? etherscan.From, alchemy.Counterparty ?? etherscan.To,
                alchemy.Function ?? etherscan.Method, alchemy.ReceiptFailed || etherscan.Reverted, Merge(alchemy.Legs, etherscan.Legs));
        }
        finally { foreach (var item in parsed) item.Document.Dispose(); }
    }

    /// <summary>Conservative same-asset collision handling for equal, repeated transfers already seen on another path.</summary>
    public static List<Leg> Merge(IReadOnlyList<Leg> first, IReadOnlyList<Leg> second)
    {
        // Counts each distinct first-path leg by Leg equality. For example, if first has two
        // identical legs and second has three, one copy is added, so the result holds three.
        var available = first.GroupBy(leg => leg).ToDictionary(group => group.Key, group => group.Count());
        var merged = first.ToList();
        foreach (var leg in second)
        {
            // A second-path leg that matches an unused first-path copy uses that copy up instead
            // of being added.
            if (available.TryGetValue(leg, out var remaining) && remaining > 0) available[leg] = remaining - 1;
            else merged.Add(leg);
        }
        return merged;
    }

    /// <summary>
    /// Receipts are read before transfers, so receipt values take precedence over those from Normal
    /// records, which only fill gaps through ??=. With several receipts the last one wins.
    /// </summary>
    private static (string? Initiator, string? Counterparty, string? Function, bool ReceiptFailed, List<Leg> Legs) ReadAlchemy(
        List<(RawRecordKind Kind, string Payload)> list, int nativeDecimals)
    {
        var legs = new List<Leg>();
        string? initiator = null, counterparty = null, function = null;
        var failed = false;
        foreach (var (_, payload) in list.Where(record => record.Kind == RawRecordKind.Receipt))
        {
            using var document = JsonDocument.Parse(payload);
            var receipt = document.RootElement.GetProperty("receipt");
            var transaction = document.RootElement.GetProperty("transaction");
            initiator = Address(receipt, "from");
            // A contract-creation receipt has no "to", so the created contract becomes the
            // counterparty.
            counterparty = Address(receipt, "to") ?? Address(receipt, "contractAddress");
            failed = Text(receipt, "status") is "0x0" or "0x00";
            var input = Text(transaction, "input");
            if (input?.Length >= 10)
            {
                var selector = input[..10].ToLowerInvariant();
                // An unknown selector is kept as its lowercase raw text.
                function = _knownMethods.GetValueOrDefault(selector, selector);
            }
            var price = AlchemyClient.Hex(Text(receipt, "effectiveGasPrice") ?? Text(transaction, "gasPrice"));
            // The fee is gasUsed times price, charged to the initiator with no recipient. For
            // example, 0x5208 (21000) times 1000000000 is 21000000000000 wei, or 0.000021 at 18
            // decimals.
            AddLeg(legs, "native", AlchemyClient.Hex(Text(receipt, "gasUsed")) * price, nativeDecimals,
                initiator, null, LegKind.Fee);
        }

        foreach (var (kind, payload) in list.Where(record => record.Kind is RawRecordKind.Normal or RawRecordKind.Internal or RawRecordKind.Token))
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var from = Address(root, "from");
            var to = Address(root, "to");
            if (kind == RawRecordKind.Normal)
            {
                initiator ??= from;
                counterparty ??= to;
            }
            // A failed receipt keeps its fee leg but suppresses every transfer leg; transfers
            // still set initiator and counterparty.
            if (failed) continue;
            var value = root.TryGetProperty("rawContract", out var contract) ? Text(contract, "value") : null;
            var raw = AlchemyClient.Hex(value);
            // Token legs use the contract address as the asset, so a transfer without rawContract
            // adds no leg.
            if (kind == RawRecordKind.Token)
                AddLeg(legs, Contract(root), raw, Decimals(root) ?? FallbackDecimals, from, to, LegKind.Transfer);
            else
                AddLeg(legs, "native", raw, nativeDecimals, from, to, LegKind.Transfer);
        }

        return (initiator, counterparty, function, failed, legs);
    }

    /// <summary>Exact decimal from an integer base-unit string; null on malformed input.</summary>
    public static decimal? ToAmount(this string raw, int decimals)
    {
        // NumberStyles.None rejects signs and whitespace, so negative input returns null.
        if (!BigInteger.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var integer)) return null;
        var digits = integer.ToString(CultureInfo.InvariantCulture);
        if (decimals > 0)
        {
            // Padding leaves at least one integer digit: "5" with 3 decimals becomes "0005", then
            // "0.005", and "1500000" with 6 decimals becomes "1.500000".
            digits = digits.PadLeft(decimals + 1, '0');
            digits = digits[..^decimals] + "." + digits[^decimals..];
        }
        // Values beyond decimal's range return null instead of throwing.
        try { return decimal.Parse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture); }
        catch (OverflowException) { return null; }
    }

    internal static void AddLeg(List<Leg> legs, string? asset, BigInteger raw, int decimals,
        string? from, string? to, LegKind kind)
    {
        // Skips legs with no asset and amounts of zero or less.
        if (asset is null || raw <= 0) return;
        var amount = ToAmount(raw.ToString(CultureInfo.InvariantCulture), decimals);
        // Also drops amounts that overflowed to null.
        if (amount is > 0) legs.Add(new(asset, amount.Value, from, to, kind));
    }

    private static string? Hash(JsonElement transfer) => Text(transfer, "hash")?.ToLowerInvariant();

    private static DateTime Time(JsonElement transfer)
    {
        // The block timestamp is read as UTC; a missing timestamp yields the Unix epoch.
        return transfer.TryGetProperty("metadata", out var metadata) && Text(metadata, "blockTimestamp") is { } text
            ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
            : DateTime.UnixEpoch;
    }

    private static string? Contract(JsonElement transfer)
        => transfer.TryGetProperty("rawContract", out var contract) ? Address(contract, "address") : null;

    private static int? Decimals(JsonElement transfer)
        => (transfer.TryGetProperty("rawContract", out var contract) && Text(contract, "decimal") is { } number)
            ? (int)AlchemyClient.Hex(number) : null;

    /// <summary>
    /// Lowercasing makes comparisons with the constants and between sources case-insensitive.
    /// </summary>
    private static string? Address(JsonElement element, string name) => Text(element, name)?.ToLowerInvariant();

    /// <summary>
    /// Returns null for a missing property, a non-string value or a non-object element.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
