namespace Tally.Domain.Assets;

/// <summary>
/// Token metadata sold as marketing, not token: a symbol or name that advertises
/// a site or a giveaway marks the token as spam.
/// </summary>
public static class SpamHeuristic
{
    public static bool LooksLikeSpam(string symbol, string name)
    {
        // Joining symbol and name with a space lets markers match either field; "free " still
        // matches "free" ending the symbol before the name.
        var s = (symbol + " " + name).ToLowerInvariant();

        // Substring, not regex — the scam set is wide and needs no precision.
        return _markers.Any(s.Contains);
    }

    /// <summary>
    /// Markers are lower case because the input is lowered first; an uppercase marker here would
    /// never match.
    /// </summary>
    private static readonly string[] _markers =
    [
        "http", "www", ".com", ".io", ".org", ".net", ".xyz", ".app", ".site",
        ".finance", ".fi", "t.me", "claim", "visit", "airdrop", "reward",
        "voucher", "gift", "bonus", "free ",
    ];
}
