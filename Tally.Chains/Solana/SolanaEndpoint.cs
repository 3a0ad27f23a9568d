/*
 * Wraps a single endpoint URL string in an immutable record with value equality.
 */
namespace Tally.Chains.Solana;

public sealed record SolanaEndpoint(string Url);
