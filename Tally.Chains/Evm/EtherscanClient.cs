/*
 * Reads an Etherscan style HTTP API. Each public read builds a query dictionary and sends it
 * through GetAsync, then checks the JSON shape and either returns the value or throws
 * ChainProviderException. GetAsync adds the chain id and key, waits on a throttle shared by every
 * instance in the process, wraps transport and parse failures, and retries rate-limited replies.
 * ListAsync walks a block range one full page at a time, restarting at the last block of each full
 * page and dropping rows already seen.
 */
using System.Net.Http;
using System.Text.Json;
using System.Globalization;
using System.Numerics;

namespace Tally.Chains.Evm;

/// <summary>The Etherscan style explorer surface the reader uses: proxy, account, and logs.</summary>
public class EtherscanClient(HttpClient _http, EtherscanEndpoint _endpoint, TimeSpan _minInterval)
{
    /// <summary>The rows one Etherscan list call returns at most. A call that fills every row may
    /// be cut off and is retried from its last block.</summary>
    public const int PageSize = 1000;

    /// <summary>
    /// Static, so every client in the process shares one gate and one last-call time, even though
    /// each instance measures its own interval from that shared time.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// MinValue makes the first computed wait negative, so the first call goes out at once.
    /// </summary>
    private static DateTime _lastCall = DateTime.MinValue;

