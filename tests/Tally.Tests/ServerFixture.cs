using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Tally.Standins;

namespace Tally.Tests;

/// <summary>
/// One running server for the whole suite, on a temporary data folder, signed in through the
/// sign-in stand-in, its providers answered by the provider stand-in and its sample data: the
/// four sample wallets are added and synced, as a user would, before any test runs.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string Main = "0x1111111111111111111111111111111111111111";
    public const string Sonic = "0x2222222222222222222222222222222222222222";
    public const string Sol = "7xKXtg2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU";
    public const string Ton = "0:1f2e3d4c5b6a79880f1e2d3c4b5a69788796a5b4c3d2e1f00112233445566778";

    private WebApplication _standins = null!;
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Admin { get; private set; } = null!;
    public string StandinUrl { get; private set; } = null!;
    public string DataPath { get; } = Directory.CreateTempSubdirectory("tally-tests").FullName;

    public async Task InitializeAsync()
    {
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            StandinUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        }
        _standins = StandinServer.Create(["--urls", StandinUrl.TrimEnd('/'), "--Logging:LogLevel:Default", "Warning"]);
        await _standins.StartAsync();

        var environment = new Dictionary<string, string>
        {
            ["AppDataPath"] = DataPath,
            ["Authentication__Oidc__Authority"] = StandinUrl,
            ["Chains__MinRequestInterval"] = "00:00:00",
            ["Defaults__chains.alchemy.url"] = StandinUrl + "alchemy/{network}/",
            ["Defaults__chains.etherscan.url"] = StandinUrl + "etherscan/v2/api",
            ["Defaults__chains.ton.apiUrl"] = StandinUrl + "tonapi",
            ["Defaults__bridges.lifiUrl"] = StandinUrl + "lifi",
            ["Defaults__prices.defillama.url"] = StandinUrl + "defillama",
            ["Defaults__prices.fx.url"] = StandinUrl + "frankfurter",
        };
        foreach (var (key, value) in environment) Environment.SetEnvironmentVariable(key, value);

        Factory = new WebApplicationFactory<Program>();
        Admin = await ClientAsync("admin", true);
        (await Admin.PutAsJsonAsync("api/settings", new Dictionary<string, string>
        {
            ["chains.alchemy.apiKey"] = "test", ["chains.etherscan.apiKey"] = "test", ["chains.tonapi.apiKey"] = "test",
        })).EnsureSuccessStatusCode();
        foreach (var wallet in new object[]
                 {
                     new { label = "Main", family = "evm", address = Main, chains = new[] { "bsc", "polygon" } },
                     new { label = "Sonic", family = "evm", address = Sonic.ToUpperInvariant().Replace("0X", "0x"), chains = new[] { "sonic" } },
                     new { label = "Sol", family = "solana", address = Sol },
                     new { label = "Ton", family = "ton", address = Ton },
                 })
            (await Admin.PostAsJsonAsync("api/wallets", wallet)).EnsureSuccessStatusCode();

        // The syncs, links and price backfill run as background jobs; wait until they are done.
        await WaitAsync(async () => await JobsDoneAsync()
            && (await Admin.GetFromJsonAsync<JsonElement>("api/wallets")).EnumerateArray().SelectMany(item => item.GetProperty("chains").EnumerateArray())
                .All(chain => chain.GetProperty("lastSyncedAt").ValueKind != JsonValueKind.Null));
    }

    /// <summary>A client signed in as <paramref name="subject"/>, with or without the administrator role.</summary>
    public async Task<HttpClient> ClientAsync(string subject, bool administrator)
    {
        using var issuer = new HttpClient();
        var token = await issuer.PostAsync($"{StandinUrl}oauth/token?sub={subject}&admin={administrator}", null);
        var body = await token.Content.ReadFromJsonAsync<JsonElement>();
        var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("access_token").GetString());
        return client;
    }

    /// <summary>Polls until the condition holds, for work the server does in the background.</summary>
    public static async Task WaitAsync(Func<Task<bool>> condition, int seconds = 90)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(250))
            if (await condition()) return;
        throw new TimeoutException("The server did not get there in time.");
    }

    /// <summary>Waits for the background jobs that a request queued to have run.</summary>
    public async Task IdleAsync()
    {
        await Task.Delay(1000);
        await WaitAsync(JobsDoneAsync);
    }

    /// <summary>True when no background job is queued or running.</summary>
    private async Task<bool> JobsDoneAsync()
    {
        var overview = await Admin.GetFromJsonAsync<JsonElement>("api/background-jobs");
        return overview.GetProperty("enqueued").GetInt64() == 0 && overview.GetProperty("processing").GetInt64() == 0;
    }

    /// <summary>The operations of 2025 and 2026, hidden ones included.</summary>
    public async Task<List<JsonElement>> OperationsAsync(string query = "") =>
        (await Admin.GetFromJsonAsync<JsonElement>($"api/operations?from=2025-01-01&to=2026-12-31&includeHidden=true{query}"))
            .EnumerateArray().ToList();

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await _standins.DisposeAsync();
    }
}

[CollectionDefinition(Name)]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
    public const string Name = "server";
}
