/*
 * Produces two outputs: a yearly holdings report and a reconciliation of stored chain balances.
 * Both start from ledger flows with external staking added through YearReportBuilder. BuildAsync
 * builds per-wallet, per-asset rows for the year, then attaches wallet and asset details from the
 * database and EUR prices at the opening and closing valuation instants. ReconcileAsync compares
 * each stored chain balance with the balance computed from all flows. Both sort their lines by
 * wallet label, then chain, then symbol.
 */
using Microsoft.EntityFrameworkCore;
using Tally.Data;
using Tally.Domain.Balances;
using Tally.Domain.Reports;

namespace Tally.Server.Ledger;

public class ReportService
{
    private TallyDbContext _db;
    private LedgerQueries _ledger;

    public ReportService(TallyDbContext db, LedgerQueries ledger)
    {
        _db = db;
        _ledger = ledger;
    }

    public async Task<YearReport> BuildAsync(int year, DateTime nowUtc, CancellationToken cancellationToken)
    {
        var cal = _ledger.Calendar();
        // The opening valuation instant is the end of the previous year in the ledger's calendar.
        var opening = cal.YearEndUtc(year - 1);
        var closing = cal.ClosingValuationUtc(year, nowUtc);

        // Flows are cut off at the start of the next year, so every flow up to the end of the
        // requested year is passed, earlier years included.
        var flows = await _ledger.FlowsBeforeAsync(cal.YearStartUtc(year + 1), cancellationToken: cancellationToken);
        var taxable = YearReportBuilder.WithExternalStaking(flows);
        var rows = YearReportBuilder.Build(year, taxable, cal);

        var walletIds = rows.Select(row => row.WalletId).Distinct().ToList();
        var assetIds = rows.Select(row => row.AssetId).Distinct().ToList();
        var wallets = await _db.Wallets.Where(wallet => walletIds.Contains(wallet.Id))
            .ToDictionaryAsync(wallet => wallet.Id, cancellationToken);
        var assets = await _db.Assets.Where(asset => assetIds.Contains(asset.Id))
            .ToDictionaryAsync(asset => asset.Id, cancellationToken);

        // Unresolved prices surface as nulls on the report, not zero gains.
        var prices = await _db.Prices
            .Where(price => assetIds.Contains(price.AssetId)
                            && (price.Timestamp == opening || price.Timestamp == closing)
                            && price.Eur != null)
            .Select(price => new { price.AssetId, price.Timestamp, price.Eur })
            .ToListAsync(cancellationToken);

        // Matches on exact timestamp equality and scans the list on each call; it returns null
        // when no non-null EUR price exists at that instant.
        decimal? EurAt(long assetId, DateTime at) => prices.FirstOrDefault(price => price.AssetId == assetId && price.Timestamp == at)?.Eur;

        var lines = rows.Select(row => new ReportLine(
            wallets[row.WalletId].PublicId, wallets[row.WalletId].Label,
            assets[row.AssetId].Chain, assets[row.AssetId].PublicId, assets[row.AssetId].Symbol,
            row, EurAt(row.AssetId, opening), EurAt(row.AssetId, closing))).ToList();

        // The flag is true only when the closing instant equals the calendar year end; it is false
        // for any other instant returned by ClosingValuationUtc.
        return new YearReport(year, cal.Zone.Id, opening, closing, closing == cal.YearEndUtc(year),
            lines.OrderBy(line => line.WalletLabel).ThenBy(line => line.Chain).ThenBy(line => line.Symbol).ToList());
    }

    /// <summary>
    /// Per-asset, per-wallet reconciliation between the stored chain balances and the balances
    /// derived from flows.
    /// </summary>
    public async Task<List<ReconciliationLine>> ReconcileAsync(CancellationToken cancellationToken)
    {
        var balances = await _db.ChainBalances.Include(balance => balance.Wallet).Include(balance => balance.Asset)
            .AsNoTracking().ToListAsync(cancellationToken);
        var flows = await _ledger.FlowsBeforeAsync(DateTime.MaxValue, cancellationToken: cancellationToken);
        // DateTime.MaxValue as the cutoff includes every flow, so computed balances cover all
        // history.
        var computed = YearReportBuilder.BalancesBefore(YearReportBuilder.WithExternalStaking(flows), DateTime.MaxValue);

        // Spam assets are skipped. A wallet and asset pair with no computed balance gets the
        // default value. Computed balances without a stored chain balance produce no line.
        return balances.Where(balance => !balance.Asset.IsSpam)
            .Select(balance => new ReconciliationLine(balance.Wallet.PublicId, balance.Wallet.Label,
                balance.Asset.Chain, balance.Asset.PublicId, balance.Asset.Symbol,
                computed.GetValueOrDefault((balance.WalletId, balance.AssetId)), balance.Quantity, balance.ReadAt))
            .OrderBy(line => line.WalletLabel).ThenBy(line => line.Chain).ThenBy(line => line.Symbol).ToList();
    }
}
