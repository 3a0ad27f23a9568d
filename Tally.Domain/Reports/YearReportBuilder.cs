using Tally.Domain.Operations;

namespace Tally.Domain.Reports;

/// <summary>
/// Pure arithmetic over ledger flows: one <see cref="YearReportRow"/> per wallet and
/// asset, each a fully signed six-component identity, plus the balance-at-instant query
/// the service uses to re-derive closing balances as they stand on a given day.
/// </summary>
public static class YearReportBuilder
{
    /// <summary>
    /// The column a flow lands in. Fees are their own column regardless of the
    /// operation's type, because a fee is always an outflow.
    /// </summary>
    public static MovementColumn ColumnOf(LedgerFlow flow) => flow.IsFee
        ? MovementColumn.Fees
        : flow.Type switch
        {
            OperationType.Deposit => MovementColumn.Inflows,
            OperationType.Withdrawal => MovementColumn.Outflows,
            OperationType.InternalTransfer => MovementColumn.Internal,
            OperationType.Swap => MovementColumn.Swaps,
            OperationType.BridgeOut or OperationType.BridgeIn => MovementColumn.Bridges,
            OperationType.Stake or OperationType.Unstake or OperationType.Withdraw => MovementColumn.Staking,
            OperationType.StakingReward => MovementColumn.Rewards,
            _ => MovementColumn.Other
        };

