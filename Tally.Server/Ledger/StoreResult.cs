/*
 * Holds one store pass's outcome: the ids passed on to classification, plus counts of new
 * transactions and new records.
 */
namespace Tally.Server.Ledger;

public sealed record StoreResult(List<long> Touched, int NewTransactions, int NewRecords);
