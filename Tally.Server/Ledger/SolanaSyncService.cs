/*
 * Brings one wallet's Solana activity into the ledger through an RPC client built from the Alchemy
 * settings. SyncAsync loads the wallet chain and runs FetchAsync. On success it reloads the row on
 * a cleared change tracker and saves the new cursor, slot and times; on a ChainProviderException
 * it saves a shortened error and rethrows. FetchAsync reads transactions after the cursor and
 * reconciles stake positions, token assets and pending epoch rewards. It then stores the records,
 * marks rewards read, reclassifies, and saves native and token balances, in that order.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Tally.Chains;
using Tally.Chains.Evm;
using Tally.Chains.Solana;
using Tally.Data;
using Tally.Domain.Assets;
using Tally.Domain.Chains;
using Tally.Domain.Raw;
using Tally.Domain.Staking;
using Tally.Domain.Wallets;
using Tally.Server.Settings;

namespace Tally.Server.Ledger;

public class SolanaSyncService(
    TallyDbContext _db,
    ISettings _settings,
    IHttpClientFactory _httpClientFactory,
    IConfiguration _configuration,
    AssetStore _assets,
    LedgerStore _store,
    ClassificationService _classification,
    ILogger<SolanaSyncService> _logger
    )
{
    /// <summary>
    /// Provider tag passed with the chain key to StoreRecordsAsync for every stored record.
    /// </summary>
    public const string Provider = "alchemy";
    /// <summary>
    /// Turns a slot into an epoch by integer division in UpdatePositionsAsync, e.g. slot 864,500
    /// gives epoch 2.
    /// </summary>
    public const long SlotsPerEpoch = 432_000;

    public async Task<SyncResult> SyncAsync(long walletChainId, CancellationToken cancellationToken)
    {
        // Wallet is included because its PublicId and Address are read later; SingleAsync throws
        // when no row has this id.
        var walletChain = await _db.WalletChains.Include(item => item.Wallet).SingleAsync(item => item.Id == walletChainId, cancellationToken);
        var chain = ChainCatalog.Get(walletChain.Chain);
        var walletId = walletChain.Wallet.PublicId;
        _logger.LogInformation("Wallet {WalletId} on {Chain}: sync started.", walletId, chain.Key);
        try
        {
            var (result, cursor) = await FetchAsync(walletChain, chain, cancellationToken);
            // The update works on a freshly loaded row rather than on the instance loaded above,
            // which the fetch may have left tracked in another state.
            _db.ChangeTracker.Clear();
            var target = await _db.WalletChains.SingleAsync(item => item.Id == walletChainId, cancellationToken);
            // ToBlock is the highest slot among the new transactions, or the previous
            // SyncedThroughBlock (0 if none) when nothing new arrived.
            target.SyncedThroughBlock = result.ToBlock;
            target.SyncCursor = cursor;
            target.LastSyncAttemptAt = target.LastSyncedAt = DateTime.UtcNow;
            target.LastSyncError = null;
            await _db.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Wallet {WalletId} on {Chain}: {Transactions} new transactions or rewards.", walletId, chain.Key, result.NewTransactions);
            return result;
        }
        catch (ChainProviderException ex)
        {
            /* Fetch changed tracked entities, and a tracked entity with a changed key throws on save, which would replace the real error. */
            _db.ChangeTracker.Clear();
            // CancellationToken.None lets the failure be recorded even if the caller's token is
            // cancelled by now.
            var target = await _db.WalletChains.SingleAsync(item => item.Id == walletChainId, CancellationToken.None);
            target.LastSyncAttemptAt = DateTime.UtcNow;
            // Messages longer than 2000 characters are cut to their first 2000.
            target.LastSyncError = ex.Message.Length > 2000 ? ex.Message[..2000] : ex.Message;
            await _db.SaveChangesAsync(CancellationToken.None);
            _logger.LogError(ex, "Wallet {WalletId} on {Chain}: sync failed: {Error}", walletId, chain.Key, ex.Message);
            // Rethrowing keeps the original exception and stack for the caller after the error is
            // stored.
            throw;
        }
    }

    private async Task<(SyncResult Result, string? Cursor)> FetchAsync(WalletChain walletChain, ChainInfo chain, CancellationToken cancellationToken)
    {
        var client = CreateClient();
        var address = walletChain.Wallet.Address;
        var walletId = walletChain.WalletId;
        var transactions = await client.GetTransactionsAsync(address, walletChain.SyncCursor, cancellationToken);
        // The first returned transaction's signature becomes the next cursor; with none returned
        // the old cursor is kept, so the next sync resumes from the same point.
        var cursor = transactions.Count > 0 ? transactions[0].Signature() : walletChain.SyncCursor;
        var lastSlot = transactions.Count > 0 ? transactions.Max(item => item.Slot()) : walletChain.SyncedThroughBlock ?? 0;

        /* A stake account from a transaction is authoritative: re-staking to another validator keeps the address.
           It also finds one that finished inside a range already read incrementally. */
        var seenInTransactions = transactions
            .SelectMany(item => item.StakeAccounts().Select(account => (Account: account, Slot: item.Slot())))
            .Where(item => item.Account != address)
            .GroupBy(item => item.Account)
            .ToDictionary(item => item.Key, item => item.Min(entry => entry.Slot));
        // Positions already stored for this wallet and chain stay candidates even when no new
        // transaction mentions them.
        var known = await _db.StakePositions.Where(position => position.Chain == chain.Key && position.WalletId == walletId).Select(position => position.Address).ToListAsync(cancellationToken);
        // Candidates come from the stored positions, the transactions and the provider search; a
        // failed search adds nothing instead of failing the sync.
        var addresses = known.Concat(seenInTransactions.Keys).Concat(await FindStakeAccountsAsync(client, address, chain, cancellationToken)).ToList();
        // The accounts the provider returns are treated as the open ones; with no candidates no
        // request is made.
        var open = addresses.Count > 0 ? await client.GetStakeAccountsAsync(addresses, address, cancellationToken) : Array.Empty<StakeAccountInfo>();
        var epoch = await client.GetEpochAsync(cancellationToken);
        // The flag is true only when a position row was created, not when one was closed or
        // reopened.
        var positionsChanged = await UpdatePositionsAsync(walletId, chain.Key, open, seenInTransactions, epoch, cancellationToken);

        var tokens = transactions.Tokens().ToList();
        // Assets with the placeholder symbol are left out here, so their mints count as unknown
        // and their metadata is asked for again.
        var knownMints = await _db.Assets.Where(asset => asset.Chain == chain.Key && asset.Symbol != AssetStore.PlaceholderSymbol).Select(asset => asset.Contract).ToListAsync(cancellationToken);
        var unknownMints = tokens.Select(token => token.Contract).Except(knownMints).ToList();
        // Metadata is requested only for mints with no stored asset or a placeholder, so known
        // tokens cost no provider call.
        var metadata = unknownMints.Count > 0 ? (await client.GetTokenMetadataAsync(unknownMints, cancellationToken)).ToDictionary(item => item.Mint) : [];
        // Without metadata the symbol is the shortened mint and the name the full mint; with
        // metadata each missing field falls back the same way on its own.
        await _assets.EnsureTokensAsync(chain.Key, tokens.Select(token => !metadata.TryGetValue(token.Contract, out var item) ? token with { Symbol = Shorten(token.Contract), Name = token.Contract } : token with { Symbol = item.Symbol ?? Shorten(token.Contract), Name = item.Name ?? token.Contract }), cancellationToken);

        var rewards = await FetchRewardsAsync(client, walletId, chain.Key, epoch, cancellationToken);
        // Transaction records and reward records go through one store call.
        var records = transactions.Select(item => item.ToRecord()).Concat(rewards.Records).ToList();
        var stored = await _store.StoreRecordsAsync(chain.Key, Provider, records, cancellationToken);

        /* Mark read only when the storage succeeded: a failure keeps the rewards re-readable. */
        await MarkRewardsAsync(rewards.Through, cancellationToken);

        /* New stake accounts found in transactions change the flows of transactions already stored. */
        if (positionsChanged)
        {
            // This reclassifies every stored raw transaction of the chain, not only this wallet's
            // touched ones.
            var all = await _db.RawTransactions.Where(item => item.Chain == chain.Key).Select(item => item.Id).ToListAsync(cancellationToken);
            await _classification.ClassifyAsync(all, cancellationToken);
        }
        else await _classification.ClassifyAsync(stored.Touched, cancellationToken);
        // Balances are read last; their token list comes from the stored operation flows.
        await ReadBalancesAsync(client, walletId, address, chain, cancellationToken);
        // The range runs from the previously synced slot to lastSlot.
        return (new SyncResult(walletChain.SyncedThroughBlock ?? 0, lastSlot, stored.NewTransactions, stored.NewRecords), cursor);
    }

    private async Task<IReadOnlyList<string>> FindStakeAccountsAsync(SolanaRpcClient client, string address, ChainInfo chain, CancellationToken cancellationToken)
    {
        try { return await client.FindStakeAccountsAsync(address, cancellationToken); }
        catch (ChainProviderException ex)
        {
            // The warning keeps the sync going on the known accounts and those found in
            // transactions.
            _logger.LogWarning("On {Chain} the stake account search failed, using the known ones and those in the transactions: {Error}", chain.Key, ex.Message);
            return [];
        }
    }

    /* Creates and updates the positions and closes those that no longer appear. */
    private async Task<bool> UpdatePositionsAsync(long walletId, string chain, IReadOnlyList<StakeAccountInfo> open, Dictionary<string, long> seenInTransactions, long epoch, CancellationToken cancellationToken)
    {
        // Keyed by address so both loops below update the same entity, including ones added during
        // this call.
        var existing = await _db.StakePositions.Where(position => position.Chain == chain && position.WalletId == walletId).ToDictionaryAsync(position => position.Address, cancellationToken);
        var changed = false;
        var now = DateTime.UtcNow;
        foreach (var account in open)
        {
            if (!existing.TryGetValue(account.Address, out var position))
            {
                position = new StakePosition { WalletId = walletId, Chain = chain, Address = account.Address, DiscoveredAt = now };
                _db.StakePositions.Add(position);
                existing[account.Address] = position;
                changed = true;
            }
            // A reported validator replaces the stored one; a missing one keeps it.
            position.Validator = account.Validator ?? position.Validator;
            // FirstEpoch only moves earlier; Min treats null as absent.
            position.FirstEpoch = Min(position.FirstEpoch, account.ActivationEpoch);

            /* It opened again (it was withdrawn and re-staked): there are new rewards to read from now. */
            position.ClosedAt = null;
            position.ClosedEpoch = null;
        }

        /* An account from a transaction that is no longer open is added as closed in the current epoch. */
        foreach (var (address, slot) in seenInTransactions)
        {
            // An account that is also open was already added by the first loop, so it is not
            // created as closed here.
            if (!existing.TryGetValue(address, out var position))
            {
                position = new StakePosition { WalletId = walletId, Chain = chain, Address = address, DiscoveredAt = now, ClosedAt = now, ClosedEpoch = epoch };
                _db.StakePositions.Add(position);
                existing[address] = position;
                changed = true;
            }
            // For a first sighting at slot 1,000,000, FirstEpoch becomes at most 2.
            position.FirstEpoch = Min(position.FirstEpoch, slot / SlotsPerEpoch);
        }
        // Ordinal comparison, so addresses match exactly and case-sensitively.
        var openAddresses = open.Select(account => account.Address).ToHashSet(StringComparer.Ordinal);
        // Positions already closed keep their original ClosedAt and ClosedEpoch.
        foreach (var position in existing.Values.Where(position => position.ClosedAt == null && !openAddresses.Contains(position.Address)))
        {
            position.ClosedAt = now;
            position.ClosedEpoch = epoch;
        }
        await _db.SaveChangesAsync(cancellationToken);
        return changed;
    }

    /// <summary>
    /// Through maps a position id to the last epoch whose rewards were fully read for it.
    /// </summary>
    private sealed record RewardFetch(List<ChainRecord> Records, Dictionary<long, long> Through);

    private async Task<RewardFetch> FetchRewardsAsync(SolanaRpcClient client, long walletId, string chain, long currentEpoch, CancellationToken cancellationToken)
    {
        // Reads the positions just saved by UpdatePositionsAsync without tracking;
        // MarkRewardsAsync loads them again to update them.
        var positions = await _db.StakePositions.AsNoTracking().Where(position => position.Chain == chain && position.WalletId == walletId).ToListAsync(cancellationToken);
        var records = new List<ChainRecord>();
        var through = new Dictionary<long, long>();

        /* The rewards granted in an epoch are read at the end of it. */
        var lastEpoch = currentEpoch - 1;
        // From follows RewardsThroughEpoch, else FirstEpoch, else lastEpoch; To is lastEpoch or an
        // earlier ClosedEpoch. With current epoch 600, read through 595 and closed at 598, the
        // range is 596 to 598. One read through 599 gets From 600 and is dropped.
        var pending = positions
            .Select(position => (Position: position, From: position.RewardsThroughEpoch is { } read ? read + 1 : position.FirstEpoch ?? lastEpoch, To: Math.Min(lastEpoch, position.ClosedEpoch ?? lastEpoch)))
            .Where(item => item.From <= item.To)
            .ToList();
        if (pending.Count == 0) return new RewardFetch(records, through);

        /* The epoch is asked of the accounts that still have to be read, not of all of them. */
        var times = new Dictionary<long, DateTime>();
        // Starts at the highest pending epoch and is lowered only when an epoch fails.
        var readThrough = pending.Max(item => item.To);
        // One request per epoch, holding just the accounts whose range covers it.
        for (var epoch = pending.Min(item => item.From); epoch <= pending.Max(item => item.To); epoch++)
        {
            var batch = pending.Where(item => item.From <= epoch && epoch <= item.To).Select(item => item.Position.Address).ToList();
            // Epochs in gaps between position ranges cost no request.
            if (batch.Count == 0) continue;
            var found = new List<ChainRecord>();
            try
            {
                foreach (var reward in await client.GetInflationRewardsAsync(batch, epoch, cancellationToken))
                {
                    // Block times are cached per effective slot; a slot with no block time is
                    // stamped with the current time.
                    if (!times.TryGetValue(reward.EffectiveSlot, out var time))
                    {
                        var timestamp = await client.GetBlockTimeAsync(reward.EffectiveSlot, cancellationToken);
                        time = times[reward.EffectiveSlot] = timestamp ?? DateTime.UtcNow;
                    }
                    found.Add(reward.ToRecord(time));
                }
            }
            catch (ChainProviderException ex)
            {
                /* A provider that cannot serve the epoch fails its whole response, and what was read of that epoch is discarded too: it and the later epochs stay pending. */
                _logger.LogWarning("On {Chain} the staking rewards of epoch {Epoch} could not be read, retrying at the next sync: {Error}", chain, epoch, ex.Message);
                // Later epochs are not tried, so no account gets marked past a failed epoch.
                readThrough = epoch - 1;
                break;
            }
            // Records join the result only after the whole epoch succeeded.
            records.AddRange(found);
        }

        foreach (var (position, from, to) in pending)
        {
            // If epoch 597 failed, readThrough is 596: a 596–598 position is marked through 596,
            // and a 597–598 one keeps its old value.
            var reached = Math.Min(to, readThrough);
            if (reached >= from) through[position.Id] = reached;
        }
        return new RewardFetch(records, through);
    }

    private async Task MarkRewardsAsync(Dictionary<long, long> through, CancellationToken cancellationToken)
    {
        // With nothing read there is no query or save.
        if (through.Count == 0) return;
        var ids = through.Keys.ToList();
        var positions = await _db.StakePositions.Where(position => ids.Contains(position.Id)).ToListAsync(cancellationToken);
        foreach (var position in positions) position.RewardsThroughEpoch = through[position.Id];
        await _db.SaveChangesAsync(cancellationToken);
        // Cleared so the entities updated here are no longer tracked.
        _db.ChangeTracker.Clear();
    }

    /* Native chain balance: wallet account plus staking accounts. Token balance: that of the tokens in movements. */
    private async Task ReadBalancesAsync(SolanaRpcClient client, long walletId, string address, ChainInfo chain, CancellationToken cancellationToken)
    {
        var native = (await _assets.ResolveAsync(chain.Key, [], cancellationToken))["native"];
        // Only open positions count toward the native balance.
        var stakes = await _db.StakePositions.Where(position => position.Chain == chain.Key && position.WalletId == walletId && position.ClosedAt == null).Select(position => position.Address).ToListAsync(cancellationToken);

        /* The tokens with movements in this wallet; one no longer held gets a zero balance. */
        var moved = await _db.OperationFlows.Where(flow => flow.WalletId == walletId && flow.Asset.Chain == chain.Key && !flow.Asset.IsSpam && flow.Asset.Contract != "native").Select(flow => flow.Asset).Distinct().ToDictionaryAsync(asset => asset.Contract, StringComparer.Ordinal, cancellationToken);
        var lamports = await client.GetBalanceAsync(address, cancellationToken);
        // The native balance is the wallet's lamports plus those of each open stake account.
        foreach (var stake in stakes) lamports += await client.GetBalanceAsync(stake, cancellationToken);
        var holdings = await client.GetTokenHoldingsAsync(address, cancellationToken);
        // Lamports are converted with the native decimals; a null conversion becomes 0.
        var balances = new List<(long AssetId, decimal Balance)> { (native.Id, lamports.ToString(CultureInfo.InvariantCulture).ToAmount(SolanaRecords.NativeDecimals).GetValueOrDefault()) };
        foreach (var asset in moved.Values)
        {
            // A moved token missing from the holdings gets 0, so a sold-out balance is
            // overwritten.
            var holding = holdings.FirstOrDefault(item => item.Mint == asset.Contract);
            balances.Add((asset.Id, holding is null ? 0m : holding.Raw.ToString(CultureInfo.InvariantCulture).ToAmount(holding.Decimals).GetValueOrDefault()));
        }
        await _store.SaveChainBalancesAsync(walletId, balances, cancellationToken);
    }

    private SolanaRpcClient CreateClient()
    {
        var apiKey = _settings.Get<string>(SettingKeys.AlchemyApiKey);
        // A missing key fails as a ChainProviderException, so SyncAsync records it as the sync
        // error.
        if (string.IsNullOrWhiteSpace(apiKey)) throw new ChainProviderException("No Alchemy API key: set chains.alchemy.apiKey.");
        var chain = ChainCatalog.Get(ChainCatalog.Solana);
        // The network placeholder is filled from the Solana catalog entry and the escaped key is
        // appended.
        var url = _settings.Get<string>(SettingKeys.AlchemyUrl).Replace("{network}", chain.AlchemyNetwork) + Uri.EscapeDataString(apiKey);
        // Minimum gap between requests, 100 ms unless configured.
        var interval = _configuration.GetValue("Chains:MinRequestInterval", TimeSpan.FromMilliseconds(100));
        // Uses the same named HttpClient as the EVM sync.
        return new SolanaRpcClient(_httpClientFactory.CreateClient(EvmSyncService.HttpClientName), new SolanaEndpoint(url), interval);
    }

    /// <summary>
    /// (null, 5) gives 5, (7, 5) gives 5, and (null, null) stays null.
    /// </summary>
    private static long? Min(long? current, long? candidate) => current is null ? candidate : candidate is null ? current : Math.Min(current.Value, candidate.Value);

    /// <summary>
    /// A 12-character mint ABCDEFGHIJKL becomes ABCD…IJKL; mints of 10 characters or fewer are kept
    /// whole.
    /// </summary>
    private static string Shorten(string mint) => mint.Length <= 10 ? mint : $"{mint[..4]}…{mint[^4..]}";
}
