using Hangfire;
using Tally.Server.Ledger;

namespace Tally.Server.Jobs;

/// <summary>
/// Pairs the bridging legs across chains (see BridgeLinkService). Offline, so it can run
/// anywhere — the daily cron and the tail of the full resync alike.
/// </summary>
public class LinkBridgesJob(BridgeLinkService _links)
{
    public const string RecurringJobId = "link-bridges";
    public const string Cron = "0 4 * * *"; // 04:00 UTC: after the sync of 03:30, with some margin

    /// <summary>
    /// Both the cron run and the one queued by reclassify take the same lock, so they never
    /// overlap.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 10 * 60)]
    public Task ExecuteAsync(CancellationToken cancellationToken) => _links.LinkAsync(cancellationToken);
}