    /// <summary>The latest block number the provider reports (proxy/eth_blockNumber).</summary>
    public async Task<long> GetLatestBlockAsync(CancellationToken cancellationToken)
    {
        using var document = await GetAsync(
            new Dictionary<string, string>
            {
                ["module"] = "proxy",
                ["action"] = "eth_blockNumber",
            },
            cancellationToken);

        // Any result that is not a JSON string becomes null and fails the check below.
        var hex = document.RootElement.TryGetProperty("result", out var result)
                   && result.ValueKind == JsonValueKind.String
            ? result.GetString() : null;
        // Example: "0x1a" parses "1a" as 26. A bare "0x" leaves an empty span, which fails to
        // parse and throws.
        if (hex == null || !hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                || !long.TryParse(hex.AsSpan(2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out var block))
        {
            throw new ChainProviderException($"Unexpected eth_blockNumber response: {Describe(document.RootElement)}");
        }

        return block;
    }

    /// <summary>The native balance the provider reports for an address (account/balance).</summary>
    public Task<string> GetNativeBalanceAsync(string address, CancellationToken cancellationToken) =>
        GetScalarAsync(new Dictionary<string, string>
        {
            ["module"] = "account",
            ["action"] = "balance",
            ["address"] = address,
            ["tag"] = "latest",
        }, cancellationToken);

    /// <summary>The ERC 20 balance the token contract reports for an address.</summary>
    public Task<string> GetTokenBalanceAsync(string contract, string address, CancellationToken cancellationToken) =>
        GetScalarAsync(new Dictionary<string, string>
        {
            ["module"] = "account",
            ["action"] = "tokenbalance",
            ["contractaddress"] = contract,
            ["address"] = address,
            ["tag"] = "latest",
        }, cancellationToken);

    /// <summary>A read-only contract call (proxy/eth_call): the raw hex return, verified by the
    /// caller. Throws ContractCallRevertedException when the call reverts.</summary>
    public async Task<string> CallAsync(string to, string data, CancellationToken cancellationToken)
    {
        using var document = await GetAsync(new Dictionary<string, string>
        {
            ["module"] = "proxy",
            ["action"] = "eth_call",
            ["to"] = to,
            ["data"] = data,
            ["tag"] = "latest",
        }, cancellationToken);

        var root = document.RootElement;
        // Any result string starting with 0x counts as success, including "0x" for an empty
        // return.
        if (root.TryGetProperty("result", out var result)
            && result.ValueKind == JsonValueKind.String
            && result.GetString()!.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return result.GetString()!;
        }

        // Prefers the message inside a JSON-RPC error object, otherwise a summary of the whole
        // reply.
        var message = root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object
                      && error.TryGetProperty("message", out var errorMessage)
            ? errorMessage.GetString() : Describe(root);
        var issue = "Etherscan eth_call: " + (message?.Length > 300 ? message[..300] + "…" : message);
        // A revert is recognised only by the message prefix. A null or other message raises the
        // general provider exception.
        throw message?.StartsWith("execution reverted", StringComparison.OrdinalIgnoreCase) == true
            ? new ContractCallRevertedException(issue)
            : new ChainProviderException(issue);
    }

    /// <summary>One balance, as the decimal integer string the provider returns.</summary>
    private async Task<string> GetScalarAsync(Dictionary<string, string> query, CancellationToken cancellationToken)
    {
        using var document = await GetAsync(query, cancellationToken);
        var root = document.RootElement;
        // The value is accepted only when status is exactly "1".
        var ok = (root.TryGetProperty("status", out var status) ? status.GetString() : null) == "1";
        // NumberStyles.None accepts digits only, so signs, spaces and exponents are rejected. The
        // string itself is returned, so no precision is lost.
        if (ok && root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.String
               && BigInteger.TryParse(result.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out _))
        {
            return result.GetString()!;
        }

        throw new ChainProviderException($"Provider error: {Describe(root)}");
    }

    /// <summary>Every row of one Etherscan list for an address over the block range, fetched a
    /// page at a time and deduplicated (a row is never lost or taken twice).</summary>
    public async Task<IReadOnlyList<JsonElement>> ListAsync(
        EtherscanList list, string address, long fromBlock, long toBlock, CancellationToken cancellationToken)
    {
        // An unknown list value throws before any request is sent.
        var action = list switch
        {
            EtherscanList.Normal => "txlist",
            EtherscanList.Internal => "txlistinternal",
            EtherscanList.Token => "tokentx",
            _ => throw new ArgumentOutOfRangeException(nameof(list)),
        };

        var rows = new List<JsonElement>();
        // Rows are keyed by their raw JSON text. A row repeated with identical text, within one
        // page or across pages, is kept once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var start = fromBlock;
        while (start <= toBlock)
        {
            // Only startblock moves between calls. Page stays 1 and endblock stays toBlock, so
            // paging advances by block, not by page number.
            using var document = await GetAsync(new Dictionary<string, string>
            {
                ["module"] = "account",
                ["action"] = action,
                ["address"] = address,
                ["startblock"] = start.ToString(CultureInfo.InvariantCulture),
                ["endblock"] = toBlock.ToString(CultureInfo.InvariantCulture),
                ["page"] = "1",
                ["offset"] = PageSize.ToString(CultureInfo.InvariantCulture),
                ["sort"] = "asc",
            }, cancellationToken);

            var page = ReadRows(document.RootElement);
            foreach (var row in page.Where(row => seen.Add(row.GetRawText())))
            {
                // Clone is needed because the document is disposed at the end of each loop pass,
                // and the kept elements must outlive it.
                rows.Add(row.Clone());
            }

            // A short page means the provider had no more rows up to toBlock.
            if (page.Count < PageSize)
            {
                break; // the range is exhausted
            }

            // More rows than one call returns may share the last block: fetch it again and let
            // the dedup above keep each row once. A block busier than one call holds cannot be
            // paged past, and an undercounted balance is not accepted quietly.
            var lastBlock = EtherscanRecords.Long(page[^1], "blockNumber");
            // Example: start 100 and a full page whose last row is in block 150 gives next start
            // 150. If that last row is in block 100, or its block number fails to parse and reads
            // as 0, the loop throws instead of spinning forever.
            if (lastBlock <= start)
            {
                throw new ChainProviderException(
                    $"More than {PageSize} {action} rows in block {start}: cannot page further.");
            }

            start = lastBlock;
        }

        return rows;
    }

    private static List<JsonElement> ReadRows(JsonElement root)
    {
        // An empty array is accepted whatever the status. A non-empty one needs status "1".
        var status = root.TryGetProperty("status", out var s) ? s.GetString() : null;
        if (root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Array
             && (status == "1" || result.GetArrayLength() == 0))
        {
            // The elements still belong to the caller's document, which is why ListAsync clones
            // them.
            return [.. result.EnumerateArray()];
        }

        throw new ChainProviderException($"Provider error: {Describe(root)}");
    }

    private async Task<JsonDocument> GetAsync(Dictionary<string, string> query, CancellationToken cancellationToken)
    {
        // Adds chainid and apikey to the caller's dictionary itself.
        query["chainid"] = _endpoint.ChainId.ToString(CultureInfo.InvariantCulture);
        // The label used in error messages leaves out the API key.
        var call = $"{query["action"]} (chain {_endpoint.ChainId})";
        if (!string.IsNullOrEmpty(_endpoint.ApiKey))
        {
            query["apikey"] = _endpoint.ApiKey;
        }
        // The URL is built once and reused on every retry.
        var url = BuildUrl(query);

        // The loop ends only by return or by exception.
        for (var attempt = 0; ; attempt++)
        {
            // Every attempt, retries included, passes the shared throttle.
            await ThrottleAsync(cancellationToken);
            JsonDocument document;
            try
            {
                using var response = await _http.GetAsync(url, cancellationToken);
                // A non-success HTTP status throws at once and is never retried. The filter below
                // does not catch ChainProviderException.
                if (!response.IsSuccessStatusCode)
                {
                    throw new ChainProviderException($"HTTP {(int)response.StatusCode} from {call}.");
                }

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            }
            catch (Exception exception) when (exception is HttpRequestException
                                                           or JsonException or TaskCanceledException
                                              && !cancellationToken.IsCancellationRequested)
            {
                // Timeouts surface as TaskCanceledException while the caller's token is not
                // cancelled, and are wrapped here. A real cancellation by the caller propagates
                // unchanged.
                throw new ChainProviderException(exception.GetType().Name + " calling " + call + ".", exception);
            }

            // Rate limiting is detected from the reply body, not the HTTP status. Once the retries
            // run out, the rate-limited document is returned, and the caller's shape checks then
            // throw.
            if (IsRateLimited(document.RootElement) && attempt < RateLimit.Retries)
            {
                // The discarded document is disposed before waiting, since only the returned one
                // is disposed by the caller.
                document.Dispose();
                await Task.Delay(RateLimit.Delay(attempt), cancellationToken);
                continue;
            }

            return document;
        }
    }

    /// <summary>
    /// Matches "rate limit" anywhere in a string result, ignoring case.
    /// </summary>
    private static bool IsRateLimited(JsonElement root) =>
        root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.String
        && result.GetString()!.Contains("rate limit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins with &amp; when the base URL already has a query. Values are escaped, keys are not.
    /// </summary>
    private string BuildUrl(Dictionary<string, string> query) =>
        _endpoint.BaseUrl + (_endpoint.BaseUrl.Contains('?') ? "&" : "?")
        + string.Join("&", query.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));

    private async Task ThrottleAsync(CancellationToken cancellationToken)
    {
        // A zero or negative interval skips the gate entirely.
        if (_minInterval <= TimeSpan.Zero)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Example: with a 200 ms interval and a last call 50 ms ago, this waits 150 ms. The
            // wait happens while holding the gate, so concurrent callers queue one by one.
            var wait = _lastCall + _minInterval - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, cancellationToken);
            }

            // Records when the request is released, not when its response arrives.
            _lastCall = DateTime.UtcNow;
        }
        finally
        {
            // Released in finally, so a cancelled delay does not leave the gate held.
            _gate.Release();
        }
    }

    private static string Describe(JsonElement root)
    {
        var message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() : null;
        var result = root.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.String
            ? r.GetString() : null;
        // Joins whichever of message and result are non-empty strings with " - ".
        var text = string.Join(" - ", new[] { message, result }.Where(part => !string.IsNullOrEmpty(part)));
        // Falls back to the raw JSON when neither field gives any text.
        text = string.IsNullOrEmpty(text) ? root.GetRawText() : text;
        return text.Length > 300 ? text[..300] + "…" : text;
    }
}
