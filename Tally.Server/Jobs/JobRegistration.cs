using Hangfire;
using Tally.Server.Jobs;
using Tally.Server.Ledger;

namespace Tally.Server.Jobs;

public static class JobRegistration
{
    /// <summary>Job ricorrenti. Orari UTC — la nottata europea le assorbe senza toccare la dashboard.</summary>
    public static void RegisterRecurringJobs(IRecurringJobManager recurringJobs)
    {
        recurringJobs.AddOrUpdate<SyncWalletsJob>(
            SyncWalletsJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), SyncWalletsJob.Cron);

        // I bridge si leggono a cavallo dei journal di tutti i wallet sincronizzati alla
        // notte prima, prezzi compresi.
        recurringJobs.AddOrUpdate<LinkBridgesJob>(
            LinkBridgesJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), LinkBridgesJob.Cron);

        // 04:30, dopo il collegamento dei bridge — così il backfill storico rivaluta anche
        // le gambe appena accoppiate (un watermark ha uno scopo solo se gira, davvero).
        recurringJobs.AddOrUpdate<BackfillPricesJob>(
            BackfillPricesJob.RecurringJobId, job => job.ExecuteAsync(CancellationToken.None), BackfillPricesJob.Cron);
    }
}
