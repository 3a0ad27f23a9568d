// Stand-in for a Solana JSON-RPC node (Alchemy's Solana endpoint), answered from the "solana"
// section of the data file: parsed transactions, stake accounts, inflation rewards, block times,
// balances, token accounts and token metadata.
using System.Globalization;
using System.Text.Json;
using static Tally.Standins.StandinServer;

namespace Tally.Standins;

internal static class SolanaStandin
{
    private const string StakeProgram = "Stake11111111111111111111111111111111111111";

    public static IResult Answer(JsonElement data, JsonElement rpc)
    {
        var solana = data.GetProperty("solana");
        var parameters = rpc.GetProperty("params");
        JsonElement Section(string name) => solana.GetProperty(name);
        switch (rpc.GetProperty("method").GetString())
        {
            case "getSignaturesForAddress":
            {
                var address = parameters[0].GetString()!;
                var options = parameters[1];
                var list = Section("transactions").EnumerateArray()
                    .Where(tx => AccountKeys(tx).Contains(address))
                    .OrderByDescending(tx => tx.GetProperty("slot").GetInt64())
                    .Select(tx => new { signature = Signature(tx), slot = tx.GetProperty("slot").GetInt64(), blockTime = tx.GetProperty("blockTime").GetInt64(), err = (object?)null })
                    .ToList();
                if (Text(options, "before") is { } before) list = list.SkipWhile(item => item.signature != before).Skip(1).ToList();
                if (Text(options, "until") is { } until) list = list.TakeWhile(item => item.signature != until).ToList();
                // The limit is required here and read straight from the options, while a Solana
                // node treats it as optional with a default of 1000.
                return Rpc(rpc, list.Take(options.GetProperty("limit").GetInt32()).ToList());
            }
            case "getTransaction":
                return Rpc(rpc, Section("transactions").EnumerateArray().Cast<JsonElement?>()
                    .FirstOrDefault(tx => Signature(tx!.Value) == parameters[0].GetString()));
            case "getProgramAccounts":
            {
                // Only the first filter's bytes are compared, against the stored withdrawer, with
                // its offset ignored; a node applies every memcmp filter at its offset in the
                // account data.
                var withdrawer = parameters[1].GetProperty("filters")[0].GetProperty("memcmp").GetProperty("bytes").GetString();
                return Rpc(rpc, Section("stakeAccounts").EnumerateArray().Where(account => Text(account, "withdrawer") == withdrawer)
                    .Select(account => new { pubkey = Text(account, "address"), account = new { lamports = account.GetProperty("lamports").GetInt64(), owner = StakeProgram } })
                    .ToList());
            }
            case "getMultipleAccounts":
                return Rpc(rpc, new
                {
                    context = new { slot = Slot(solana) },
                    value = parameters[0].EnumerateArray().Select(address => StakeAccount(solana, address.GetString()!)).ToList(),
                });
            case "getEpochInfo":
                // slotIndex is fixed at 0 whatever the slot, where a node reports the slot's place
                // within the epoch.
                return Rpc(rpc, new { epoch = solana.GetProperty("epoch").GetInt64(), absoluteSlot = Slot(solana), slotIndex = 0, slotsInEpoch = 432000 });
            case "getInflationReward":
            {
                // The epoch option is required here; a node falls back to the previous epoch when
                // it is left out.
                var epoch = parameters[1].GetProperty("epoch").GetInt64();
                return Rpc(rpc, parameters[0].EnumerateArray().Select(address => Section("rewards").EnumerateArray()
                    .Where(reward => Text(reward, "address") == address.GetString() && reward.GetProperty("epoch").GetInt64() == epoch)
                    .Select(reward => (object)new
                    {
                        epoch, amount = reward.GetProperty("amount").GetInt64(), postBalance = reward.GetProperty("postBalance").GetInt64(),
                        effectiveSlot = reward.GetProperty("effectiveSlot").GetInt64(), commission = reward.GetProperty("commission").GetInt32(),
                    }).FirstOrDefault()).ToList());
            }
            case "getBlockTime":
                return Rpc(rpc, Section("blockTimes").TryGetProperty(parameters[0].GetInt64().ToString(CultureInfo.InvariantCulture), out var time)
                    ? new DateTimeOffset(time.GetDateTime().ToUniversalTime()).ToUnixTimeSeconds() : null);
            case "getBalance":
            {
                var address = parameters[0].GetString()!;
                var balance = Section("balances").TryGetProperty(address, out var lamports) ? lamports.GetInt64()
                    : Section("stakeAccounts").EnumerateArray().Where(account => Text(account, "address") == address).Sum(account => account.GetProperty("lamports").GetInt64());
                return Rpc(rpc, new { context = new { slot = Slot(solana) }, value = balance });
            }
            case "getTokenAccountsByOwner":
            {
                var owner = parameters[0].GetString();
                var program = parameters[1].GetProperty("programId").GetString();
                return Rpc(rpc, new
                {
                    context = new { slot = Slot(solana) },
                    value = Section("tokenAccounts").EnumerateArray()
                        .Where(account => Text(account, "owner") == owner && (Text(account, "program") ?? "TokenkegQfeZyiNwAJbNbGKPFXCWuBvf9Ss623VQ5DA") == program)
                        .Select(account => new
                        {
                            pubkey = Text(account, "address"),
                            account = new { data = new { parsed = new { info = new
                            {
                                mint = Text(account, "mint"), owner,
                                tokenAmount = new { amount = Text(account, "amount"), decimals = account.GetProperty("decimals").GetInt32() },
                            } } } },
                        }).ToList(),
                });
            }
            case "getAsset":
                return Section("assets").TryGetProperty(parameters.GetProperty("id").GetString()!, out var asset)
                    ? Rpc(rpc, new
                    {
                        content = new { metadata = new { symbol = Text(asset, "symbol"), name = Text(asset, "name") } },
                        token_info = new { symbol = Text(asset, "symbol"), decimals = asset.GetProperty("decimals").GetInt32() },
                    })
                    : Rpc(rpc, null, "Asset not found");
        }
        // Unknown methods get error code 3 instead of JSON-RPC's -32601, and Rpc stamps every
        // answer with id 1 rather than echoing the request's id.
        return Rpc(rpc, null, "method not served by the stand-in");
    }

