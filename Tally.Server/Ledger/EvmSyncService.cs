using System.Globalization;
using System.Numerics;
using Microsoft.EntityFrameworkCore;
using Tally.Chains;
using Tally.Chains.Evm;
using Tally.Data;
using Tally.Domain.Assets;
using Tally.Domain.Chains;
using Tally.Domain.Operations;
using Tally.Domain.Raw;
using Tally.Domain.Reports;
using Tally.Domain.Wallets;
using Tally.Server.Settings;

namespace Tally.Server.Ledger;

/// <summary>
/// Pulls one wallet's transactions on one EVM chain through a block window that trails the chain
/// head, then stores, classifies and refreshes balances. The DbContext is shared across all steps.
/// </summary>
public class EvmSyncService(
    TallyDbContext _db,
    ISettings _settings,
    EvmProviderFactory _providers,
    AssetStore _assets,
    LedgerStore _store,
    ClassificationService _classification,
    BscStakingService _staking,
    SonicStakingService _sonicStaking,
    ILogger<EvmSyncService> _logger
    ) {
    public const string HttpClientName = "chains";

    /// <summary>
    /// Moves the cursor only after a fetch succeeds. On a provider failure it records the error and
    /// rethrows. Other exceptions propagate without any attempt bookkeeping.
    /// </summary>
    public async Task<SyncResult> SyncAsync(long walletChainId, CancellationToken cancellationToken) {
        WalletChain walletChain = await _db.WalletChains.Include(item => item.Wallet)
            .SingleAsync(item => item.Id == walletChainId, cancellationToken);
        var chain = ChainCatalog.Get(walletChain.Chain);
        if (chain.Family != ChainFamily.Evm) {
            throw new InvalidOperationException($"Chain {chain.Key} is not EVM.");
        }
        Guid walletId = walletChain.Wallet.PublicId;
        _logger.LogInformation("Wallet {WalletId} on {Chain}: sync started.", walletId, chain.Key);
        try {
            SyncResult result = await FetchAsync(walletChain, chain, cancellationToken);
            // Fetching takes seconds; another batch may have synced past this point in the
            // meantime. Reload before writing, or stale columns in the tracked entity roll
            // that work back when this save lands.
            _db.ChangeTracker.Clear();
            WalletChain saved = await _db.WalletChains.SingleAsync(item => item.Id == walletChainId,
                cancellationToken);
            saved.SyncedThroughBlock = result.ToBlock;
            saved.LastSyncAttemptAt = saved.LastSyncedAt = DateTime.UtcNow;
            saved.LastSyncError = null;
            await _db.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Wallet {WalletId} on {Chain}: blocks {From}-{To}, " +
                "{Transactions} new transactions.", walletId, chain.Key, result.FromBlock,
                result.ToBlock, result.NewTransactions);
            return result;
        }
        catch (ChainProviderException cause) {
            // Fetching can fail mid-way, leaving the shared context holding partial work that
            // must not reach SaveChanges; only the attempt bookkeeping is recorded.
            _db.ChangeTracker.Clear();
            // Uses CancellationToken.None so a cancelled sync still records its failed attempt.
            WalletChain current = await _db.WalletChains.SingleAsync(item => item.Id == walletChainId,
                CancellationToken.None);
            current.LastSyncAttemptAt = DateTime.UtcNow;
            // The stored error is capped at 2000 characters.
            current.LastSyncError = cause.Message.Length > 2000 ? cause.Message[..2000] : cause.Message;
            await _db.SaveChangesAsync(CancellationToken.None);
            _logger.LogError(cause, "Wallet {WalletId} on {Chain}: sync failed: {Error}",
                walletId, chain.Key, cause.Message);
            throw;
        }
    }

    async Task<SyncResult> FetchAsync(WalletChain walletChain, ChainInfo chain, CancellationToken cancellationToken) {
        IEvmProvider provider = _providers.Create(chain);
        long latest = await provider.GetLatestBlockAsync(cancellationToken);
        // Stops short of the head by the configured confirmations, so reorg-prone blocks are left
        // for a later pass. With head 1000 and 12 confirmations the window ends at 988. It is
        // clamped at 0 on a young chain.
        long toBlock = Math.Max(0, latest - _settings.Get<int>(SettingKeys.EvmConfirmations));
        // A wallet never synced starts at block 0. Otherwise the window starts one past the last
        // synced block.
        long fromBlock = (walletChain.SyncedThroughBlock ?? -1) + 1;
        // Nothing new is confirmed yet. This reports an empty window and keeps the existing
        // cursor, or toBlock if there is none.
        if (fromBlock > toBlock) {
            return new SyncResult(fromBlock, walletChain.SyncedThroughBlock ?? toBlock, 0, 0);
        }
        string address = walletChain.Wallet.Address;
        // Known token contracts for this chain, compared case-sensitively, so the stored casing
        // must match what the provider returns.
        HashSet<string> tokenContracts = (await _db.Assets
            .Where(asset => asset.Chain == chain.Key)
            .Select(asset => asset.Contract)
            .ToListAsync(cancellationToken)).ToHashSet(StringComparer.Ordinal);
        EvmBatch batch = await provider.FetchAsync(address, fromBlock, toBlock, tokenContracts,
            cancellationToken);
        // Token assets must exist before records that reference them are stored.
        await _assets.EnsureTokensAsync(chain.Key, batch.Tokens, cancellationToken);
        // A chain's own LST is exactly the contract the staking services would scan for, so
        // flagging it here lets the existing case cover it.
        bool sharesFound = chain.Key == ChainCatalog.Bsc && await _staking.MarkSharesAsync(chain.Key,
            batch.StakingShareContracts, cancellationToken);
        StoreResult stored = await _store.StoreRecordsAsync(chain.Key, provider.Name, batch.Records,
            cancellationToken);
        int newTransactions = stored.NewTransactions;
        await _classification.ClassifyAsync(stored.Touched, cancellationToken);
        // Stays zero on chains without a staking service, so only the liquid balance is counted.
        BigInteger staked = BigInteger.Zero;
        var staking = chain.Key switch {
            ChainCatalog.Bsc => await _staking.SyncAsync(provider, walletChain.WalletId, address, chain,
                cancellationToken),
            ChainCatalog.Sonic => await _sonicStaking.SyncAsync(provider, walletChain.WalletId, address, chain,
                cancellationToken),
            _ => default(( StoreResult, bool, BigInteger)?)
        };
        if (staking is not null) {
            var (rewards, stakeFailed, shares) = staking.Value;
            staked = shares;
            if (sharesFound || stakeFailed) {
                // Every staked withdrawal carries the holder's own share as an expected value,
                // so a signal delayed past a confirmation window would leave withdrawals
                // classified without it forever; on the few blocks that produced one,
                // reclassify from the raw record instead. The same applies while the sync is
                // down: rewards resolved on this pass were decided against a share that a
                // success the next pass happens to roll back would have supplied, so
                // nothing the pass touched is settled.
                List<long> all = await _db.RawTransactions.Where(item => item.Chain == chain.Key)
                    .Select(item => item.Id).ToListAsync(cancellationToken);
                await _classification.ClassifyAsync(all, cancellationToken);
            }
            else {
                // No signal this pass, so only the records the reward sync touched need
                // classifying.
                await _classification.ClassifyAsync(rewards.Touched, cancellationToken);
            }
            newTransactions += rewards.NewTransactions;
        }
        await ReadBalancesAsync(provider, walletChain.WalletId, walletChain.Wallet.Address, chain,
            staked, cancellationToken);
        return new SyncResult(fromBlock, toBlock, newTransactions, stored.NewRecords);
    }

    async Task ReadBalancesAsync(IEvmProvider provider, long walletId, string address,
        ChainInfo chain, BigInteger staked, CancellationToken cancellationToken) {
        // The native asset is looked up under the "native" contract key. An indexer miss throws.
        Asset native = (await _assets.ResolveAsync(chain.Key, [], cancellationToken))["native"];
        // Balances are read only for non-spam, non-share tokens this wallet has ever moved.
        // Never-touched tokens get no row.
        List<Asset> tokens = await _db.OperationFlows
            .Where(flow => flow.WalletId == walletId && flow.Asset.Chain == chain.Key
                && !flow.Asset.IsSpam && !flow.Asset.IsStakingShare && flow.Asset.Contract != "native")
            .Select(flow => flow.Asset)
            .Distinct()
            .ToListAsync(cancellationToken);
        var balances = new List<(long, decimal)>();
        // Delegated stake is added to the liquid balance so the native figure counts both.
        var nativeWei = await provider.GetBalanceAsync(address, cancellationToken) + staked;
        balances.Add((native.Id, EvmRecords.ToAmount(nativeWei.ToString(CultureInfo.InvariantCulture),
            native.Decimals).GetValueOrDefault()));
        var tokenWei = tokens.Count > 0
            ? await provider.GetTokenBalancesAsync(address, tokens.Select(token => token.Contract).ToList(),
                cancellationToken)
            : new Dictionary<string, BigInteger>();
        foreach (Asset token in tokens) {
            balances.Add((token.Id, EvmRecords.ToAmount(
                tokenWei.GetValueOrDefault(token.Contract).ToString(CultureInfo.InvariantCulture),
                token.Decimals).GetValueOrDefault()));
        }
        await _store.SaveChainBalancesAsync(walletId, balances, cancellationToken);
    }
}
