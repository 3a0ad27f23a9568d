namespace Tally.Chains.Evm;

/// <summary>What one provider read produced: the foreign records, the token metadata needed to read balances, and the contracts recognized as staking share issues (empty for a transaction reader).</summary>
public sealed record EvmBatch(
    IReadOnlyList<ChainRecord> Records,
    IReadOnlyList<TokenInfo> Tokens,
    IReadOnlyList<string> StakingShareContracts);
