/*
 * Message-only subtype with no inner exception, so handlers catching ChainProviderException also
 * catch it.
 */
namespace Tally.Chains;

public class ContractCallRevertedException : ChainProviderException
{
    public ContractCallRevertedException(string message) : base(message) { }
}
