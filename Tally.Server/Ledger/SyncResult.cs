/*
 * Block range covered by one sync, with counts of new transactions and records.
 */
namespace Tally.Server.Ledger;

public sealed record SyncResult(long FromBlock, long ToBlock, int NewTransactions, int NewRecords);
