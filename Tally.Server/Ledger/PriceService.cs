using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Tally.Chains;
using Tally.Chains.Prices;
using Tally.Data;
using Tally.Domain.Chains;
using Tally.Domain.Assets;
using Tally.Domain.Prices;
using Tally.Domain.Reports;
using Tally.Server.Settings;

namespace Tally.Server.Ledger;

/// <summary>Fills in historical EUR prices for the assets the ledger holds or moves, at each year's valuation points.</summary>
public class PriceService
{
    private readonly TallyDbContext _db;
    private readonly LedgerQueries _ledger;
    private readonly ISettings _settings;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PriceService> _logger;

    /// <summary>The name the provider client is configured under, shared with other price sources.</summary>
    public const string HttpClientName = "prices";

    /// <summary>Coin ids asked for per provider request.</summary>
    private const int CoinsPerCall = 40;

    /// <summary>Injected.</summary>
    public PriceService(TallyDbContext db, LedgerQueries ledger, ISettings settings, IHttpClientFactory httpClientFactory, ILogger<PriceService> logger)
    {
        _db = db;
        _ledger = ledger;
        _settings = settings;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>What an asset is priced by: its PriceId, then the native coin's id, then the token contract.</summary>
    public static string PriceIdOf(Asset asset)
    {
        if (!string.IsNullOrWhiteSpace(asset.PriceId))
        {
            return asset.PriceId.Trim();
        }

        // If the chain is not in the catalog, chain is null. The id then falls back to "chain:"
        // with an empty contract part.
        var chain = ChainCatalog.Find(asset.Chain);
        return asset.IsNative
            ? chain?.NativePriceId ?? $"{asset.Chain}:{chain?.WrappedNativeContract}"
            : $"{asset.Chain}:{asset.Contract}";
    }

    /// <summary>Which (asset, valuation time) pairs still need a price, oldest first. Empty means nothing is missing.</summary>
    public async Task<List<(long AssetId, DateTime Timestamp)>> FindNeededAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        var calendar = _ledger.Calendar();

        // DateTime.MaxValue takes every flow, so valuation years span the whole ledger. With no
        // flows there is no start year, so we return before calling Min.
        var flows = (await _ledger.FlowsBeforeAsync(DateTime.MaxValue, null, cancellationToken)).WithExternalStaking();
        if (flows.Count == 0)
        {
            return new List<(long AssetId, DateTime Timestamp)>();
        }

        // Spam and staking shares are never priced.
        var excluded = await _db.Assets
            .Where(asset => asset.IsSpam || asset.IsStakingShare)
            .Select(asset => asset.Id)
            .ToListAsync(cancellationToken);

        // The first year is the local year of the earliest flow. Every later year, up to the
        // current one, is then walked even if nothing moved in it.
        var startYear = calendar.LocalYear(flows.Min(flow => flow.Time));
        var endYear = calendar.LocalYear(nowUtc);

        var needed = new HashSet<(long AssetId, DateTime Timestamp)>();
        for (var year = startYear; year <= endYear; year++)
        {
            var start = calendar.YearStartUtc(year);
            var end = calendar.YearStartUtc(year + 1);

            // Every asset held at either edge of the year or moved within it is valued at the previous year-end and at the year's closing point.
            var held = YearReportBuilder.BalancesBefore(flows, start)
                .Concat(YearReportBuilder.BalancesBefore(flows, end))
                .Where(pair => pair.Value != 0)
                .Select(pair => pair.Key.AssetId);
            var moved = flows
                .Where(flow => flow.Time >= start && flow.Time < end)
                .Select(flow => flow.AssetId);
            foreach (var assetId in held.Concat(moved).Distinct().Except(excluded))
            {
                // A HashSet is used because one asset and timestamp pair is reached from several
                // years. For example, the year-end of year Y-1 is also asked for while walking
                // year Y.
                needed.Add((assetId, calendar.YearEndUtc(year - 1)));
                needed.Add((assetId, calendar.ClosingValuationUtc(year, nowUtc)));
            }
        }

        // A row without a EUR price becomes due again once it is older than this. For example,
        // with a 7-day setting, a miss fetched 8 days ago is asked for again.
        var retryBefore = nowUtc - _settings.Get<TimeSpan>(SettingKeys.PricesRetryMissingAfter);

        // A found price is never refetched; a missing one only once prices.retryMissingAfter has passed.
        var assetIdsForNeeded = needed.Select(pair => pair.AssetId).Distinct().ToList();
        // The Eur and FetchedAt test runs in memory, after ToListAsync. Only the AssetId filter
        // reaches the database.
        var done = (await _db.Prices
            .Where(price => assetIdsForNeeded.Contains(price.AssetId))
            .Select(price => new { price.AssetId, price.Timestamp, price.Eur, price.FetchedAt })
            .ToListAsync(cancellationToken))
            .Where(price => price.Eur is not null || price.FetchedAt > retryBefore)
            .Select(price => (price.AssetId, price.Timestamp))
            .ToHashSet();

        // Oldest first, and GroupBy keeps this order, so the earliest valuation points are fetched
        // first in a run.
        return needed
            .Where(pair => !done.Contains(pair))
            .OrderBy(pair => pair.Timestamp)
            .ToList();
    }

