/*
 * Synchronizes one wallet's TON chain entry. It pulls new events after a stored logical-time
 * cursor, plus the current pool positions, native balance and jetton holdings. Events and inferred
 * staking rewards are stored as raw records and then reclassified, and the balances are saved.
 * Position discovery runs before reward inference, because rewards are computed per pool from
 * stored deposits and withdrawals. The wallet chain row is updated with the new cursor on success,
 * or with the error text on a provider failure.
 */
using Microsoft.EntityFrameworkCore;
using System.Numerics;
using System.Globalization;
using Tally.Data;
using Tally.Chains;
using Tally.Chains.Evm;
using Tally.Chains.Ton;
using Tally.Domain.Chains;
using Tally.Domain.Classification;
using Tally.Domain.Raw;
using Tally.Domain.Staking;
using Tally.Domain.Wallets;
using Tally.Server.Settings;

namespace Tally.Server.Ledger;

public class TonSyncService
{
    private readonly TallyDbContext _db;
    private readonly ISettings _settings;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly AssetStore _assets;
    private readonly LedgerStore _store;
    private readonly ClassificationService _classification;
    private readonly ILogger<TonSyncService> _logger;

    /// <summary>
    /// Provider tag passed to the ledger store with both event records and reward records.
    /// </summary>
    public const string Provider = "tonapi";

    public TonSyncService(
        TallyDbContext db,
        ISettings settings,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        AssetStore assets,
        LedgerStore store,
        ClassificationService classification,
        ILogger<TonSyncService> logger)
    {
        _db = db;
        _settings = settings;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _assets = assets;
        _store = store;
        _classification = classification;
        _logger = logger;
    }

    public async Task<SyncResult> SyncAsync(long walletChainId, CancellationToken cancellationToken)
    {
        // The wallet is loaded eagerly because the fetch step needs its address and ids.
        var walletChain = await _db.WalletChains.Include(item => item.Wallet).SingleAsync(item => item.Id == walletChainId, cancellationToken);
        var chain = ChainCatalog.Get(walletChain.Chain);
        var walletId = walletChain.Wallet.PublicId;
        _logger.LogInformation("Wallet {WalletId} on {Chain}: sync started.", walletId, chain.Key);
        try
        {
            var (result, cursor) = await FetchAsync(walletChain, chain, cancellationToken);
            // Fetch work leaves tracked entities behind, so the tracker is cleared and the row
            // reloaded fresh before only the sync fields are written.
            _db.ChangeTracker.Clear();
            var current = await _db.WalletChains.SingleAsync(item => item.Id == walletChainId, cancellationToken);
            // ToBlock holds the highest event logical time, not a block number.
            current.SyncedThroughBlock = result.ToBlock;
            current.SyncCursor = cursor;
            current.LastSyncAttemptAt = current.LastSyncedAt = DateTime.UtcNow;
            current.LastSyncError = null;
            await _db.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Wallet {WalletId} on {Chain}: {Transactions} new events or rewards.", walletId, chain.Key, result.NewTransactions);
            return result;
        }
        catch (ChainProviderException failure)
        {
            _db.ChangeTracker.Clear();
            var current = await _db.WalletChains.SingleAsync(item => item.Id == walletChainId, CancellationToken.None);
            current.LastSyncAttemptAt = DateTime.UtcNow;
            // Messages longer than 2000 characters are cut to their first 2000.
            current.LastSyncError = failure.Message.Length > 2000 ? failure.Message[..2000] : failure.Message;
            await _db.SaveChangesAsync(CancellationToken.None);
            _logger.LogError(failure, "Wallet {WalletId} on {Chain}: sync failed: {Error}", walletId, chain.Key, failure.Message);
            throw;
        }
    }

