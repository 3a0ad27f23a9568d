using System.Globalization;
using Tally.Domain.Chains;
using Tally.Domain.Operations;

namespace Tally.Server.Controllers;

/// <summary>How the API presents an operation; amounts are decimal strings.</summary>
public class OperationDto
{
    public Guid Id { get; set; }
    public string Chain { get; set; } = null!;
    public string Hash { get; set; } = null!;
    public DateTime Time { get; set; }
    public OperationType Type { get; set; }
    public OperationType DetectedType { get; set; }
    public bool Hidden { get; set; }
    public bool Failed { get; set; }
    public string? Protocol { get; set; }
    public string? Method { get; set; }
    public string? Note { get; set; }
    public bool IsOverridden { get; set; }

    /// <summary>The explorer page of the transaction; null on an unknown chain.</summary>
    public string? ExplorerUrl { get; set; }
    public List<OperationFlowDto> Flows { get; set; } = [];

    /// <summary>The bridge link the operation takes part in, if any.</summary>
    public OperationLinkDto? Link { get; set; }

    /// <summary>Needs the flows with their wallet and asset loaded.</summary>
    public static OperationDto From(Operation operation) => new()
    {
        Id = operation.PublicId,
        Chain = operation.Chain,
        Hash = operation.Hash,
        Time = operation.Time,
        Type = operation.Type,
        DetectedType = operation.DetectedType,
        Hidden = operation.Hidden,
        Failed = operation.Failed,
        Protocol = operation.Protocol,
        Method = operation.Method,
        Note = operation.Note,
        IsOverridden = operation.IsOverridden,
        ExplorerUrl = ChainCatalog.Find(operation.Chain)?.TxUrl(operation.Hash),
        Flows = operation.Flows.Select(flow => new OperationFlowDto
        {
            WalletId = flow.Wallet.PublicId,
            WalletLabel = flow.Wallet.Label,
            AssetId = flow.Asset.PublicId,
            Symbol = flow.Asset.Symbol,
            Amount = Amounts.Format(flow.Amount),
            IsFee = flow.IsFee,
            IsStaked = flow.IsStaked,
        }).ToList(),
    };
}

/// <summary>One movement of an operation: signed, positive in, negative out.</summary>
public class OperationFlowDto
{
    public Guid WalletId { get; set; }
    public string? WalletLabel { get; set; }
    public Guid AssetId { get; set; }
    public string? Symbol { get; set; }
    public string Amount { get; set; } = null!;
    public bool IsFee { get; set; }
    public bool IsStaked { get; set; }
}

/// <summary>An operation's side of a bridge link and the operation on the other side.</summary>
public class OperationLinkDto
{
    public Guid Id { get; set; }

    /// <summary><c>out</c> for the sending side, <c>in</c> for the receiving one.</summary>
    public string Role { get; set; } = null!;
    public LinkMethod Method { get; set; }
    public decimal Confidence { get; set; }
    public OperationDto Counterpart { get; set; } = null!;
}

/// <summary>The operator's correction of one operation; all null resets it.</summary>
public class OperationOverrideRequest
{
    public OperationType? Type { get; set; }
    public bool? Hidden { get; set; }
    public string? Note { get; set; }
}

/// <summary>The same correction for several operations, or their reset.</summary>
public class OperationBulkOverrideRequest
{
    public List<Guid>? Ids { get; set; }
    public OperationType? Type { get; set; }
    public bool? Hidden { get; set; }
    public bool Reset { get; set; }
}

public static class Amounts
{
    /// <summary>An exact amount in invariant digits, without trailing zeros or exponent.</summary>
    public static string Format(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);
}
