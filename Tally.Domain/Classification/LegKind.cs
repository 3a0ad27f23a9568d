namespace Tally.Domain.Classification;

/// <summary>
/// Whether a leg is principal movement or a transaction fee.
/// </summary>
public enum LegKind
{
    /// <summary>
    /// Every leg is exactly one of these; fees stay apart from principal.
    /// </summary>
    Transfer,
    Fee,
}
