using Hangfire;
using Microsoft.EntityFrameworkCore;
using Tally.Chains;
using Tally.Data;
using Tally.Domain.Chains;
using Tally.Server.Ledger;

namespace Tally.Server.Jobs;

/// <summary>
/// Syncs one wallet chain. Dispatches on the chain family: the big bang is a single mirrored
/// statement page, not thousands of enqueued blocks.
/// </summary>
public class SyncWalletChainJob(TallyDbContext _db, IServiceProvider _services, IBackgroundJobClient _jobs)
{
    // The families with real providers today. Every other catalog entry has no provider
    // yet: its job fails fast (expected-failure filter on the page), and when the provider
    // lands and this switch grows, the backoff clears and the next pass picks it up.

    [AutomaticRetry(Attempts = 0)]
    [DisableConcurrentExecution(timeoutInSeconds: 10 * 60)]
    public async Task ExecuteAsync(long walletChainId, CancellationToken cancellationToken)
    {
        try
        {
            var chain = await _db.WalletChains.Where(item => item.Id == walletChainId).Select(item => item.Chain)
                .SingleAsync(cancellationToken);

            var result = ChainCatalog.Get(chain).Family switch
            {
                ChainFamily.Solana => await _services.GetRequiredService<SolanaSyncService>().SyncAsync(walletChainId, cancellationToken),
                ChainFamily.Ton => await _services.GetRequiredService<TonSyncService>().SyncAsync(walletChainId, cancellationToken),
                _ => await _services.GetRequiredService<EvmSyncService>().SyncAsync(walletChainId, cancellationToken)
            };

            _jobs.Enqueue<BackfillPricesJob>(job => job.ExecuteAsync(CancellationToken.None));
            _jobs.Enqueue<LinkBridgesJob>(job => job.ExecuteAsync(CancellationToken.None));
        }
        catch (ChainProviderException)
        {
            // Already recorded on the wallet chain (it drives the page's expected-failure
            // filter) and logged by the sync service; the nightly job reports the batch.
        }
    }
}