    async Task<(SyncResult Result, string Cursor)> FetchAsync(
        WalletChain walletChain,
        ChainInfo chain,
        CancellationToken cancellationToken)
    {
        var client = CreateClient();
        var address = walletChain.Wallet.Address;
        var walletId = walletChain.WalletId;
        // NumberStyles.None rejects signs and whitespace, so an empty or malformed cursor means a
        // full fetch from the start (null).
        var afterLt = long.TryParse(walletChain.SyncCursor, NumberStyles.None, CultureInfo.InvariantCulture, out var cursor) ? cursor : (long?)null;
        var events = await client.GetEventsAsync(address, afterLt, cancellationToken);
        // With no new events, the old cursor value (or 0) is kept, so the next sync resumes from
        // the same point.
        var lastLt = events.Count > 0 ? events.Max(TonApiClient.Lt) : afterLt ?? 0;
        var positions = await client.GetPoolPositionsAsync(address, cancellationToken);
        var balance = await client.GetBalanceAsync(address, cancellationToken);
        var jettons = await client.GetJettonsAsync(address, cancellationToken);
        // Pools come from currently reported positions and from any pool seen in the events, so a
        // pool the wallet has left is still tracked.
        var pools = positions.Select(position => position.Pool).Concat(events.SelectMany(TonRecords.Pools)).Distinct().ToList();
        var positionsChanged = await UpdatePositionsAsync(walletId, chain.Key, pools, positions, cancellationToken);
        await _assets.EnsureTokensAsync(chain.Key, TonRecords.Tokens(events), cancellationToken);
        var stored = await _store.StoreRecordsAsync(chain.Key, Provider, events.Select(TonRecords.ToRecord), cancellationToken);
        var rewards = await RewardRecordsAsync(chain.Key, address, positions, pools, cancellationToken);
        var rewardStored = await _store.StoreRecordsAsync(chain.Key, Provider, rewards, cancellationToken);
        // Discovering a new pool can change how earlier transactions read, so every raw
        // transaction on the chain is reclassified. Otherwise only the records just added or
        // updated are.
        if (positionsChanged)
        {
            var transactionIds = await _db.RawTransactions.Where(item => item.Chain == chain.Key).Select(item => item.Id).ToListAsync(cancellationToken);
            await _classification.ClassifyAsync(transactionIds, cancellationToken);
        }
        else await _classification.ClassifyAsync([.. stored.Touched, .. rewardStored.Touched], cancellationToken);
        // Staked value counts toward the native balance, so the stored TON balance is the free
        // balance plus the value of each pool position.
        await SaveBalancesAsync(walletId, chain, balance + positions.Aggregate(BigInteger.Zero, (sum, position) => sum + position.Value), jettons, cancellationToken);
        // A lastLt of 0 means nothing has been seen yet, so the existing cursor is kept rather
        // than being written as "0".
        var cursorValue = lastLt > 0 ? lastLt.ToString(CultureInfo.InvariantCulture) : walletChain.SyncCursor;
        return (new SyncResult(afterLt ?? 0, lastLt, stored.NewTransactions + rewardStored.NewTransactions, stored.NewRecords + rewardStored.NewRecords), cursorValue);
    }

    async Task<bool> UpdatePositionsAsync(
        long walletId,
        string chain,
        IReadOnlyList<string> pools,
        IReadOnlyList<PoolPosition> open,
        CancellationToken cancellationToken)
    {
        // Keyed by pool address; ToDictionaryAsync throws if the wallet has two rows for the same
        // pool.
        var current = await _db.StakePositions.Where(position => position.Chain == chain && position.WalletId == walletId).ToDictionaryAsync(position => position.Address, cancellationToken);
        // Only newly created positions set this flag. Closing or reopening an existing position
        // does not.
        var changed = false;
        var now = DateTime.UtcNow;
        // A reported position with zero value counts as closed.
        var openPools = open.Where(position => position.Value > 0).Select(position => position.Pool).ToHashSet(StringComparer.Ordinal);
        foreach (var pool in pools)
        {
            if (!current.TryGetValue(pool, out var position))
            {
                position = new StakePosition { WalletId = walletId, Chain = chain, Address = pool, DiscoveredAt = now };
                _db.StakePositions.Add(position);
                current[pool] = position;
                changed = true;
            }
            // An open pool clears ClosedAt. A closed pool keeps its first close time, or gets now
            // if it has none.
            position.ClosedAt = openPools.Contains(pool) ? null : position.ClosedAt ?? now;
        }
        await _db.SaveChangesAsync(cancellationToken);
        return changed;
    }

