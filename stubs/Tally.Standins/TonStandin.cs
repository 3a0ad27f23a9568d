// Stand-in for tonapi.io's v2 API, answered from the "ton" section of the data file, keyed by raw
// account address: events (newest first, paged by logical time), pool positions, balances and jettons.
using System.Text.Json;

namespace Tally.Standins;

internal static class TonStandin
{
    public static void Map(WebApplication app, JsonElement data)
    {
        JsonElement Of(string section, string account) =>
            data.GetProperty("ton").GetProperty(section).TryGetProperty(account.ToLowerInvariant(), out var value) ? value : default;

        app.MapGet("/tonapi/v2/accounts/{account}/events", (string account, int limit, long? before_lt) =>
        {
            var events = Of("events", account);
            var page = (events.ValueKind == JsonValueKind.Array ? events.EnumerateArray() : default)
                .OrderByDescending(item => item.GetProperty("lt").GetInt64())
                .Where(item => before_lt is null || item.GetProperty("lt").GetInt64() < before_lt)
                .Take(limit).ToList();
            return Results.Json(new { events = page, next_from = page.Count > 0 ? page[^1].GetProperty("lt").GetInt64() : 0 });
        });
        app.MapGet("/tonapi/v2/staking/nominator/{account}/pools", (string account) =>
            Results.Json(new { pools = Of("pools", account) is { ValueKind: JsonValueKind.Array } pools ? pools : JsonDocument.Parse("[]").RootElement }));
        app.MapGet("/tonapi/v2/accounts/{account}/jettons", (string account) =>
            Results.Json(new { balances = Of("jettons", account) is { ValueKind: JsonValueKind.Array } jettons ? jettons : JsonDocument.Parse("[]").RootElement }));
        // Unknown accounts come back active with balance 0 here, whereas tonapi reports such an
        // account as nonexist.
        app.MapGet("/tonapi/v2/accounts/{account}", (string account) =>
            Results.Json(new { address = account, balance = Of("balances", account) is { ValueKind: JsonValueKind.Number } balance ? balance.GetInt64() : 0, status = "active" }));
    }
}
