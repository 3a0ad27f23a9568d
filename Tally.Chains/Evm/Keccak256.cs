using System.Numerics;
using System.Text;

namespace Tally.Chains.Evm;

/// <summary>
/// Keccak-256 (the pre-NIST variant Ethereum uses — same sponge as SHA-3, different padding byte).
/// Needed for contract function selectors. Implemented directly rather than pulling in a crypto
/// dependency.
/// </summary>
public static class Keccak256
{
    private const int Rate = 136; // bytes: (1600-512)/8 for a 256-bit digest

    /// <summary>Hashes <paramref name="data"/> and returns the 32-byte digest.</summary>
    public static byte[] Hash(ReadOnlySpan<byte> data)
    {
        var state = new ulong[25];
        // Pad: original Keccak appends 0x01 ... 0x80 (SHA-3 would use 0x06 ... 0x80).
        var padded = new byte[(data.Length / Rate + 1) * Rate];
        data.CopyTo(padded);
        // XOR rather than assignment so both marks land in the same byte as 0x81 when only one
        // padding byte fits.
        padded[data.Length] ^= 0x01;
        padded[padded.Length - 1] ^= 0x80;

        for (var offset = 0; offset < padded.Length; offset += Rate)
        {
            for (var i = 0; i < Rate / 8; i++)
                state[i] ^= BitConverter.ToUInt64(padded, offset + i * 8);
            Permute(state);
        }
        var output = new byte[32];
        // Four 64-bit lanes give the 32-byte digest; the rest of the state is never output.
        for (var i = 0; i < 4; i++)
            BitConverter.GetBytes(state[i]).CopyTo(output, i * 8);
        return output;
    }

    // Standard Keccak-f[1600] permutation, in the θ/ρ/π/χ/ι steps of each round.
    private static void Permute(ulong[] a)
    {
        Span<ulong> c = stackalloc ulong[5];
        Span<ulong> b = stackalloc ulong[25];
        // Twenty-four rounds, one per constant.
        foreach (var rc in _roundConstants)
        {
            // θ
            for (var x = 0; x < 5; x++)
                c[x] = a[x] ^ a[x + 5] ^ a[x + 10] ^ a[x + 15] ^ a[x + 20];
            for (var x = 0; x < 5; x++)
            {
                // Column parity of the left neighbour XOR the right neighbour rotated by one,
                // applied to all five rows of column x.
                var d = c[(x + 4) % 5] ^ BitOperations.RotateLeft(c[(x + 1) % 5], 1);
                for (var y = 0; y < 25; y += 5) a[x + y] ^= d;
            }
            // ρ and π
            for (var x = 0; x < 5; x++)
                for (var y = 0; y < 5; y++)
                    b[y + 5 * ((2 * x + 3 * y) % 5)] =
                        BitOperations.RotateLeft(a[x + 5 * y], _rotations[x + 5 * y]);
            // χ
            for (var x = 0; x < 5; x++)
                for (var y = 0; y < 5; y++)
                    a[x + 5 * y] = b[x + 5 * y] ^ (~b[(x + 1) % 5 + 5 * y] & b[(x + 2) % 5 + 5 * y]);
            // ι
            a[0] ^= rc;
        }
    }

    private static readonly ulong[] _roundConstants =
    [
        0x0000000000000001UL, 0x0000000000008082UL, 0x800000000000808AUL, 0x8000000080008000UL,
        0x000000000000808BUL, 0x0000000080000001UL, 0x8000000080008081UL, 0x8000000000008009UL,
        0x000000000000008AUL, 0x0000000000000088UL, 0x0000000080008009UL, 0x000000008000000AUL,
        0x000000008000808BUL, 0x800000000000008BUL, 0x8000000000008089UL, 0x8000000000008003UL,
        0x8000000000008002UL, 0x8000000000000080UL, 0x000000000000800AUL, 0x800000008000000AUL,
        0x8000000080008081UL, 0x8000000000008080UL, 0x0000000080000001UL, 0x8000000080008008UL
    ];

    private static readonly int[] _rotations =
    [
        0, 1, 62, 28, 27, 36, 44, 6, 55, 20, 3, 10, 43, 25, 39, 41, 45, 15, 21, 8, 18, 2, 61, 56, 14
    ];
}