    /// <summary>One run: find what is missing, fetch it, walk away clean.</summary>
    public async Task<BackfillResult> BackfillAsync(CancellationToken cancellationToken)
    {
        var nowUtc = DateTime.UtcNow;
        var needed = await FindNeededAsync(nowUtc, cancellationToken);
        if (needed.Count == 0)
        {
            return new BackfillResult(0, 0, 0, 0);
        }

        var calendar = _ledger.Calendar();
        var assetIds = needed.Select(pair => pair.AssetId).Distinct().ToList();
        var assets = await _db.Assets
            .Where(asset => assetIds.Contains(asset.Id))
            .ToDictionaryAsync(asset => asset.Id, cancellationToken);

        var llama = new DefiLlamaClient(_httpClientFactory.CreateClient(HttpClientName), _settings.Get<string>(SettingKeys.PricesDefiLlamaUrl));
        var fx = new FrankfurterClient(_httpClientFactory.CreateClient(HttpClientName), _settings.Get<string>(SettingKeys.PricesFxUrl));

        // One USD/EUR rate per local day, fetched once and reused for every price on it.
        var rates = new Dictionary<DateOnly, decimal>();
        var found = 0;
        var missing = 0;
        var failed = 0;

        // Each chunk is saved on its own, so one failed request doesn't lose the others.
        foreach (var group in needed.GroupBy(pair => pair.Timestamp))
        {
            var day = calendar.LocalDate(group.Key);
            foreach (var chunk in group.Chunk(CoinsPerCall))
            {
                // Keyed by asset, because several assets can share one price id. The request asks
                // for each distinct id only once.
                var ids = chunk.ToDictionary(pair => pair.AssetId, pair => PriceIdOf(assets[pair.AssetId]));
                Dictionary<string, UsdQuote> quotes;
                decimal rate;
                try
                {
                    quotes = await llama.GetHistoricalAsync(group.Key, ids.Values.Distinct().ToList(), cancellationToken);
                    // The rate is only fetched after the quotes succeed, and only cached once it
                    // is returned. A failed rate lookup therefore fails the whole chunk, and the
                    // next chunk for that day tries again.
                    if (!rates.TryGetValue(day, out rate))
                    {
                        rates[day] = rate = await fx.GetUsdEurAsync(day, cancellationToken);
                    }
                }
                catch (ChainProviderException error)
                {
                    // Not rethrown: the next run tries again. One site down must not stop the others.
                    _logger.LogWarning("Prices at {Timestamp:u}: {Error}", group.Key, error.Message);
                    // Failed pairs get no row, so they are not marked done and are picked up again
                    // on the next run.
                    failed += chunk.Length;
                    continue;
                }

                foreach (var (assetId, priceId) in ids)
                {
                    // An existing row is updated rather than added. A retried miss therefore
                    // overwrites its earlier record and never creates a second row for the same
                    // asset and timestamp.
                    var price = await _db.Prices.SingleOrDefaultAsync(item => item.AssetId == assetId && item.Timestamp == group.Key, cancellationToken);
                    if (price is null)
                    {
                        price = new Price { AssetId = assetId, Timestamp = group.Key };
                        _db.Prices.Add(price);
                    }

                    price.Source = $"defillama:{priceId}";
                    // Stamped on every outcome, so a miss starts a fresh prices.retryMissingAfter
                    // window from now.
                    price.FetchedAt = DateTime.UtcNow;
                    if (quotes.TryGetValue(priceId, out var quote))
                    {
                        price.Usd = quote.Usd;
                        price.UsdEurRate = rate;
                        // For example, 2000 USD at a 0.92 rate gives 1840 EUR. The rate is stored
                        // so the conversion can be checked later.
                        price.Eur = quote.Usd * rate;
                        found++;
                    }
                    else
                    {
                        // Checked, and it was not listed: written down so nobody asks for it again until prices.retryMissingAfter has passed.
                        price.Usd = price.Eur = price.UsdEurRate = null;
                        missing++;
                    }
                }

                // Saved per chunk, so chunks already written stay written if a later request fails
                // or the run is cancelled.
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        _logger.LogInformation("Prices backfill: {Found} found, {Missing} without a price, {Failed} not fetched.", found, missing, failed);
        // Every needed pair lands in exactly one of found, missing or failed, so the three counts
        // add up to needed.Count.
        return new BackfillResult(needed.Count, found, missing, failed);
    }
}
