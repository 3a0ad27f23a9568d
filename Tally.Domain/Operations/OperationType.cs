namespace Tally.Domain.Operations;

public enum OperationType
{
    Deposit,
    Withdrawal,
    InternalTransfer,
    Swap,
    BridgeOut,
    BridgeIn,
    Stake,
    Unstake,
    /// <summary>
    /// Withdraw is a separate member from Withdrawal, so the two are not interchangeable.
    /// </summary>
    Withdraw,
    StakingReward,
    ContractCall,
    Spam,
    Unknown,
    /// <summary>
    /// A type a provider forces on a transaction it could not read; hidden like a failed call.
    /// </summary>
    Error,
}
