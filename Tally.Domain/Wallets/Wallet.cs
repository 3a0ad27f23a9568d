using Tally.Domain.Chains;

namespace Tally.Domain.Wallets;

/// <summary>An address of the user's, tracked on one or more chains of its family.</summary>
public class Wallet : Entity
{
    public string Label { get; set; } = null!;
    public ChainFamily Family { get; set; }

    /// <summary>Stored in the form WalletAddresses.Normalize gives.</summary>
    public string Address { get; set; } = null!;
    public DateTime CreatedAt { get; set; }

    public List<WalletChain> Chains { get; set; } = new();
}

/// <summary>A wallet's sync state on one chain.</summary>
public class WalletChain : Entity
{
    public long WalletId { get; set; }
    public Wallet Wallet { get; set; } = null!;

    /// <summary>ChainInfo.Key.</summary>
    public string Chain { get; set; } = null!;
    public bool Enabled { get; set; } = true;

    /// <summary>The last block (slot, logical time) read; null before the first sync.</summary>
    public long? SyncedThroughBlock { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public DateTime? LastSyncAttemptAt { get; set; }
    public string? LastSyncError { get; set; }

    /// <summary>Where the next sync resumes, for providers that page by cursor.</summary>
    public string? SyncCursor { get; set; }
}
