namespace Tally.Domain.Labels;

/// <summary>
/// Known contract, keyed by <c>(Chain, Address)</c> following the same
/// natural key shape as Asset, with the protocol it belongs to, its kind and
/// where the label came from.
/// </summary>
public class ContractLabel : Entity
{
    public const int AddressMaxLength = 100;
    public const int ProtocolMaxLength = 100;

    /// <summary>Chain name as stored on wallets and raw transactions.</summary>
    public string Chain { get; set; } = null!;
    /// <summary>
    /// Address compared as stored; nothing here normalizes its case.
    /// </summary>
    public string Address { get; set; } = null!;
    public string? Protocol { get; set; }
    public ContractKind Kind { get; set; }
    /// <summary>
    /// Where the label came from.
    /// </summary>
    public LabelSource Source { get; set; }
}
