using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace Tally.Chains.Prices;

/// <summary>A USD quote for one asset — value plus the time the provider says it was measured.</summary>
public sealed record UsdQuote(
    decimal Usd,
    DateTime Timestamp,
    decimal? Confidence);

/// <summary>
/// DefiLlama (<c>coins.llama.fi/prices/historical</c>): the USD price of a coin at a timestamp.
/// </summary>
public class DefiLlamaClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    /// <summary>
    /// DefiLlama's <c>searchWidth</c>: how far either side of the timestamp it may look for a quote.
    /// </summary>
    public const string SearchWidth = "12h";

    public DefiLlamaClient(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// The USD price of each coin at <paramref name="timestampUtc"/>, keyed by the requested id.
    /// <para>
    /// One HTTP round trip prices a whole set of tokens at once. A coin DefiLlama knows nothing
    /// about is simply absent from the result.
    /// </para>
    /// </summary>
    /// <param name="timestampUtc">When. DefiLlama returns its own nearest timestamp, which is kept.</param>
    /// <param name="coins">Coin ids — chain-prefixed addresses or <c>coingecko:</c> ids.</param>
    public async Task<Dictionary<string, UsdQuote>> GetHistoricalAsync(
        DateTime timestampUtc, IReadOnlyCollection<string> coins, CancellationToken cancellationToken)
    {
        // Keys compare case-insensitively, so a caller can look up a mixed-case address under any
        // casing DefiLlama echoes back.
        var result = new Dictionary<string, UsdQuote>(StringComparer.OrdinalIgnoreCase);
        // An empty set returns before any request, since the URL would otherwise end in an empty
        // coin path.
        if (coins.Count == 0) return result;

        // An Unspecified or Local kind is relabelled as UTC without shifting the clock value, so a
        // local time passed in is read as if it were UTC.
        var unix = new DateTimeOffset(DateTime.SpecifyKind(timestampUtc, DateTimeKind.Utc))
            .ToUnixTimeSeconds();
        // Coin ids are joined into the path unescaped; a large set makes one long URL rather than
        // several requests.
        var url = $"{_baseUrl.TrimEnd('/')}/prices/historical/{unix}/{string.Join(",", coins)}" +
            $"?searchWidth={SearchWidth}";

        using var json = await GetJsonAsync(_http, url, "DefiLlama prices", cancellationToken);
        // A body without a "coins" object yields an empty result rather than an error.
        if (!json.RootElement.TryGetProperty("coins", out var coinsObj) ||
            coinsObj.ValueKind != JsonValueKind.Object) return result;

        foreach (var property in coinsObj.EnumerateObject())
        {
            // An entry whose price is missing or not a number is skipped, leaving that coin absent
            // as if unknown.
            if (!property.Value.TryGetProperty("price", out var priceEl) ||
                !priceEl.TryGetDecimal(out var price)) continue;
            // The provider's own timestamp wins; only when it is missing or not an integer does
            // the requested time stand in.
            var ts = property.Value.TryGetProperty("timestamp", out var tsEl) &&
                     tsEl.TryGetInt64(out var seconds)
                ? DateTime.UnixEpoch.AddSeconds(seconds)
                : timestampUtc;
            decimal? confidence = property.Value.TryGetProperty("confidence", out var confEl) &&
                                  confEl.TryGetDecimal(out var conf)
                ? conf
                : null;
            // Indexing rather than Add means a duplicate name in the response keeps the last entry
            // instead of throwing.
            result[property.Name] = new UsdQuote(price, ts, confidence);
        }
        return result;
    }

    /// <summary>
    /// GET <paramref name="url"/> and parse the body as JSON, folding every network or parse failure
    /// into <see cref="ChainProviderException"/> so callers see one exception type.
    /// </summary>
    internal static async Task<JsonDocument> GetJsonAsync(
        HttpClient http, string url, string what, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new ChainProviderException($"HTTP {(int)response.StatusCode} from {what}.");
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                       or TaskCanceledException
                                   && !cancellationToken.IsCancellationRequested)
        {
            throw new ChainProviderException($"{ex.GetType().Name} calling {what}.", ex);
        }
    }
}

/// <summary>
/// Frankfurter (<c>api.frankfurter.app</c>): ECB reference exchange rates.
/// </summary>
public class FrankfurterClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public FrankfurterClient(HttpClient http, string baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// EUR per 1 USD on or before <paramref name="date"/>. Frankfurter answers weekends and bank
    /// holidays with the previous business day's rate, so a date on a Sunday still gets a rate.
    /// </summary>
    public async Task<decimal> GetUsdEurAsync(DateOnly date, CancellationToken cancellationToken)
    {
        // The invariant culture keeps the date in ASCII digits whatever the thread's culture.
        var url = $"{_baseUrl.TrimEnd('/')}/{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}?base=USD&symbols=EUR";
        using var json = await DefiLlamaClient.GetJsonAsync(_http, url, "Frankfurter rates", cancellationToken);
        // A zero or negative rate is treated the same as a missing one, since later arithmetic
        // would divide or multiply by it.
        if (json.RootElement.TryGetProperty("rates", out var rates) &&
            rates.TryGetProperty("EUR", out var rate) &&
            rate.TryGetDecimal(out var value) &&
            value > 0)
            return value;
        throw new ChainProviderException($"No USD/EUR rate for {date:yyyy-MM-dd}.");
    }
}
