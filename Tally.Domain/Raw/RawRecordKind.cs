namespace Tally.Domain.Raw;

/// <summary>
/// What a raw record represents within its transaction.
/// </summary>
public enum RawRecordKind
{
    /// <summary>
    /// Kinds describe a record's role inside its transaction, not its chain.
    /// </summary>
    Normal,
    Internal,
    Token,
    Receipt,
    Reward,
}
