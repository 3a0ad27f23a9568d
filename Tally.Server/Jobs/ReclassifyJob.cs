using Hangfire;
using Tally.Server.Ledger;

namespace Tally.Server.Jobs;

/// <summary>
/// One-shot after a rule or schema change: drop every assist rule, replay the ingest ruleset
/// over the stored journals, then re-link bridges. The only thing that never reruns anywhere
/// — rules would loop if they did — and prices are untouched (no network).
/// </summary>
public class ReclassifyJob(ClassificationService _classification, IBackgroundJobClient _jobs)
{
    [DisableConcurrentExecution(timeoutInSeconds: 10 * 60)]
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await _classification.ClassifyAllAsync(cancellationToken);
        // Queued only after classification finishes, so linking runs over the replayed journals
        // under its own lock and retry budget.
        _jobs.Enqueue<LinkBridgesJob>(job => job.ExecuteAsync(CancellationToken.None));
    }
}
