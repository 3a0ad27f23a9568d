/*
 * Exception for chain provider failures, optionally wrapping the underlying inner exception.
 */
namespace Tally.Chains;

public class ChainProviderException : Exception
{
    public ChainProviderException(string message, Exception? inner = null) : base(message, inner) { }
}
