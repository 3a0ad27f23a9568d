using Hangfire;
using Tally.Server.Ledger;

namespace Tally.Server.Jobs;

public static class JobRegistration
{
    /// <summary>Recurring jobs. UTC times: the European night absorbs them without touching the dashboard.</summary>
    public static void RegisterRecurringJobs(IRecurringJobManager recurringJobs)
    {
        recurringJobs.AddOrUpdate<SyncWalletsJob>(
            SyncWalletsJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), SyncWalletsJob.Cron);

        // Bridges are read across the journals of every wallet synced the night before,
        // prices included.
        recurringJobs.AddOrUpdate<LinkBridgesJob>(
            LinkBridgesJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), LinkBridgesJob.Cron);

        // 04:30, after the bridge linking, so the historical backfill also revalues the legs
        // just paired (a watermark only serves a purpose if it actually runs).
        recurringJobs.AddOrUpdate<BackfillPricesJob>(
            BackfillPricesJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), BackfillPricesJob.Cron);
    }
}
