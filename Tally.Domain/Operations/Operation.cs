using Tally.Domain.Raw;
using Tally.Domain.Wallets;

namespace Tally.Domain.Operations;

/// <summary>
/// A human-meaningful event the platform can title and categorize. An
/// Operation carries one or more flows and is keyed for operator edits by
/// (<see cref="Chain"/>, <see cref="Hash"/>), the same values its parent
/// <see cref="RawTransaction"/> has as natural key. One raw transaction
/// may produce more than one operation.
/// </summary>
public class Operation : Entity
{
    public const int ProtocolMaxLength = 100;
    public const int MethodMaxLength = 200;

    /// <summary>
    /// Many operations may point at one raw transaction.
    /// </summary>
    public long RawTransactionId { get; set; }
    public RawTransaction RawTransaction { get; set; } = null!;

    public string Chain { get; set; } = null!;
    public string Hash { get; set; } = null!;
    /// <summary>
    /// The time the year reports sort and split on.
    /// </summary>
    public DateTime Time { get; set; }

    /// <summary>What the operation is now, after any operator override.</summary>
    public OperationType Type { get; set; }

    /// <summary>The type detected at import, before any operator override; kept so the override can be lifted later.</summary>
    public OperationType DetectedType { get; set; }

    /// <summary>Operator's choice to hide the operation from the reports.</summary>
    public bool Hidden { get; set; }

    /// <summary>True when the operation did not land, whether the node refused it outright or it reverted after execution.</summary>
    public bool Failed { get; set; }

    /// <summary>The dApp, venue, or bridge the operation was recognized as belonging to, if any.</summary>
    public string? Protocol { get; set; }

    /// <summary>The name or signature of the function or event the operation called, if known.</summary>
    public string? Method { get; set; }

    public string? Note { get; set; }
    /// <summary>
    /// Set apart from Type, so an override whose type equals the detected one is still marked.
    /// </summary>
    public bool IsOverridden { get; set; }

    public List<OperationFlow> Flows { get; set; } = new();
}

/// <summary>
/// One movement inside an <see cref="Operation"/>, with the asset already
/// resolved.
/// </summary>
public class OperationFlow : Entity
{
    public long OperationId { get; set; }
    public Operation Operation { get; set; } = null!;

    public long WalletId { get; set; }
    public Wallet Wallet { get; set; } = null!;

    public long AssetId { get; set; }
    public Assets.Asset Asset { get; set; } = null!;

    /// <summary>
    /// Signed: inflows are positive and outflows negative, which is how the year reports sum them.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>Gas write-off, preserved as a side so reports can keep it a tax net cost.</summary>
    public bool IsFee { get; set; }

    /// <summary>Locked in a staking position rather than free.</summary>
    public bool IsStaked { get; set; }
}

/// <summary>
/// Operator edit of one raw transaction, keyed on the same natural key the
/// raw tables use. <see cref="Note"/> documents why the edit was made;
/// <see cref="UpdatedAt"/> is when it was last saved.
/// </summary>
public class OperationOverride : Entity
{
    public const int NoteMaxLength = 1000;

    public string Chain { get; set; } = null!;
    public string Hash { get; set; } = null!;
    /// <summary>
    /// Null means this override leaves the type alone.
    /// </summary>
    public OperationType? Type { get; set; }
    /// <summary>
    /// Null means this override leaves the hidden flag alone.
    /// </summary>
    public bool? Hidden { get; set; }
    public string? Note { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Link between the outbound and inbound operations of one bridge transfer,
/// with how it was established, its status and its confidence.
/// </summary>
public class OperationLink : Entity
{
    public long OutOperationId { get; set; }
    public Operation OutOperation { get; set; } = null!;

    public long InOperationId { get; set; }
    public Operation InOperation { get; set; } = null!;

    /// <summary>
    /// How the link was established.
    /// </summary>
    public LinkMethod Method { get; set; }
    public LinkStatus Status { get; set; }
    /// <summary>
    /// The score the matcher produced, from 0 to 1.
    /// </summary>
    public decimal Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
}
