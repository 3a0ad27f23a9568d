using Tally.Domain.Wallets;

namespace Tally.Domain.Staking;

/// <summary>A wallet's stake held by a contract, pool or stake account.</summary>
public class StakePosition : Entity
{
    public long WalletId { get; set; }
    public Wallet Wallet { get; set; } = null!;

    public string Chain { get; set; } = null!;

    /// <summary>The stake account, pool or staking contract.</summary>
    public string Address { get; set; } = null!;
    public string? Validator { get; set; }
    public DateTime DiscoveredAt { get; set; }

    public long? FirstEpoch { get; set; }
    public DateTime? ClosedAt { get; set; }
    public long? ClosedEpoch { get; set; }

    /// <summary>The last epoch whose rewards were read.</summary>
    public long? RewardsThroughEpoch { get; set; }
}
