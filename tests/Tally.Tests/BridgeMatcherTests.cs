/*
 * Tests how bridge transfers are paired. Token symbol spellings must fold to one canonical form.
 * An outbound side must match only the inbound side that passes the chain, timing, window and
 * amount-tolerance checks, and the match carries a confidence score.
 */
using Tally.Domain.Operations;

namespace Tally.Tests;

public class BridgeMatcherTests
{
    private static readonly DateTime At = new(2025, 7, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Symbols_fold_to_one_canonical_spelling()
    {
        Assert.Equal(["USDC", "USDT", null], new[] { " usdc.e ", "USD₮", "  " }.Select(BridgeMatcher.CanonicalSymbol).ToArray());
    }

    [Fact]
    public void Inbound_sides_are_matched_within_window_and_tolerance_best_first()
    {
        var outs = new[] { new BridgeSide(1, "bsc", At, "USDT", 100) };
        var ins = new[]
        {
            new BridgeSide(2, "bsc", At.AddMinutes(1), "USDT", 100),        // same chain
            new BridgeSide(3, "polygon", At.AddMinutes(-1), "USDT", 100),   // before it left
            new BridgeSide(4, "polygon", At.AddHours(3), "USDT", 100),      // past the window
            new BridgeSide(5, "polygon", At.AddMinutes(5), "USDT", 101),    // more than was sent
            new BridgeSide(6, "polygon", At.AddMinutes(5), "USDT", 94),     // beyond the tolerance
            new BridgeSide(7, "polygon", At.AddMinutes(30), "USDT", 99),
            new BridgeSide(8, "sonic", At.AddMinutes(6), "USDT", 99.5m),
        };
        // With a 0.05 tolerance, 94 is 6% short of 100 and is rejected, while 99 and 99.5 both
        // pass along with every other check. A single match is still expected, so the best
        // candidate must win and the others be dropped.
        var match = Assert.Single(BridgeMatcher.Match(outs, ins, TimeSpan.FromHours(2), 0.05m));
        Assert.Equal((1L, 8L, 0.925m), (match.OutOperationId, match.InOperationId, match.Confidence));
    }
}
