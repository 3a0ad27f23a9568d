namespace Tally.Domain.Chains;

/// <summary>
/// How a chain's raw data is fetched and parsed.
/// </summary>
public enum ChainFamily
{
    /// <summary>
    /// The family decides fetching and parsing, so a new member needs both paths handled.
    /// </summary>
    Evm,
    Solana,
    Ton,
}
