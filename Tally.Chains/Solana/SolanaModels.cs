namespace Tally.Chains.Solana;

using System.Numerics;

/// <summary>Token holding.</summary>
public sealed record TokenHolding(string Mint, BigInteger Raw, int Decimals);

/// <summary>SPL token metadata.</summary>
public sealed record TokenMetadata(string Mint, string? Symbol, string? Name, int? Decimals);

/// <summary>Stake account info.</summary>
public sealed record StakeAccountInfo(
    string Address,
    long Lamports,
    string? Validator,
    long? ActivationEpoch,
    long? DeactivationEpoch
);

/// <summary>Inflation reward info.</summary>
public sealed record InflationReward(
    string Address,
    long Epoch,
    long Lamports,
    long PostBalance,
    long EffectiveSlot,
    int? Commission
);
