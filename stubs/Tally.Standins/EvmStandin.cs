// Stand-in for Etherscan's account and proxy API and Alchemy's EVM JSON-RPC, answered from the
// "evm" section of the data file: per chain key, the latest block, the transactions (with their
// internal and token transfers), balances and the results of read-only calls.
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using Tally.Chains.Evm;
using Tally.Domain.Chains;
using static Tally.Standins.StandinServer;

namespace Tally.Standins;

internal static class EvmStandin
{
    private sealed record Transfer(string Category, JsonElement Tx, int Index, string From, string To, BigInteger Value, JsonElement? Token);

    public static void Map(WebApplication app, JsonElement data)
    {
        JsonElement Chain(ChainInfo chain) => data.GetProperty("evm").GetProperty(chain.Key);

        app.MapGet("/etherscan/v2/api", (HttpRequest request) =>
        {
            string Query(string name) => request.Query[name].ToString();
            var chain = ChainCatalog.All.First(item => item.EvmChainId?.ToString(CultureInfo.InvariantCulture) == Query("chainid"));
            var evm = Chain(chain);
            var address = Query("address").ToLowerInvariant();
            switch (Query("action"))
            {
                case "eth_blockNumber":
                    return Results.Json(new { jsonrpc = "2.0", id = 1, result = Hex(evm.GetProperty("latestBlock").GetInt64()) });
                case "balance":
                    return Results.Json(new { status = "1", message = "OK", result = Balance(evm, address).ToString(CultureInfo.InvariantCulture) });
                case "tokenbalance":
                    return Results.Json(new { status = "1", message = "OK", result = TokenBalance(evm, address, Query("contractaddress")).ToString(CultureInfo.InvariantCulture) });
                case "eth_call":
                    return Call(evm, Query("to"), Query("data")) is { } value
                        ? Results.Json(new { jsonrpc = "2.0", id = 1, result = value })
                        : Results.Json(new { jsonrpc = "2.0", id = 1, error = new { code = 3, message = "execution reverted" } });
            }
            var from = long.Parse(Query("startblock"), CultureInfo.InvariantCulture);
            var to = long.Parse(Query("endblock"), CultureInfo.InvariantCulture);
            var page = int.Parse(Query("page"), CultureInfo.InvariantCulture);
            var offset = int.Parse(Query("offset"), CultureInfo.InvariantCulture);
            // Rows always come in ascending block order here, and the sort parameter is ignored;
            // Etherscan honours sort=asc or desc.
            var rows = Transfers(evm)
                .Where(transfer => transfer.Category == Query("action") switch { "txlist" => "external", "txlistinternal" => "internal", _ => "erc20" })
                .Where(transfer => Block(transfer.Tx) >= from && Block(transfer.Tx) <= to && (transfer.From == address || transfer.To == address))
                .Skip((page - 1) * offset).Take(offset)
                .Select(transfer => EtherscanRow(transfer)).ToList();
            return Results.Json(new { status = rows.Count > 0 ? "1" : "0", message = rows.Count > 0 ? "OK" : "No transactions found", result = rows });
        });

        app.MapPost("/alchemy/{network}/{key}", async (string network, HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var rpc = body.RootElement;
            var parameters = rpc.GetProperty("params");
            var chain = ChainCatalog.All.First(item => item.AlchemyNetwork == network);
            if (chain.Family == ChainFamily.Solana) return SolanaStandin.Answer(data, rpc);
            var evm = Chain(chain);
            switch (rpc.GetProperty("method").GetString())
            {
                case "eth_blockNumber":
                    return Rpc(rpc, Hex(evm.GetProperty("latestBlock").GetInt64()));
                case "eth_getBalance":
                    return Rpc(rpc, Hex(Balance(evm, parameters[0].GetString()!.ToLowerInvariant())));
                case "eth_call":
                    return Call(evm, parameters[0].GetProperty("to").GetString()!, parameters[0].GetProperty("data").GetString()!) is { } value
                        ? Rpc(rpc, value) : Rpc(rpc, null, "execution reverted");
                case "eth_getTransactionReceipt":
                {
                    var tx = Find(evm, parameters[0].GetString()!);
                    var gasPrice = BigInteger.Parse(Text(tx, "gasPrice") ?? "0", CultureInfo.InvariantCulture);
                    // This receipt has no logs and no block number, which a real node's receipt
                    // carries, and contractAddress is always null.
                    return Rpc(rpc, new Dictionary<string, object?>
                    {
                        ["transactionHash"] = Text(tx, "hash"), ["from"] = Text(tx, "from"), ["to"] = Text(tx, "to"), ["contractAddress"] = null,
                        ["status"] = Failed(tx) ? "0x0" : "0x1", ["gasUsed"] = Hex(tx.GetProperty("gasUsed").GetInt64()), ["effectiveGasPrice"] = Hex(gasPrice),
                    });
                }
                case "eth_getTransactionByHash":
                {
                    var tx = Find(evm, parameters[0].GetString()!);
                    return Rpc(rpc, new
                    {
                        hash = Text(tx, "hash"), from = Text(tx, "from"), to = Text(tx, "to"), input = Input(tx),
                        value = Hex(Value(tx)), gasPrice = Hex(BigInteger.Parse(Text(tx, "gasPrice") ?? "0", CultureInfo.InvariantCulture)),
                    });
                }
                case "alchemy_getTokenBalances":
                {
                    var owner = parameters[0].GetString()!.ToLowerInvariant();
                    return Rpc(rpc, new
                    {
                        address = owner,
                        tokenBalances = parameters[1].EnumerateArray().Select(contract => new
                        {
                            contractAddress = contract.GetString(), tokenBalance = Hex(TokenBalance(evm, owner, contract.GetString()!)),
                        }).ToList(),
                    });
                }
                case "alchemy_getTokenMetadata":
                {
                    var token = Transfers(evm).First(transfer => transfer.Token is { } item && Text(item, "contract") == parameters[0].GetString()!.ToLowerInvariant()).Token!.Value;
                    return Rpc(rpc, new { symbol = Text(token, "symbol"), name = Text(token, "name"), decimals = token.GetProperty("decimals").GetInt32() });
                }
                case "alchemy_getAssetTransfers":
                {
                    var filter = parameters[0];
                    var from = (long)AlchemyClient.Hex(Text(filter, "fromBlock"));
                    var to = (long)AlchemyClient.Hex(Text(filter, "toBlock"));
                    var categories = filter.GetProperty("category").EnumerateArray().Select(item => item.GetString()).ToHashSet();
                    var sender = Text(filter, "fromAddress")?.ToLowerInvariant();
                    var receiver = Text(filter, "toAddress")?.ToLowerInvariant();
                    var skip = int.Parse(Text(filter, "pageKey") ?? "0", CultureInfo.InvariantCulture);
                    var take = (int)AlchemyClient.Hex(Text(filter, "maxCount") ?? "0x3e8");
                    var all = Transfers(evm).Where(transfer => categories.Contains(transfer.Category)
                            && Block(transfer.Tx) >= from && Block(transfer.Tx) <= to
                            && (sender is null || transfer.From == sender) && (receiver is null || transfer.To == receiver))
                        .ToList();
                    return Rpc(rpc, new
                    {
                        transfers = all.Skip(skip).Take(take).Select(transfer => AlchemyTransfer(chain, transfer)).ToList(),
                        pageKey = skip + take < all.Count ? (skip + take).ToString(CultureInfo.InvariantCulture) : null,
                    });
                }
            }
            return Rpc(rpc, null, "method not served by the stand-in");
        });
    }

