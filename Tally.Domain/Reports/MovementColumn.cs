namespace Tally.Domain.Reports;

/// <summary>
/// The movement columns of a report, with Fees as the last one.
/// </summary>
public enum MovementColumn
{
    Inflows,
    Outflows,
    Internal,
    Swaps,
    Bridges,
    Staking,
    Rewards,
    Other,
    /// <summary>
    /// Fees must stay the last member, since it is documented as the final column.
    /// </summary>
    Fees,
}
