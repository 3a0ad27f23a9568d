namespace Tally.Chains.Evm;

/// <summary>The three Etherscan account lists a scan reads.</summary>
public enum EtherscanList
{
    Normal,
    Internal,
    Token,
}
