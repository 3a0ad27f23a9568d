namespace Tally.Domain.Operations;

/// <summary>One side of a bridge operation cut for matching; the app layer projects operations towards it so the domain stays independent of the graph.</summary>
public sealed record BridgeSide(long OperationId, string Chain, DateTime Time, string CanonicalAsset, decimal Amount);

public sealed record BridgeMatch(long OutOperationId, long InOperationId, decimal Confidence);

/// <summary>
/// Links bridge halves. Matching is by canonical asset, never by raw
/// symbol, since one token reaches different chains under several spellings.
///
/// Outbound sides are taken in time order. Each one picks, among the inbound
/// sides not yet claimed, those on another chain with the same canonical
/// asset, arriving no earlier than it and within the window, and receiving
/// no more than was sent and no less than the tolerance allows. The
/// candidate with the highest confidence is claimed.
///
/// Confidence weighs two parts equally:
///
/// 1. Amount agreement, relative to the tolerance window rather than to the
///    fee: zero at the edge of the window and one where the amounts are
///    identical.
/// 2. Gap: one when both sides share an instant, zero at the end of the
///    time window.
/// </summary>
public static class BridgeMatcher
{
    /// <summary>
    /// Collapses every spelling of one token to a single canonical symbol:
    /// trimmed, upper-cased, with ₮ read as T and the peg suffixes .E, .B
    /// and .WH stripped. Returns null for a blank symbol.
    /// </summary>
    public static string? CanonicalSymbol(string? symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return null;

        // Trim and upper-case come first, so the suffix tests see ".e" and ".E" alike.
        var canonical = symbol.Trim().ToUpperInvariant().Replace("₮", "T");
        
        // Each suffix is tested once in this order, so only one of ".E", ".B" or ".WH" is removed
        // from a symbol ending in it. Example: "USDC.E" becomes "USDC".
        foreach (var suffix in new[] { ".E", ".B", ".WH" })
            if (canonical.EndsWith(suffix, StringComparison.Ordinal))
            {
                canonical = canonical[..^suffix.Length];
            }

        return canonical;
    }

    public static IReadOnlyList<BridgeMatch> Match(IEnumerable<BridgeSide> outs, IEnumerable<BridgeSide> ins, TimeSpan window, decimal tolerance)
    {
        // Copied so claimed inbound sides can be removed without touching the caller's sequence;
        // each inbound side is claimed at most once.
        var remaining = ins.ToList();
        var matches = new List<BridgeMatch>();

        // Earlier outbound sides choose first, so a later one may find its best candidate already
        // taken.
        foreach (var outSide in outs.OrderBy(o => o.Time))
        {
            // An inbound side must arrive on another chain, no earlier than the outbound and
            // within the window, with an amount between sent times (1 - tolerance) and sent.
            var best = remaining.Where(inSide => inSide.Chain != outSide.Chain
                    && inSide.CanonicalAsset == outSide.CanonicalAsset
                    && inSide.Time >= outSide.Time
                    && inSide.Time - outSide.Time <= window
                    && inSide.Amount <= outSide.Amount
                    && inSide.Amount >= outSide.Amount * (1 - tolerance))
            .Select(inSide => (Side: inSide, Confidence: Confidence(outSide, inSide, window, tolerance))).OrderByDescending(candidate => candidate.Confidence).FirstOrDefault();

            // FirstOrDefault on a value tuple yields a default with a null side when no candidate
            // fits, so that outbound stays unmatched.
            if (best.Side is not null)
            {
                matches.Add(new BridgeMatch(outSide.OperationId, best.Side.OperationId, best.Confidence));
                // Removed so no later outbound can claim the same inbound side.
                remaining.Remove(best.Side);
            }
        }

        return matches;
    }

    static decimal Confidence(BridgeSide outSide, BridgeSide inSide, TimeSpan window, decimal tolerance)
    {
        // With a zero tolerance or a zero amount every candidate has identical
        // amounts and the division is undefined; identical amounts agree fully.
        var amount = tolerance == 0 || outSide.Amount == 0 ? 1m : 1 - (outSide.Amount - inSide.Amount) / (outSide.Amount * tolerance);
        // A zero or negative window scores the gap as fully in agreement instead of dividing by
        // zero.
        var gap = window <= TimeSpan.Zero ? 1m : 1 - (decimal)((inSide.Time - outSide.Time) / window);
        // Equal weights, clamped to 0..1 and rounded to three places. Example: amount 0.5 and gap
        // 0.8 give 0.65.
        return decimal.Round(Math.Clamp((0.5m * amount) + (0.5m * gap), 0, 1), 3);
    }
}
