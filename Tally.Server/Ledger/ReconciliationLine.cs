namespace Tally.Server.Ledger;

using System;

/// <summary>
///   One wallet and asset, read two ways: what the server <b>computed</b>, and what the chain
///   <b>says</b> at the moment of asking. A difference between the two is the interesting case
///   and the reason this exists.
/// </summary>
/// <param name="WalletId">The wallet the comparison is about.</param>
/// <param name="WalletLabel">The name it goes by, kept with the row because a label can change and the row should not.</param>
/// <param name="Chain">The chain both figures are about.</param>
/// <param name="AssetId">The asset the comparison is about.</param>
/// <param name="Symbol">What the asset is called at the time of the comparison.</param>
/// <param name="Computed">The balance the server computed for that wallet.</param>
/// <param name="OnChain">What the chain reports of it now — a fresh read, not stored.</param>
/// <param name="ReadAt">When the chain was read, so an old row can be told from a new one.</param>
public sealed record ReconciliationLine(
    Guid WalletId,
    string WalletLabel,
    string Chain,
    Guid AssetId,
    string Symbol,
    decimal Computed,
    decimal OnChain,
    DateTime ReadAt)
{
    /// <summary>What the chain says minus what the tally says — positive when the tally has less than the wallet does.</summary>
    public decimal Difference => OnChain - Computed;
}