    /// <summary>
    /// One row per wallet-and-asset. Opening is everything strictly before the year's
    /// start, each flow falls in exactly one column, and closing is opening plus the
    /// movements, so the identity holds by construction — whatever the underlying
    /// classification, including for <c>Other</c>. Days held counts year days with a
    /// positive balance at the end of the local day, the opening balance counting for the
    /// first days. An asset with nothing before the year and nothing within it gets no row.
    /// </summary>
    public static IReadOnlyList<YearReportRow> Build(int year, IEnumerable<LedgerFlow> flows, ReportCalendar calendar)
    {
        // Year bounds come from the calendar, so a year starts at local midnight rather than UTC
        // midnight; flows in the last local hours of the previous UTC year still fall in this one.
        var start = calendar.YearStartUtc(year);
        var end = calendar.YearStartUtc(year + 1);
        var first = new DateOnly(year, 1, 1);
        // Days are counted on the calendar year, so a leap year gives 366 days to test for a
        // positive balance.
        var days = DateTime.IsLeapYear(year) ? 366 : 365;
        var rows = new List<YearReportRow>();

        // Flows at or after the next year's start are dropped before grouping, so a wallet-asset
        // pair seen only after the year gets no row.
        foreach (var group in flows.Where(flow => flow.Time < end)
                                   .GroupBy(flow => (flow.WalletId, flow.AssetId)))
        {
            var row = new YearReportRow { WalletId = group.Key.WalletId, AssetId = group.Key.AssetId };
            row.Opening = group.Where(flow => flow.Time < start).Sum(flow => flow.Amount);

            // Ordering by time does not change the column sums; it keeps the flows in time order
            // for the daily walk that follows.
            var within = group.Where(flow => flow.Time >= start).OrderBy(flow => flow.Time).ToList();
            foreach (var flow in within) row.Movements[ColumnOf(flow)] += flow.Amount;
            // Closing is opening plus every flow within the year, so opening plus the column
            // totals equals closing even when flows land in Other.
            row.Closing = row.Opening + within.Sum(flow => flow.Amount);

            // The staked balances keep the same half-open split as the free balance: strictly
            // before the start counts as opening.
            row.OpeningStaked = group.Where(flow => flow.IsStaked && flow.Time < start).Sum(flow => flow.Amount);
            row.ClosingStaked = row.OpeningStaked + within.Where(flow => flow.IsStaked).Sum(flow => flow.Amount);

            // A pair whose flows before the year net to zero and that has nothing within the year
            // is skipped; a year with movements keeps its row even when it nets to zero.
            if (row.Opening == 0 && row.Closing == 0 && within.Count == 0) continue;

            // Grouping by the day's key, not by n calls to FirstOrDefault — the same shape
            // the balances query already uses, for the same reason: a year has 365 days.
            var daily = within.GroupBy(flow => calendar.LocalDate(flow.Time))
                              .ToDictionary(day => day.Key, day => day.Sum(flow => flow.Amount));
            // The walk starts from the opening balance, so a wallet holding since before the year
            // counts from the first day. Example: opening 2, minus 2 on day 10 gives 9 days held.
            var balance = row.Opening;
            for (var i = 0; i < days; i++)
            {
                balance += daily.GetValueOrDefault(first.AddDays(i));
                // A zero or negative balance at the end of a day is not counted as held.
                if (balance > 0) row.DaysHeld++;
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Treats a staking contract as a custodian, like an exchange. Per wallet and asset,
    /// operations are walked in time order, skipping any that already carry staked flows.
    /// A stake with a net outflow adds a matching staked flow and raises the staked
    /// balance; an unstake or withdraw with a net inflow takes up to that balance back out
    /// of the staked position, and any surplus is reclassified as a staking reward. The
    /// added flows are appended after the original ones.
    /// </summary>
    public static List<LedgerFlow> WithExternalStaking(this IEnumerable<LedgerFlow> flows)
    {
        // Materialized once, so the caller's sequence is read only one time and the created flows
        // can be appended to the same list.
        var all = flows.ToList();
        var created = new List<LedgerFlow>();

        foreach (var holding in all.GroupBy(flow => (flow.WalletId, flow.AssetId)))
        {
            // Principal currently held by the contract; never taken below zero.
            var staked = 0m;

            // Grouping on time and operation id keeps each operation's flows together; ordering by
            // time lets an unstake draw only on stakes made before it.
            foreach (var operation in holding.GroupBy(flow => (flow.Time, flow.OperationId)).OrderBy(group => group.Key.Time).ThenBy(group => group.Key.OperationId))
            {
                if (operation.Any(flow => flow.IsStaked)) continue;          // staked at classification (stake accounts)
                var first = operation.First();                               // any row carries Time and Type
                // Fees are left out of the net, so gas paid on a stake does not enlarge the staked
                // principal.
                var net = operation.Where(flow => !flow.IsFee).Sum(flow => flow.Amount);

                if (first.Type == OperationType.Stake && net < 0)
                {
                    created.Add(first with { Amount = -net, IsFee = false, IsStaked = true });
                    // net is negative here, so subtracting it raises staked. Example: a stake of
                    // -10 adds a staked flow of +10 and staked becomes 10.
                    staked -= net;
                }
                else if (first.Type is OperationType.Unstake or OperationType.Withdraw
                    && net > 0)
                {
                    // Only principal still held can come back out. Example: staked 10, unstake
                    // nets +12, so 10 leaves the position and 2 is the surplus.
                    var toStake = Math.Min(net, staked);
                    if (toStake > 0) { created.Add(first with { Amount = -toStake, IsFee = false, IsStaked = true }); staked -= toStake; }
                    if (net > toStake)
                    {
                        // The surplus is moved out of the unstake's own column and back in as a
                        // reward, so the free balance is unchanged while the columns show it as a
                        // reward.
                        created.Add(first with { Amount = toStake - net, IsFee = false, IsStaked = false });
                        created.Add(first with { Amount = net - toStake, IsFee = false, IsStaked = false, Type = OperationType.StakingReward });
                    }
                }
            }
        }

        all.AddRange(created);
        return all;
    }

    /// <summary>
    /// Net balance per wallet and asset strictly before the instant, the same half-open
    /// convention the year rows use so the two stay one identity apart.
    /// </summary>
    public static Dictionary<(long WalletId, long AssetId), decimal> BalancesBefore(IEnumerable<LedgerFlow> flows, DateTime beforeUtc)
        => flows.Where(flow => flow.Time < beforeUtc)
                .GroupBy(flow => (flow.WalletId, flow.AssetId))
                .ToDictionary(group => group.Key, group => group.Sum(flow => flow.Amount));
}