    /// <summary>Every movement of the chain: one external transfer per transaction, then its internal and token transfers.</summary>
    private static IEnumerable<Transfer> Transfers(JsonElement evm)
    {
        foreach (var tx in evm.GetProperty("transactions").EnumerateArray().OrderBy(Block))
        {
            yield return new Transfer("external", tx, 0, Text(tx, "from")!, Text(tx, "to") ?? "", Value(tx), null);
            var index = 0;
            foreach (var item in tx.TryGetProperty("internal", out var internals) ? internals.EnumerateArray() : default)
                yield return new Transfer("internal", tx, index++, Text(item, "from")!, Text(item, "to")!, Value(item), null);
            foreach (var item in tx.TryGetProperty("tokens", out var tokens) ? tokens.EnumerateArray() : default)
                yield return new Transfer("erc20", tx, index++, Text(item, "from")!, Text(item, "to")!, Value(item), item);
        }
    }

    private static object EtherscanRow(Transfer transfer)
    {
        var tx = transfer.Tx;
        var common = new Dictionary<string, string>
        {
            ["blockNumber"] = Block(tx).ToString(CultureInfo.InvariantCulture),
            ["timeStamp"] = new DateTimeOffset(tx.GetProperty("time").GetDateTime().ToUniversalTime()).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            ["hash"] = Text(tx, "hash")!, ["from"] = transfer.From, ["to"] = transfer.To,
            ["value"] = transfer.Value.ToString(CultureInfo.InvariantCulture),
        };
        if (transfer.Category == "external")
        {
            var input = Input(tx);
            common["input"] = input;
            common["methodId"] = input.Length >= 10 ? input[..10] : "0x";
            // Always empty here, where Etherscan fills in the function name for calls it
            // recognises.
            common["functionName"] = "";
            common["contractAddress"] = "";
            common["gasPrice"] = Text(tx, "gasPrice") ?? "0";
            common["gasUsed"] = tx.GetProperty("gasUsed").GetInt64().ToString(CultureInfo.InvariantCulture);
            common["isError"] = Failed(tx) ? "1" : "0";
            common["txreceipt_status"] = Failed(tx) ? "0" : "1";
        }
        else if (transfer.Category == "internal")
        {
            common["traceId"] = "0_" + transfer.Index.ToString(CultureInfo.InvariantCulture);
            // Internal transfers are never reported as failed here, even inside a failed
            // transaction.
            common["isError"] = "0";
            common["type"] = "call";
        }
        else
        {
            var token = transfer.Token!.Value;
            common["contractAddress"] = Text(token, "contract")!;
            common["tokenSymbol"] = Text(token, "symbol") ?? "";
            common["tokenName"] = Text(token, "name") ?? "";
            common["tokenDecimal"] = token.GetProperty("decimals").GetInt32().ToString(CultureInfo.InvariantCulture);
            common["logIndex"] = transfer.Index.ToString(CultureInfo.InvariantCulture);
        }
        return common;
    }

