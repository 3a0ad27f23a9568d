using Tally.Domain.Operations;

namespace Tally.Domain.Classification;

/// <summary>A single token movement inside a transaction (native, ERC-20 or ERC-721/1155).</summary>
public sealed record Leg(
    string Asset,
    decimal Amount,
    string From,
    string To,
    LegKind Kind = LegKind.Transfer);

/// <summary>
/// Chain-agnostic description of one transaction, independent of how it was fetched. An adapter
/// (e.g. EVM) converts its raw provider data into this shape, then the classifier works off it.
/// </summary>
public sealed record TransactionFacts(
    string Chain,
    string Hash,
    DateTime Time,
    string Sender,
    string? To,
    string? Method,
    bool Failed,
    IReadOnlyList<Leg> Legs,
    string? ProviderProtocol = null,
    OperationType? ForcedType = null);
