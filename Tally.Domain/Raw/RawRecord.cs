namespace Tally.Domain.Raw;

/// <summary>
/// One side of a raw transaction, exactly what the chain provider returned.
/// The payload is provider specific JSON (an Alchemy transfers entry, a
/// Helius parsed transaction, a raw EVM transaction with traces) and stays
/// opaque until a classifier downstream knows how to read it; typing it
/// here would encode one provider's vocabulary into the domain.
/// </summary>
public class RawRecord : Entity
{
    /// <summary>
    /// Upper length of the fingerprint a provider may supply.
    /// </summary>
    public const int FingerprintMaxLength = 500;

    public long RawTransactionId { get; set; }
    public RawTransaction RawTransaction { get; set; } = null!;

    /// <summary>
    /// Which side of the transaction this record describes.
    /// </summary>
    public RawRecordKind Kind { get; set; }

    /// <summary>
    /// Provider supplied fingerprint of one logical record within its
    /// transaction, distinct from <see cref="Operations.Operation.Hash"/>.
    /// </summary>
    public string Fingerprint { get; set; } = null!;

    /// <summary>
    /// Kept as provider JSON text; this class never parses it.
    /// </summary>
    public string Payload { get; set; } = null!;
}