    private static object AlchemyTransfer(ChainInfo chain, Transfer transfer)
    {
        var tx = transfer.Tx;
        var token = transfer.Token;
        var decimals = token is { } item ? item.GetProperty("decimals").GetInt32() : chain.NativeDecimals;
        return new
        {
            blockNum = Hex(Block(tx)),
            uniqueId = $"{Text(tx, "hash")}:{transfer.Category}:{transfer.Index}",
            hash = Text(tx, "hash"),
            from = transfer.From,
            to = transfer.To,
            value = (double)transfer.Value / Math.Pow(10, decimals),
            asset = token is { } symbol ? Text(symbol, "symbol") : chain.NativeSymbol,
            category = transfer.Category,
            rawContract = new { value = Hex(transfer.Value), address = token is { } contract ? Text(contract, "contract") : null, @decimal = Hex(decimals) },
            metadata = new { blockTimestamp = tx.GetProperty("time").GetDateTime().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) },
        };
    }

    /// <summary>The result of a read-only call the data file lists by signature and arguments, as one ABI word.</summary>
    private static string? Call(JsonElement evm, string to, string data)
    {
        foreach (var call in evm.TryGetProperty("calls", out var calls) ? calls.EnumerateArray() : default)
        {
            if (string.Equals(Text(call, "to"), to, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Encode(call), data, StringComparison.OrdinalIgnoreCase))
                return "0x" + BigInteger.Parse(Text(call, "result")!, CultureInfo.InvariantCulture).ToString("x64", CultureInfo.InvariantCulture)[^64..];
        }
        return null;
    }

    /// <summary>A call written as its signature and arguments: 0x-prefixed text is an address, other text an integer.</summary>
    private static string Encode(JsonElement call) =>
        Abi.Call(Text(call, "signature")!, call.GetProperty("args").EnumerateArray()
            .Select(arg => arg.GetString()!.StartsWith("0x") ? (object)arg.GetString()! : BigInteger.Parse(arg.GetString()!, CultureInfo.InvariantCulture))
            .ToArray());

    /// <summary>A transaction's call data: given as hex, or as a call to encode.</summary>
    private static string Input(JsonElement tx) =>
        Text(tx, "input") ?? (tx.TryGetProperty("call", out var call) ? Encode(call) : "0x");

    private static JsonElement Find(JsonElement evm, string hash) =>
        evm.GetProperty("transactions").EnumerateArray().First(tx => string.Equals(Text(tx, "hash"), hash, StringComparison.OrdinalIgnoreCase));

    private static BigInteger Balance(JsonElement evm, string address) =>
        evm.TryGetProperty("balances", out var balances) && balances.TryGetProperty(address, out var value) ? BigInteger.Parse(value.GetString()!, CultureInfo.InvariantCulture) : 0;

    private static BigInteger TokenBalance(JsonElement evm, string address, string contract) =>
        evm.TryGetProperty("tokenBalances", out var balances) && balances.TryGetProperty(address, out var tokens)
        && tokens.TryGetProperty(contract.ToLowerInvariant(), out var value) ? BigInteger.Parse(value.GetString()!, CultureInfo.InvariantCulture) : 0;

    private static long Block(JsonElement tx) => tx.GetProperty("block").GetInt64();

    private static bool Failed(JsonElement tx) => tx.TryGetProperty("failed", out var failed) && failed.GetBoolean();

    private static BigInteger Value(JsonElement item) => BigInteger.Parse(Text(item, "value") ?? "0", CultureInfo.InvariantCulture);
}
