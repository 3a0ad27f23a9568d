using Hangfire;
using Tally.Server.Ledger;

namespace Tally.Server.Jobs;

/// <summary>
/// Prices the events that don't have one yet (see PriceService.BackfillAsync). No price
/// provider configured means not a single event changes, so this is safe to run anywhere,
/// even before it's configured it's just a no-op.
/// </summary>
public class BackfillPricesJob(PriceService _prices)
{
    public const string RecurringJobId = "backfill-prices";
    public const string Cron = "30 4 * * *"; // 04:30 UTC: right after the bridge linking of 04:00

    /// <summary>
    /// A second run waits up to 10 minutes for the running one's lock, then fails rather than
    /// overlapping it.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 10 * 60)]
    public Task ExecuteAsync(CancellationToken cancellationToken) => _prices.BackfillAsync(cancellationToken);
}
