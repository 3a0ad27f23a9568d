// Stand-in for the outside servers Tally reaches: an OIDC issuer (Auth0 in production), the chain
// providers (Etherscan, Alchemy EVM and Solana JSON-RPC, tonapi.io), DefiLlama, Frankfurter, LI.FI
// status and the update manifest. Every answer is computed from a data file of chain history.
using System.Globalization;
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Tally.Standins;

public static class StandinServer
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// The stand-in app: <c>--data</c> names the data file (default sample-data.json beside the
    /// program), <c>--audience</c> the audience of the tokens it mints.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var app = builder.Build();
        var data = JsonDocument.Parse(File.ReadAllText(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json"))).RootElement;
        var audience = app.Configuration["audience"] ?? "https://tally/api";
        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };

        string Self(HttpRequest request) => $"{request.Scheme}://{request.Host}/";

        // Sign-in: discovery, signing keys and tokens.
        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Self(request),
            ["jwks_uri"] = Self(request) + ".well-known/jwks.json",
            ["authorization_endpoint"] = Self(request) + "authorize",
            ["token_endpoint"] = Self(request) + "oauth/token",
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
        }));
        app.MapGet("/.well-known/jwks.json", () =>
        {
            var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(key);
            return Results.Json(new { keys = new[] { new { kty = jwk.Kty, use = "sig", kid = jwk.Kid, alg = "RS256", n = jwk.N, e = jwk.E } } });
        });
        // POST /oauth/token?sub=alice&admin=true mints a bearer token for the subject.
        app.MapPost("/oauth/token", (HttpRequest request, string? sub, bool? admin) =>
        {
            var claims = new List<Claim> { new("sub", sub ?? "tester"), new("name", sub ?? "tester") };
            if (admin == true) claims.Add(new Claim("application/role", "administrator"));
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Self(request),
                Audience = audience,
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.UtcNow.AddHours(8),
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            });
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 8 * 3600 });
        });

        // DefiLlama: USD price of each coin at a time, the latest point of its series at or before it.
        app.MapGet("/defillama/prices/historical/{unix:long}/{coins}", (long unix, string coins) =>
        {
            var at = DateTime.UnixEpoch.AddSeconds(unix);
            var found = new Dictionary<string, object>();
            foreach (var coin in coins.Split(','))
            {
                if (!data.TryGetProperty("prices", out var prices) || !prices.TryGetProperty(coin, out var series)) continue;
                if (StepValue(series, at) is { } usd) found[coin] = new { price = usd, timestamp = unix, confidence = 0.99 };
            }
            return Results.Json(new { coins = found });
        });
        // Frankfurter: EUR per USD on or before a day.
        app.MapGet("/frankfurter/{date}", (string date) =>
        {
            var day = DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return StepValue(data.GetProperty("usdEur"), day) is { } rate
                ? Results.Json(new { amount = 1.0, @base = "USD", date, rates = new Dictionary<string, decimal> { ["EUR"] = rate } })
                : Results.NotFound(new { message = "not found" });
        });
        // LI.FI: a transfer's status by its sending transaction.
        app.MapGet("/lifi/status", (string txHash) =>
        {
            foreach (var transfer in data.GetProperty("lifi").EnumerateArray())
                if (string.Equals(transfer.GetProperty("sendingTxHash").GetString(), txHash, StringComparison.OrdinalIgnoreCase))
                    return Results.Json(new
                    {
                        status = transfer.GetProperty("status").GetString(),
                        sending = new { txHash },
                        receiving = new { chainId = transfer.GetProperty("receivingChainId").GetInt64(), txHash = transfer.GetProperty("receivingTxHash").GetString() },
                    });
            return Results.Json(new { code = 1011, message = "Not a valid txHash or transfer not found" }, statusCode: 404);
        });
        // Updates: the manifest names the version in the data file; the package holds a server folder.
        app.MapGet("/update/manifest.json", (HttpRequest request) =>
            Results.Json(new { version = data.GetProperty("update").GetProperty("version").GetDecimal(), url = Self(request) + "update/package.zip" }));
        app.MapGet("/update/package.zip", () =>
        {
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("server/VERSION").Open()))
                writer.Write(data.GetProperty("update").GetProperty("version").GetRawText());
            return Results.File(stream.ToArray(), "application/zip");
        });

        EvmStandin.Map(app, data);
        TonStandin.Map(app, data);
        return app;
    }

    /// <summary>The value of a series of [ISO time, value] points at an instant: the last point not after it.</summary>
    internal static decimal? StepValue(JsonElement series, DateTime at)
    {
        decimal? value = null;
        foreach (var point in series.EnumerateArray())
            if (point[0].GetDateTime().ToUniversalTime() <= at) value = point[1].GetDecimal();
        return value;
    }

    /// <summary>A JSON-RPC answer, or its error.</summary>
    internal static IResult Rpc(JsonElement request, object? result, string? error = null) =>
        Results.Json(error is null
            ? new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["result"] = JsonSerializer.SerializeToNode(result) }
            : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["error"] = new JsonObject { ["code"] = 3, ["message"] = error } });

    internal static string Hex(System.Numerics.BigInteger value) => "0x" + (value.IsZero ? "0" : value.ToString("x", CultureInfo.InvariantCulture).TrimStart('0'));

    internal static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
