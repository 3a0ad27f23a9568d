using Tally.Domain.Assets;
using Tally.Domain.Wallets;

namespace Tally.Domain.Balances;

/// <summary>A wallet's current balance of one asset.</summary>
public class ChainBalance : Entity
{
    /// <summary>
    /// Foreign key to the owning wallet, paired with the navigation below.
    /// </summary>
    public long WalletId { get; set; }
    public Wallet Wallet { get; set; } = null!;

    /// <summary>
    /// Foreign key to the asset held.
    /// </summary>
    public long AssetId { get; set; }
    public Asset Asset { get; set; } = null!;

    /// <summary>Whole units, held as an exact decimal.</summary>
    public decimal Quantity { get; set; }

    /// <summary>When the balance was read.</summary>
    public DateTime ReadAt { get; set; }
}
