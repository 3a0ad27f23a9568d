/*
 * Checks how ledger flows become yearly report rows. The tests cover which movement column each
 * flow lands in, how a year is cut at local midnight of the report zone, how external staking
 * separates principal from surplus, and how valuation dates follow that zone.
 */
using Tally.Domain.Operations;
using Tally.Domain.Reports;

namespace Tally.Tests;

public class ReportTests
{
    /// <summary>
    /// Rome is UTC+1 in winter and UTC+2 in summer, and the boundary checks below depend on that.
    /// </summary>
    private static readonly ReportCalendar Rome = new(TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"));

    /// <summary>
    /// Parses the time as UTC; amounts are signed, negative for money leaving.
    /// </summary>
    private static LedgerFlow Flow(string utc, decimal amount, OperationType type, long operation = 1, bool fee = false, bool staked = false) =>
        new(DateTime.Parse(utc, null, System.Globalization.DateTimeStyles.AdjustToUniversal), 1, 1, amount, fee, type, staked, operation);

    [Theory]
    [InlineData(OperationType.BridgeIn, false, MovementColumn.Bridges)]
    [InlineData(OperationType.Unstake, false, MovementColumn.Staking)]
    [InlineData(OperationType.StakingReward, false, MovementColumn.Rewards)]
    [InlineData(OperationType.Unknown, false, MovementColumn.Other)]
    public void Each_flow_lands_in_its_column(OperationType type, bool fee, MovementColumn column) =>
        Assert.Equal(column, YearReportBuilder.ColumnOf(Flow("2025-01-01T12:00:00Z", 1, type, fee: fee)));

    [Fact]
    public void Rows_split_the_year_at_local_midnight_and_count_days_held()
    {
        var rows = YearReportBuilder.Build(2025, [
            Flow("2024-06-01T00:00:00Z", 2, OperationType.Deposit),
            Flow("2024-12-31T23:30:00Z", 1, OperationType.Deposit),           // already 2025 in Rome
            Flow("2025-01-10T12:00:00Z", -3, OperationType.Withdrawal),
            Flow("2025-01-10T12:00:00Z", -0.5m, OperationType.Withdrawal, fee: true),
            Flow("2026-01-01T12:00:00Z", 5, OperationType.Deposit),
        ], Rome);
        var row = Assert.Single(rows);
        // 23:30 UTC on 31 December is 00:30 on 1 January in Rome, so that deposit is a 2025
        // inflow. The row opens at 2, adds 1, subtracts 3 and the 0.5 fee, and closes at -0.5; the
        // 2026 flow is left out.
        Assert.Equal((2m, 1m, -3m, -0.5m, -0.5m), (row.Opening, row.Movements[MovementColumn.Inflows], row.Movements[MovementColumn.Outflows], row.Movements[MovementColumn.Fees], row.Closing));
        // The balance is positive from 1 January until the withdrawal on 10 January, which counts
        // as 9 days.
        Assert.Equal(9, row.DaysHeld);
        Assert.Empty(YearReportBuilder.Build(2023, [Flow("2024-06-01T00:00:00Z", 2, OperationType.Deposit)], Rome));
    }

    [Fact]
    public void External_staking_keeps_the_principal_staked_and_moves_the_surplus_to_rewards()
    {
        var flows = YearReportBuilder.WithExternalStaking([
            Flow("2025-02-01T00:00:00Z", -10, OperationType.Stake, 1),
            Flow("2025-02-01T00:00:00Z", -0.1m, OperationType.Stake, 1, fee: true),
            Flow("2025-05-01T00:00:00Z", 12, OperationType.Withdraw, 2),
        ]);
        var row = Assert.Single(YearReportBuilder.Build(2025, flows, Rome));
        // The principal of 10 goes out and comes back, netting zero in Staking. The 2 above it
        // counts as a reward, and the row closes at -10 - 0.1 + 12 = 1.9.
        Assert.Equal((0m, 0m, 2m, 1.9m), (row.ClosingStaked, row.Movements[MovementColumn.Staking], row.Movements[MovementColumn.Rewards], row.Closing));
        Assert.Contains(flows, flow => flow is { IsStaked: true, Amount: 10 });
    }

    [Fact]
    public void Calendar_bounds_follow_the_zone_and_the_current_closing_holds_for_the_day()
    {
        Assert.Equal(new DateTime(2024, 12, 31, 23, 0, 0, DateTimeKind.Utc), Rome.YearStartUtc(2025));
        Assert.Equal(new DateTime(2025, 12, 31, 22, 59, 59, DateTimeKind.Utc), Rome.YearEndUtc(2025));
        Assert.Equal(Rome.YearEndUtc(2025), Rome.ClosingValuationUtc(2025, new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc)));
        var morning = Rome.ClosingValuationUtc(2026, new DateTime(2026, 6, 10, 5, 0, 0, DateTimeKind.Utc));
        // For a year not yet over, the valuation is the start of the current local day. 05:00 UTC
        // on 10 June is 07:00 in Rome, and that day's midnight is 22:00 UTC on 9 June.
        Assert.Equal(new DateTime(2026, 6, 9, 22, 0, 0, DateTimeKind.Utc), morning);
    }
}