    private static object? StakeAccount(JsonElement solana, string address)
    {
        var account = solana.GetProperty("stakeAccounts").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(item => Text(item!.Value, "address") == address);
        if (account is not { } found) return null;
        return new
        {
            lamports = found.GetProperty("lamports").GetInt64(),
            owner = StakeProgram,
            data = new
            {
                program = "stake",
                parsed = new
                {
                    type = "delegated",
                    info = new
                    {
                        meta = new { authorized = new { staker = Text(found, "withdrawer"), withdrawer = Text(found, "withdrawer") } },
                        stake = new
                        {
                            delegation = new
                            {
                                voter = Text(found, "voter"),
                                activationEpoch = found.GetProperty("activationEpoch").GetInt64().ToString(CultureInfo.InvariantCulture),
                                deactivationEpoch = found.TryGetProperty("deactivationEpoch", out var epoch) ? epoch.GetInt64().ToString(CultureInfo.InvariantCulture) : ulong.MaxValue.ToString(CultureInfo.InvariantCulture),
                            },
                        },
                    },
                },
            },
        };
    }

    private static long Slot(JsonElement solana) =>
        solana.GetProperty("transactions").EnumerateArray().Select(tx => tx.GetProperty("slot").GetInt64()).DefaultIfEmpty(0).Max();

    private static string Signature(JsonElement tx) => tx.GetProperty("transaction").GetProperty("signatures")[0].GetString()!;

    private static HashSet<string> AccountKeys(JsonElement tx) =>
        tx.GetProperty("transaction").GetProperty("message").GetProperty("accountKeys").EnumerateArray()
            .Select(key => key.ValueKind == JsonValueKind.String ? key.GetString()! : Text(key, "pubkey")!).ToHashSet();
}
