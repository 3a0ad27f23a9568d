/*
 * Wraps an Alchemy JSON-RPC endpoint for EVM chain reads: the latest block, asset transfers for an
 * address, receipts with their transactions, native and token balances, token metadata and
 * eth_call. Every public call goes through RpcAsync. RpcAsync posts one JSON-RPC request, retries
 * retryable HTTP statuses and turns transport, parse and RPC errors into ChainProviderException or
 * ContractCallRevertedException. ThrottleAsync runs before every attempt and spaces requests using
 * a lock and timestamp that all instances in the process share. Hex converts the quantity strings
 * that come back into BigInteger.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tally.Chains.Evm;

//
// Alchemy: JSON-RPC over HTTP, one URL per endpoint.
//
public class AlchemyClient
{
    /// <summary>
    /// Transfer categories sent with every alchemy_getAssetTransfers page.
    /// </summary>
    public static readonly string[] Categories = ["external", "internal", "erc20"];

    /// <summary>
    /// These are static, so spacing applies across every AlchemyClient in the process, whatever
    /// endpoint or interval each instance was built with.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static DateTime _lastCall = DateTime.MinValue;

    private readonly HttpClient _http;
    private readonly AlchemyEndpoint _endpoint;
    private readonly TimeSpan _minInterval;
    /// <summary>
    /// The limit counts per direction, because the page counter restarts for each direction. Going
    /// past it throws instead of returning a partial list.
    /// </summary>
    private const int MaxPages = 1000;   // 1,000,000 hits per address and range

    public AlchemyClient(HttpClient http, AlchemyEndpoint endpoint, TimeSpan minInterval)
    {
        _http = http;
        _endpoint = endpoint;
        _minInterval = minInterval;
    }

    public async Task<long> GetLatestBlockAsync(CancellationToken cancellationToken)
        => (long)Hex(await RpcAsync("eth_blockNumber", new JsonArray(), cancellationToken));

    //
    // alchemy_getAssetTransfers up to toBlock for one address in both
    // directions: page key loop, dedup by uniqueId. Transfers sort
    // ascending by block number.
    //
    public async Task<IReadOnlyList<JsonElement>> GetTransfersAsync(string address, long fromBlock, long toBlock, CancellationToken cancellationToken)
    {
        var transfers = new List<JsonElement>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // There are two passes, one with the address as sender and one as receiver. A
        // self-transfer comes back in both passes and is kept once through the uniqueId set.
        string[] directions = ["fromAddress", "toAddress"];

        foreach (var direction in directions)
        {
            string? pageKey = null;
            for (var page = 0; ; page++)
            {
                if (page >= MaxPages)
                    throw new ChainProviderException($"Alchemy transfers: more than {MaxPages} pages.");
                // Block numbers are sent as hex quantities, so 255 becomes "0xff". maxCount 0x3e8
                // asks for 1000 transfers per page, and zero-value transfers are kept.
                var parameters = new JsonObject
                {
                    ["fromBlock"] = "0x" + fromBlock.ToString("x", CultureInfo.InvariantCulture),
                    ["toBlock"] = "0x" + toBlock.ToString("x", CultureInfo.InvariantCulture),
                    [direction] = address,
                    ["category"] = new JsonArray(Categories.Select(category => (JsonNode)category).ToArray()),
                    ["excludeZeroValue"] = false,
                    ["withMetadata"] = true,
                    ["order"] = "asc",
                    ["maxCount"] = "0x3e8"
                };
                // The key is absent on the first page of each direction and is then taken from the
                // previous response.
                if (pageKey != null) parameters["pageKey"] = pageKey;

                var result = await RpcAsync("alchemy_getAssetTransfers", new JsonArray(parameters), cancellationToken);
                foreach (var transfer in result.GetProperty("transfers").EnumerateArray())
                {
                    // A transfer without a uniqueId property makes GetProperty throw.
                    if (seen.Add(transfer.GetProperty("uniqueId").GetString()!))
                        transfers.Add(transfer.Clone());
                }
                // A missing, non-string or empty pageKey means this was the last page for this
                // direction.
                pageKey = result.TryGetProperty("pageKey", out var next) && next.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(next.GetString()) ? next.GetString() : null;
                if (pageKey == null) break;
            }
        }
        return transfers;
    }

    public async Task<(JsonElement Receipt, JsonElement Transaction)> GetReceiptAsync(string hash, CancellationToken cancellationToken)
    {
        // The two calls run one after the other and each is throttled. For an unknown hash the
        // node's JSON null result is returned as is, not as an error.
        var receipt = await RpcAsync("eth_getTransactionReceipt", new JsonArray((JsonNode)hash), cancellationToken);
        var transaction = await RpcAsync("eth_getTransactionByHash", new JsonArray((JsonNode)hash), cancellationToken);
        return (receipt, transaction);
    }

    public async Task<BigInteger> GetBalanceAsync(string address, CancellationToken cancellationToken)
        => Hex(await RpcAsync("eth_getBalance", new JsonArray((JsonNode)address, (JsonNode)"latest"), cancellationToken));

    //
    // alchemy_getTokenBalances batches 100 contracts per call.
    // Keys are the lowercase contract addresses as returned.
    //
    public async Task<Dictionary<string, BigInteger>> GetTokenBalancesAsync(string address, IReadOnlyCollection<string> contracts, CancellationToken cancellationToken)
    {
        // Keys are lowercased below, so callers must look up with lowercase addresses. An empty
        // contract list makes no calls and returns an empty map. A contract reported twice keeps
        // the last value.
        var result = new Dictionary<string, BigInteger>(StringComparer.Ordinal);
        foreach (var chunk in contracts.Chunk(100))
        {
            var response = await RpcAsync("alchemy_getTokenBalances",
                new JsonArray((JsonNode)address, new JsonArray(chunk.Select(contract => (JsonNode)contract).ToArray())), cancellationToken);
            foreach (var entry in response.GetProperty("tokenBalances").EnumerateArray())
            {
                var contract = entry.GetProperty("contractAddress").GetString()!.ToLowerInvariant();
                // A missing or non-string tokenBalance counts as zero.
                var balance = entry.TryGetProperty("tokenBalance", out var value) && value.ValueKind == JsonValueKind.String
                    ? Hex(value) : BigInteger.Zero;
                result[contract] = balance;
            }
        }
        return result;
    }

    public async Task<AlchemyTokenMetadata> GetTokenMetadataAsync(string contract, CancellationToken cancellationToken)
    {
        var result = await RpcAsync("alchemy_getTokenMetadata", new JsonArray((JsonNode)contract), cancellationToken);
        // Decimals are read only when the JSON value is a number. Symbol and name become null when
        // missing, blank or not strings.
        int? decimals = result.TryGetProperty("decimals", out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt32() : null;
        return new AlchemyTokenMetadata(contract, Text(result, "symbol"), Text(result, "name"), decimals);
    }

    //
    // eth_call against the latest block.
    //
    public async Task<string?> CallAsync(string to, string data, CancellationToken cancellationToken)
    {
        var result = await RpcAsync("eth_call",
            new JsonArray(new JsonObject { ["to"] = to, ["data"] = data }, (JsonNode)"latest"), cancellationToken);
        // A JSON null result yields null. A non-string result makes GetString throw.
        return result.GetString();
    }

    //
    // Retryable statuses back off up to four times. RPC errors are thrown
    // at once; reverts as ContractCallRevertedException.
    //
    private async Task<JsonElement> RpcAsync(string method, JsonNode parameters, CancellationToken cancellationToken)
    {
        // The body is serialized once and resent unchanged on every retry. The fixed id is enough
        // because each request carries one call.
        var body = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters }.ToJsonString();
        for (var attempt = 0; ; attempt++)
        {
            // Throttling runs on every attempt, retries included.
            await ThrottleAsync(cancellationToken);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint.Url);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await _http.SendAsync(request, cancellationToken);
                // When retries are used up, a retryable status falls through to the non-success
                // check and throws with that status code.
                if (RateLimit.IsRetryable(response.StatusCode) && attempt < RateLimit.Retries)
                {
                    await Task.Delay(RateLimit.Delay(attempt, response.Headers.RetryAfter), cancellationToken);
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                    throw new ChainProviderException($"HTTP {(int)response.StatusCode} from Alchemy {method}.");
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                var root = document.RootElement;
                if (root.TryGetProperty("error", out var error))
                {
                    var message = error.TryGetProperty("message", out var m) ? m.GetString() : error.GetRawText();
                    // Messages longer than 300 characters are cut to 300 and followed by an
                    // ellipsis.
                    var issue = $"Alchemy {method}: {(message?.Length > 300 ? message[..300] + "…" : message)}";
                    // A revert is recognized only by the message prefix, compared
                    // case-insensitively.
                    throw message?.StartsWith("execution reverted", StringComparison.OrdinalIgnoreCase) == true
                        ? new ContractCallRevertedException(issue)
                        : new ChainProviderException(issue);
                }
                if (!root.TryGetProperty("result", out var result))
                    throw new ChainProviderException($"Alchemy {method}: response without result.");
                // The result is cloned because the parsed document is disposed when this scope
                // ends.
                return result.Clone();
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException
                && !cancellationToken.IsCancellationRequested)
            {
                throw new ChainProviderException($"{exception.GetType().Name} calling Alchemy {method}.", exception);
            }
        }
    }

    private async Task ThrottleAsync(CancellationToken cancellationToken)
    {
        // A zero or negative interval turns throttling off and skips the gate.
        if (_minInterval <= TimeSpan.Zero) return;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // On the first call _lastCall is DateTime.MinValue, so wait is hugely negative and no
            // delay occurs.
            var wait = _lastCall + _minInterval - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
            // Stamped after the delay while still holding the gate, so concurrent callers queue
            // and each starts at least _minInterval after the one before.
            _lastCall = DateTime.UtcNow;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Non-string elements, such as numbers or null, map to zero.
    /// </summary>
    public static BigInteger Hex(JsonElement value)
        => Hex(value.ValueKind == JsonValueKind.String ? value.GetString() : null);

    public static BigInteger Hex(string? text)
    {
        if (string.IsNullOrEmpty(text) || text == "0x" || text == "0x0") return BigInteger.Zero;
        var digits = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text;
        // The leading "0" keeps the value positive. BigInteger reads "ff" as -1 but "0ff" as 255.
        return BigInteger.Parse("0" + digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null for non-objects, missing properties, non-strings and whitespace-only strings.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString() : null;
}
