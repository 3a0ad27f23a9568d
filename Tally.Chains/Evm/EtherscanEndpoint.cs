/*
 * Holds an Etherscan-style API base URL, chain id and key.
 */
namespace Tally.Chains.Evm;

public sealed record EtherscanEndpoint(string BaseUrl, long ChainId, string ApiKey);
