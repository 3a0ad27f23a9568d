using System.Numerics;
using System.Text;

namespace Tally.Chains.Evm;

/// <summary>
/// Minimal ABI encoding for <c>eth_call</c>: a 4-byte selector followed by 32-byte words. Covers
/// address and unsigned integer words, plus decoding an unsigned integer return word.
/// </summary>
public static class Abi
{
    /// <summary>The 4-byte selector for a canonical signature, e.g. <c>balanceOf(address)</c>.</summary>
    public static string Selector(string signature)
    {
        var hash = Keccak256.Hash(Encoding.ASCII.GetBytes(signature));
        // The first 4 bytes give 8 hex digits; lowercase matches the words appended after it.
        return "0x" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    /// <summary>
    /// Encodes <c>selector(arg0, arg1, ...)</c> as hex. Arguments may be hex-encoded addresses
    /// (<c>string</c> — lowercased, <c>0x</c> prefix stripped) or unsigned integers
    /// (<see cref="BigInteger"/> or <c>int</c>).
    /// </summary>
    public static string Call(string signature, params object[] arguments)
    {
        var sb = new StringBuilder(Selector(signature));
        foreach (var argument in arguments)
        {
            string word = argument switch
            {
                string s => s.Substring(2).ToLowerInvariant().PadLeft(64, '0'),
                BigInteger n => n.ToString("x", System.Globalization.CultureInfo.InvariantCulture)
                    .TrimStart('0').PadLeft(64, '0'),
                int n => n.ToString("x", System.Globalization.CultureInfo.InvariantCulture)
                    .PadLeft(64, '0'),
                _ => throw new ArgumentException(
                    $"Unsupported ABI argument {argument?.GetType().Name}.")
            };
            sb.Append(word);
        }
        return sb.ToString();
    }

    /// <summary>Decodes the <paramref name="index"/>-th 32-byte word of an ABI-encoded return value as an unsigned integer.</summary>
    public static BigInteger DecodeUint(string hex, int index = 0)
    {
        var body = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex;
        var start = 64 * index;
        // Asking past the end yields zero rather than an error.
        if (body.Length <= start) return BigInteger.Zero;
        // A short final word is parsed as it stands, not padded on the right.
        var word = body.Substring(start, Math.Min(64, body.Length - start));
        // The leading "0" keeps HexNumber from reading a top digit of 8-f as a negative
        // two's-complement value.
        return BigInteger.Parse("0" + word,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture);
    }
}
