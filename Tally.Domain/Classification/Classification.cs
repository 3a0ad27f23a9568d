using Tally.Domain.Operations;

namespace Tally.Domain.Classification;

/// <summary>A user-visible asset change. Signed: positive = inflow, negative = outflow.</summary>
public sealed record Flow(
    string Address,
    string Asset,
    decimal Amount,
    bool IsFee);

/// <summary>The result of classifying one transaction: an operation type plus its flows.</summary>
public sealed record Classification(
    OperationType Type,
    bool Hidden,
    string? Protocol,
    IReadOnlyList<Flow> Flows);
