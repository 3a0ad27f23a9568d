namespace Tally.Chains.Evm;

/// <summary>Token metadata, as the provider supplies it.</summary>
public sealed record TokenInfo(string Contract, string Symbol, string Name, int Decimals);
