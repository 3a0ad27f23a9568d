namespace Tally.Server.Ledger;

/// <summary>
/// Result of cross-ledger linking operation, breaking down links by detection method.
/// </summary>
/// <param name="ByApi">Links created via API correlation (TxHash/ReceiptId)</param>
/// <param name="ByHeuristic">Links created via amount/time heuristic matching</param>
public sealed record LinkResult(int ByApi, int ByHeuristic);
