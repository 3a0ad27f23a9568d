using Microsoft.EntityFrameworkCore;
using Tally.Data;
using Tally.Domain.Reports;
using Tally.Server.Settings;

namespace Tally.Server.Ledger;

/// <summary>
/// Read-side queries for reports, with the reporting calendar in the configured time zone.
/// </summary>
public class LedgerQueries(TallyDbContext _db, ISettings _settings) {
    public ReportCalendar Calendar() => new(TimeZoneInfo.FindSystemTimeZoneById(
        _settings.Get<string>(SettingKeys.ReportTimeZone)));

    /// <summary>
    /// Every movement already recorded before an instant, which opens a period's lots
    /// even though it falls in no period itself. Spam-flagged movements stay in: a
    /// holding acquired before the collection was flagged is still held.
    /// </summary>
    public async Task<List<LedgerFlow>> FlowsBeforeAsync(DateTime beforeUtc, long? walletId = null,
        CancellationToken cancellationToken = default) {
        IQueryable<Domain.Operations.OperationFlow> flows = _db.OperationFlows
            .Where(flow => flow.Operation.Time < beforeUtc);
        // A null wallet means all wallets.
        if (walletId is not null) {
            flows = flows.Where(flow => flow.WalletId == walletId);
        }
        return await flows
            .Select(flow => new LedgerFlow(flow.Operation.Time, flow.WalletId, flow.AssetId,
                flow.Amount, flow.IsFee, flow.Operation.Type, flow.IsStaked, flow.OperationId))
            .ToListAsync(cancellationToken);
    }
}
