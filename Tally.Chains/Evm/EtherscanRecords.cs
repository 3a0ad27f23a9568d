using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Tally.Domain.Classification;
using Tally.Domain.Raw;

namespace Tally.Chains.Evm;

/// <summary>Maps Etherscan rows into generic chain records, token listings and the legs the classifier works from.</summary>
public static class EtherscanRecords
{
    /// <summary>One record per row. The identity is built from the row's transaction hash and, for
    /// internal and token rows, the fields that tell rows of one transaction apart; where
    /// identical rows repeat, an occurrence count is appended.</summary>
    public static IEnumerable<ChainRecord> ToRecords(EtherscanList list, IEnumerable<JsonElement> rows)
    {
        var kind = list switch
        {
            EtherscanList.Normal => RawRecordKind.Normal,
            EtherscanList.Internal => RawRecordKind.Internal,
            _ => RawRecordKind.Token,
        };
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Lowercased so the identity and later hash lookups do not depend on the hex case the
            // provider sends.
            var hash = Text(row, "hash").ToLowerInvariant();
            var baseIdentity = kind switch
            {
                RawRecordKind.Normal => "n|" + hash,
                // A frame repeating one path is identical in every field the provider reports
                // (the value too): the occurrence count is what tells the repeats apart.
                RawRecordKind.Internal => $"i|{hash}|{Text(row, "traceId")}"
                    + $"|{Address(row, "from")}|{Address(row, "to")}|{Text(row, "value")}",
                _ => $"t|{hash}|{Address(row, "contractAddress")}|{Address(row, "from")}"
                    + $"|{Address(row, "to")}|{Text(row, "value")}|{Text(row, "logIndex")}",
            };
            // Counts within this call only: the first occurrence keeps the bare identity and the
            // second gets "#2", so identities stay the same as long as rows come in the same
            // order.
            var occurrence = occurrences[baseIdentity] = occurrences.GetValueOrDefault(baseIdentity) + 1;
            var identity = occurrence == 1 ? baseIdentity : $"{baseIdentity}#{occurrence}";
            yield return new ChainRecord(hash, Long(row, "blockNumber"), UnixTime(row), kind, identity, row.GetRawText());
        }
    }

    /// <summary>The tokens to read balances of: every contract in the transfer rows, deduplicated.</summary>
    public static IEnumerable<TokenInfo> Tokens(IEnumerable<JsonElement> tokenRows) =>
        tokenRows.GroupBy(row => Address(row, "contractAddress"))
            .Select(group => group.First())
            .Select(row => new TokenInfo(
                Address(row, "contractAddress"), Text(row, "tokenSymbol"), Text(row, "tokenName"), Decimals(row)));

    /// <summary>The contracts of staking share tokens: tokens minted from or burned to the zero
    /// address inside a transaction sent to the staking hub.</summary>
    public static IEnumerable<string> StakingShareContracts(
        IEnumerable<JsonElement> normalRows, IEnumerable<JsonElement> tokenRows)
    {
        var toHub = normalRows.Where(row => Address(row, "to") == EvmRecords.StakeHub)
            .Select(row => Text(row, "hash").ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        // Hashes on both sides are lowercased before matching, so hex case cannot split a
        // transaction.
        return tokenRows.Where(row => toHub.Contains(Text(row, "hash").ToLowerInvariant())
            && (Address(row, "from") == EvmRecords.ZeroAddress
                || Address(row, "to") == EvmRecords.ZeroAddress))
            .Select(row => Address(row, "contractAddress")).Distinct();
    }

    /// <summary>Whether a row is an Etherscan list row: an object carrying a timeStamp.</summary>
    public static bool IsEtherscan(JsonElement row) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty("timeStamp", out _);

    /// <summary>The token contract, sending and receiving address of one token transfer row (left
    /// empty where the provider leaves a side empty).</summary>
    public static (string Contract, string From, string To) TokenTransfer(JsonElement row) =>
        (Address(row, "contractAddress"), Address(row, "from"), Address(row, "to"));

    /// <summary>Legs from Etherscan rows: The outer transaction row carries the transaction's fee
    /// and value. Internal rows carry the balance movements that run inside a transaction
    /// and move no fee.</summary>
    internal static (string From, string To, string? Method, bool Reverted, List<Leg> Legs) Read(
        IEnumerable<(RawRecordKind Kind, JsonElement Row)> rows, int nativeDecimals)
    {
        var items = rows.ToList();
        var legs = new List<Leg>();
        string? from = null, to = null, method = null;
        var reverted = false;

        // When more than one normal row is given, from, to, method and reverted come from the last
        // one, while fee and value legs are added for each.
        foreach (var (_, row) in items.Where(item => item.Kind == RawRecordKind.Normal))
        {
            from = Address(row, "from");
            to = Address(row, "to");
            if (string.IsNullOrEmpty(to)) // contract creation: the created contract comes back as contractAddress
            {
                to = Address(row, "contractAddress");
            }
            method = Method(row);
            // Either the error flag or a receipt status of "0" marks the transaction as failed.
            reverted = Text(row, "isError") == "1" || Text(row, "txreceipt_status") == "0";
            // The fee is paid by the sender, even when the call failed.
            EvmRecords.AddLeg(legs, "native", Integer(row, "gasUsed") * Integer(row, "gasPrice"),
                nativeDecimals, from, null, LegKind.Fee);
            if (!reverted)
            {
                EvmRecords.AddLeg(legs, "native", Integer(row, "value"), nativeDecimals, from, to, LegKind.Transfer);
            }
        }

        // A failed transaction moves nothing but its fee (the state changes its traces record were undone).
        if (!reverted)
        {
            foreach (var (kind, row) in items.Where(item => item.Kind is RawRecordKind.Internal
                                                                      or RawRecordKind.Token))
            {
                // A failed internal frame moves nothing. Its row is skipped without falling
                // through to the token branch, which only takes token rows.
                if (kind == RawRecordKind.Internal && Text(row, "isError") != "1")
                {
                    EvmRecords.AddLeg(legs, "native", Integer(row, "value"), nativeDecimals,
                        Address(row, "from"), Address(row, "to"), LegKind.Transfer);
                }
                else if (kind == RawRecordKind.Token)
                {
                    EvmRecords.AddLeg(legs, Address(row, "contractAddress"), Integer(row, "value"),
                        Decimals(row), Address(row, "from"), Address(row, "to"), LegKind.Transfer);
                }
            }
        }

        // from and to stay null when no normal row is present, despite the non-null annotation.
        return (from!, to!, method, reverted, legs);
    }

    /// <summary>The called function: Etherscan sends the 4 byte selector (methodId) or, where it
    /// can decode it, the signature (functionName, cut to the name). Neither for a plain balance
    /// movement, then null.</summary>
    private static string? Method(JsonElement row)
    {
        var methodId = Text(row, "methodId").ToLowerInvariant();
        // A known 10-character selector ("0x" plus 8 hex digits) wins over the provider's decoded
        // name. For example, "transfer(address,uint256)" becomes "transfer".
        if (methodId.Length == 10 && EvmRecords.KnownMethod(methodId) is { } name)
        {
            return name;
        }

        var functionName = Text(row, "functionName");
        if (!string.IsNullOrEmpty(functionName))
        {
            var at = functionName.IndexOf('(');
            return at > 0 ? functionName[..at] : functionName;
        }

        // A bare "0x" means no call data, so a plain transfer yields null.
        return !string.IsNullOrEmpty(methodId) && methodId != "0x" ? methodId : null;
    }

    private static int Decimals(JsonElement row) =>
        int.TryParse(Text(row, "tokenDecimal"), NumberStyles.None, CultureInfo.InvariantCulture, out var d) && d <= 77 ? d : 0;

    private static BigInteger Integer(JsonElement row, string name) =>
        BigInteger.TryParse(Text(row, name), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;

    internal static long Long(JsonElement row, string name) =>
        long.TryParse(Text(row, name), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static DateTime UnixTime(JsonElement row) => DateTime.UnixEpoch.AddSeconds(Long(row, "timeStamp"));

    private static string Address(JsonElement row, string name) => Text(row, name).ToLowerInvariant();

    /// <summary>
    /// Non-string values come back as raw JSON text, so a numeric field reads like its string form;
    /// a missing field reads as "".
    /// </summary>
    private static string Text(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) ? (value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText()) : "";
}
