using Tally.Domain.Operations;

namespace Tally.Domain.Reports;

/// <summary>One signed movement of a wallet's asset, with the type of the operation it belongs to.</summary>
public sealed record LedgerFlow(
    DateTime Time,
    long WalletId,
    long AssetId,
    decimal Amount,
    bool IsFee,
    OperationType Type,
    bool IsStaked,
    long OperationId);

/// <summary>One wallet and asset over a report year: opening + movements = closing.</summary>
public sealed class YearReportRow
{
    public long WalletId { get; set; }
    public long AssetId { get; set; }
    public decimal Opening { get; set; }
    public decimal Closing { get; set; }
    public decimal OpeningStaked { get; set; }
    public decimal ClosingStaked { get; set; }
    public int DaysHeld { get; set; }

    /// <summary>Every column is present, starting at zero.</summary>
    public Dictionary<MovementColumn, decimal> Movements { get; } =
        Enum.GetValues<MovementColumn>().ToDictionary(column => column, _ => 0m);
}
