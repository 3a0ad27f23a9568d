using Hangfire;
using Tally.Data;
using Tally.Domain.Chains;
using Microsoft.EntityFrameworkCore;
using Tally.Domain.Wallets;

namespace Tally.Server.Jobs;

/// <summary>
/// Self-scheduling daily pass: one job per supported wallet chain, each on its own retry
/// budget. Supported = the whole catalog, not just the families with a real provider — the
/// not-yet-supported ecosystems (Cosmos, Bitcoin-likes) fail fast inside their own job with
/// the cause recorded and a 24h backoff, until their provider lands. The expected-failure
/// filter on the wallet-detail page keys off that recorded cause.
/// </summary>
public class SyncWalletsJob(
    TallyDbContext _db,
    IBackgroundJobClient _jobs,
    ILogger<SyncWalletsJob> _logger)
{
    public const string RecurringJobId = "sync-wallets";
    public const string Cron = "30 3 * * *"; // 03:30 UTC: statements are out, markets are closed-ish

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Every catalog key counts, not only chains with a working provider.
        var supported = ChainCatalog.All.Select(chain => chain.Key).ToList();

        // Disabled entries and chains dropped from the catalog are left out.
        var walletChainIds = await _db.WalletChains
            .Where(item => item.Enabled && supported.Contains(item.Chain))
            .Select(item => item.Id)
            .ToListAsync(cancellationToken);

        foreach (var id in walletChainIds)
        {
            // Separate jobs give each chain its own retries; Hangfire swaps in its own token for
            // CancellationToken.None when it runs.
            _jobs.Enqueue<SyncWalletChainJob>(job => job.ExecuteAsync(id, CancellationToken.None));
        }

        _logger.LogInformation("Nightly sync: {Count} wallet chains enqueued.", walletChainIds.Count);
    }
}
