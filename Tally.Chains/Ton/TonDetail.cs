using System.Numerics;

namespace Tally.Chains.Ton;

// A position in a validators pool, in nanotons.
public sealed record PoolPosition(string Pool, BigInteger Amount, BigInteger PendingDeposit, BigInteger PendingWithdraw, BigInteger ReadyWithdraw)
{
    /// <summary>
    /// Counts pending and ready withdrawals as still held, e.g. 5 + 1 + 2 + 0 = 8 nanotons.
    /// </summary>
    public BigInteger Value => Amount + PendingDeposit + PendingWithdraw + ReadyWithdraw;
}

// A jetton holding, in raw minimal units. Prices are attached later.
public sealed record JettonHolding(string Master, BigInteger Raw, int Decimals, string Symbol, string Name);