    async Task<List<ChainRecord>> RewardRecordsAsync(
        string chain,
        string address,
        IReadOnlyList<PoolPosition> positions,
        IReadOnlyList<string> pools,
        CancellationToken cancellationToken)
    {
        var records = new List<ChainRecord>();
        // All raw records on the chain are loaded, then filtered in memory to transactions this
        // address sent.
        if (pools.Count == 0) return records;
        var raw = await _db.RawRecords.Where(record => record.RawTransaction.Chain == chain).Select(record => new { record.RawTransaction.Hash, record.RawTransaction.Time, record.Kind, record.Fingerprint, record.Payload }).ToListAsync(cancellationToken);
        var external = pools.ToDictionary(pool => pool, _ => 0m, StringComparer.Ordinal);
        // Net native flow per pool, in whole TON. Sends to a pool add, returns from it subtract,
        // and transfers with other parties are ignored.
        foreach (var stored in raw.Where(item => item.Kind == RawRecordKind.Normal))
        {
            var facts = TonRecords.ToFacts(chain, stored.Hash, stored.Time, [(stored.Kind, stored.Payload)]);
            if (facts.Sender != address) continue;
            foreach (var leg in facts.Legs.Where(leg => leg.Kind == LegKind.Transfer && leg.Asset == "native"))
            {
                if (leg.From == address && leg.To is not null && external.ContainsKey(leg.To)) external[leg.To] += leg.Amount;
                else if (leg.To == address && leg.From is not null && external.ContainsKey(leg.From)) external[leg.From] -= leg.Amount;
            }
        }
        var detected = DateTime.UtcNow;
        foreach (var pool in pools)
        {
            var held = positions.FirstOrDefault(position => position.Pool == pool)?.Value ?? BigInteger.Zero;
            var prefix = TonRecords.RewardFingerprint(address, pool);
            var recorded = raw.Where(item => item.Kind == RawRecordKind.Reward && item.Fingerprint.StartsWith(prefix, StringComparison.Ordinal)).Aggregate(BigInteger.Zero, (sum, item) => sum + TonRecords.RewardAmount(item.Payload));
            // The reward is what the pool holds beyond the net deposits and the rewards already
            // recorded. For example, held 10_500_000_000 nanotons, net deposit 10 TON
            // (10_000_000_000) and recorded 300_000_000 give a new reward of 200_000_000. The
            // result may be negative, and a zero result adds no record.
            var externalNanotons = new BigInteger(decimal.Round(external[pool] * 1_000_000_000m, 0));
            var amount = held - externalNanotons - recorded;
            if (!amount.IsZero) records.Add(TonRecords.ToRewardRecord(address, pool, amount, detected));
        }
        return records;
    }

    async Task SaveBalancesAsync(
        long walletId,
        ChainInfo chain,
        BigInteger nanotons,
        IReadOnlyList<JettonHolding> jettons,
        CancellationToken cancellationToken)
    {
        // The native asset is looked up by its "native" key. The empty list asks for no extra
        // tokens.
        var native = (await _assets.ResolveAsync(chain.Key, [], cancellationToken))["native"];
        // Only non-spam jettons the wallet has had flows in are saved. A jetton no longer reported
        // by the API gets a balance of 0 instead of keeping its old value.
        var assets = await _db.OperationFlows.Where(flow => flow.WalletId == walletId && flow.Asset.Chain == chain.Key && !flow.Asset.IsSpam && flow.Asset.Contract != "native").Select(flow => flow.Asset).Distinct().ToListAsync(cancellationToken);
        // Amounts that fail to convert are stored as 0.
        var values = new List<(long AssetId, decimal Value)> { (native.Id, EvmRecords.ToAmount(nanotons.ToString(CultureInfo.InvariantCulture), TonRecords.NativeDecimals) ?? 0) };
        foreach (var asset in assets)
        {
            var holding = jettons.FirstOrDefault(item => item.Master == asset.Contract);
            values.Add((asset.Id, holding is null ? 0 : EvmRecords.ToAmount(holding.Raw.ToString(CultureInfo.InvariantCulture), holding.Decimals) ?? 0));
        }
        await _store.SaveChainBalancesAsync(walletId, values, cancellationToken);
    }

    TonApiClient CreateClient()
    {
        var interval = _configuration.GetValue("Chains:MinRequestInterval", TimeSpan.FromMilliseconds(250));
        var apiKey = _settings.Get<string>(SettingKeys.TonApiKey);
        // Without an API key, a positive interval under one second is raised to one second. A zero
        // interval, meaning no throttle, is left as it is.
        if (string.IsNullOrWhiteSpace(apiKey) && interval > TimeSpan.Zero && interval < TimeSpan.FromSeconds(1)) interval = TimeSpan.FromSeconds(1);
        // Uses the named HTTP client registered for EVM sync.
        return new TonApiClient(_httpClientFactory.CreateClient(EvmSyncService.HttpClientName), _settings.Get<string>(SettingKeys.TonApiUrl), apiKey, interval);
    }
}
