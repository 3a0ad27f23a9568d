/*
 * Reads a TON account's inbound events, staking pool positions, native balance and jetton balances
 * from tonapi over HTTP. Every public fetch goes through GetAsync, which throttles, retries
 * rate-limited responses and turns transport or parse failures into ChainProviderException. The
 * throttle state is static, so all instances in the process share one spacing clock. The parsing
 * helpers are lenient: a missing or unparsable field becomes zero or null rather than an error,
 * except an lt that is present but malformed.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Numerics;
using System.Text.Json;

namespace Tally.Chains.Ton;

/// <summary>
/// Read-side client for tonapi.io.
///
/// Two ordering notes:
///
/// <para>Events come back newest-first. Because the walk goes backwards from the
/// chain's end boundary, <c>lt</c> (the ledger time) is still monotonically
/// decreasing through the range being fetched, so the client's stop-at-<c>afterLt</c>
/// check still holds. It must still be a client-side filter rather than trusting
/// the cursor, so a misbehaving server is defended against.</para>
///
/// <para>In-progress events are dropped here (<c>in_progress: false</c>). They have
/// not settled, carry no hash a block search could match, and a later run returns
/// them settled.</para>
/// </summary>
public class TonApiClient
{
    public const int PageSize = 100;
    /// <summary>
    /// Caps the event walk at 100,000 items (1000 pages of 100) before GetEventsAsync gives up.
    /// </summary>
    private const int MaxPages = 1000;

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string? _apiKey;
    /// <summary>
    /// Zero or negative turns throttling off entirely.
    /// </summary>
    private readonly TimeSpan _minInterval;

    /// <summary>
    /// Static, so every instance and thread shares this gate and timestamp. The gate makes the
    /// read-wait-stamp of _lastCall one step.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static DateTime _lastCall = DateTime.MinValue;

    public TonApiClient(HttpClient http, string baseUrl, string? apiKey, TimeSpan minInterval)
    {
        _http = http;
        _baseUrl = baseUrl;
        _apiKey = apiKey;
        _minInterval = minInterval;
    }

    // ---- Inbound events -----------------------------------------------------

    /// <summary>
    /// Everything <paramref name="account"/> received, newest-first, stopping once
    /// <paramref name="afterLt"/> is reached.
    ///
    /// A null <paramref name="afterLt"/> walks the full history.
    /// </summary>
    public async Task<IReadOnlyList<JsonElement>> GetEventsAsync(
        string account, long? afterLt, CancellationToken cancellationToken)
    {
        var events = new List<JsonElement>();
        // Null on the first request so the newest page is fetched. After that it holds the lt of
        // the oldest item seen so far.
        long? before = null;

        for (var page = 0; page < MaxPages; page++)
        {
            var path = $"/v2/accounts/{account}/events?limit={PageSize}"
                       + (before.HasValue ? $"&before_lt={before}" : "");

            using var doc = await GetAsync(path, "events", cancellationToken);

            if (!doc.RootElement.TryGetProperty("events", out var array) || array.ValueKind != JsonValueKind.Array)
            {
                throw new ChainProviderException("tonapi events: unexpected response.");
            }

            // Cloned because doc is disposed at the end of each loop pass, and elements still tied
            // to it could not be read afterwards.
            var items = array.EnumerateArray().Select(item => item.Clone()).ToList();

            foreach (var item in items)
            {
                // Pages run newest-first, so the first item at or below afterLt ends the whole
                // walk. With afterLt 500 and lts 700, 600, 500, only 700 and 600 are kept. This
                // check comes before the in-progress skip, so an in-progress item can still end
                // the walk.
                if (afterLt.HasValue && Lt(item) <= afterLt.Value)
                {
                    return events;
                }
                if (item.TryGetProperty("in_progress", out var inProgress) &&
                    inProgress.ValueKind == JsonValueKind.True)
                {
                    continue;
                }
                events.Add(item);
            }

            // An empty page means the history is exhausted.
            if (items.Count == 0)
            {
                return events;
            }

            before = Lt(items[^1]);
        }

        // Reached only when every page was non-empty and afterLt was never met.
        throw new ChainProviderException($"tonapi events: more than {MaxPages} pages.");
    }

    // ---- Staking pools ------------------------------------------------------

    public async Task<IReadOnlyList<PoolPosition>> GetPoolPositionsAsync(string account, CancellationToken cancellationToken)
    {
        using var doc = await GetAsync($"/v2/staking/nominator/{account}/pools", "staking pools", cancellationToken);

        // Unlike events, a missing or non-array pools field gives an empty list, not an exception.
        if (!doc.RootElement.TryGetProperty("pools", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<PoolPosition>();
        }

        return array.EnumerateArray().Select(pool => new PoolPosition(
            Address(pool, "pool")!,
            Integer(pool, "amount"),
            Integer(pool, "pending_deposit"),
            Integer(pool, "pending_withdraw"),
            Integer(pool, "ready_withdraw")
        )).ToList();
    }

    // ---- Current balance ----------------------------------------------------

    /// <summary>Current native balance.</summary>
    public async Task<BigInteger> GetBalanceAsync(string account, CancellationToken cancellationToken)
    {
        using var doc = await GetAsync($"/v2/accounts/{account}", "account", cancellationToken);
        // A missing or unparsable balance reads as zero.
        return Integer(doc.RootElement, "balance");
    }

    // ---- Jetton balances ----------------------------------------------------

    public async Task<IReadOnlyList<JettonHolding>> GetJettonsAsync(string account, CancellationToken cancellationToken)
    {
        using var doc = await GetAsync($"/v2/accounts/{account}/jettons", "jettons", cancellationToken);

        if (!doc.RootElement.TryGetProperty("balances", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<JettonHolding>();
        }

        return array.EnumerateArray().Select(item =>
        {
            var jetton = item.GetProperty("jetton");
            // Decimals fall back to TonRecords.NativeDecimals when absent. Symbol and name become
            // null when absent or not strings.
            return new JettonHolding(
                Address(jetton, "address")!,
                Integer(item, "balance"),
                jetton.TryGetProperty("decimals", out var decimals) ? decimals.GetInt32() : TonRecords.NativeDecimals,
                Text(jetton, "symbol"),
                Text(jetton, "name")
            );
        }).ToList();
    }

    // ------------------------------------------------------------------------

    private async Task<JsonDocument> GetAsync(string path, string what, CancellationToken cancellationToken)
    {
        // Trims the base URL's trailing slash because every path starts with one.
        var url = _baseUrl.TrimEnd('/') + path;

        // The loop has no bound of its own. It ends by return or throw, and continues only while
        // attempt < RateLimit.Retries, so at most Retries + 1 requests are sent.
        for (var attempt = 0; ; attempt++)
        {
            // Retries pass through the throttle too, so they also respect the minimum interval.
            await ThrottleAsync(cancellationToken);

            try
            {
                // A fresh request per attempt, since an HttpRequestMessage cannot be sent twice.
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrWhiteSpace(_apiKey))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
                }

                using var response = await _http.SendAsync(request, cancellationToken);

                // Once retries run out, a retryable status falls through to the non-success check
                // below and throws.
                if (RateLimit.IsRetryable(response.StatusCode) && attempt < RateLimit.Retries)
                {
                    await Task.Delay(RateLimit.Delay(attempt, response.Headers.RetryAfter), cancellationToken);
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new ChainProviderException($"HTTP {(int)response.StatusCode} from tonapi {what}.");
                }

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // Ownership of the document passes to the caller, and each caller here disposes it
                // with using.
                return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            }
            catch (Exception ex) when ((ex is HttpRequestException or JsonException or TaskCanceledException)
                                       && !cancellationToken.IsCancellationRequested)
            {
                // The filter wraps these failures only when the caller has not cancelled, so
                // caller cancellation propagates unchanged. A TaskCanceledException without
                // cancellation, such as an HttpClient timeout, gets wrapped.
                throw new ChainProviderException($"{ex.GetType().Name} calling tonapi {what}.", ex);
            }
        }
    }

    private async Task ThrottleAsync(CancellationToken cancellationToken)
    {
        if (_minInterval <= TimeSpan.Zero)
        {
            return;
        }

        // The gate stays held through the delay, so concurrent callers queue and leave at least
        // one interval apart.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // With a 1 s interval and the last call 0.4 s ago, due is 0.6 s. On the first call
            // _lastCall is MinValue, so due is negative and nothing waits.
            var due = _lastCall + _minInterval - DateTime.UtcNow;
            if (due > TimeSpan.Zero)
            {
                await Task.Delay(due, cancellationToken);
            }
            // Stamped after the wait, so spacing counts from when a caller was released, not from
            // when its response arrived.
            _lastCall = DateTime.UtcNow;
        }
        finally
        {
            // Released even if the delay is cancelled, so later callers are not blocked.
            _gate.Release();
        }
    }

    // ---- Parsing helpers ----------------------------------------------------

    public static long Lt(JsonElement item)
    {
        // A missing lt reads as 0, which GetEventsAsync treats as at or below any non-negative
        // afterLt.
        if (!item.TryGetProperty("lt", out var lt))
        {
            return 0;
        }

        // lt may arrive as a string or a JSON number. A non-numeric string or non-number value
        // throws instead of defaulting.
        return lt.ValueKind == JsonValueKind.String
            ? long.Parse(lt.GetString()!, CultureInfo.InvariantCulture)
            : lt.GetInt64();
    }

    internal static string? Address(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return null;
        }

        // Events give an object {address, is_wallet}; pools give the bare string.
        var raw = value.ValueKind == JsonValueKind.Object
            ? Text(value, "address")
            : value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        // Lower-casing normalizes the address. A value that is neither an object nor a string
        // yields null.
        return raw?.ToLowerInvariant();
    }

    internal static BigInteger Integer(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return BigInteger.Zero;
        }

        // Numbers are taken from their raw text, so amounts beyond long range, such as
        // 12345678901234567890, parse intact. Only a leading sign is allowed, so 1.5 or 1e3 fails
        // and becomes zero.
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        return BigInteger.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result)
            ? result
            : BigInteger.Zero;
    }

    internal static string? Text(JsonElement element, string name)
    {
        // Non-string values, such as a numeric symbol, give null rather than their text.
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }
}
