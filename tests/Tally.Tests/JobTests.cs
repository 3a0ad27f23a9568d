using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Tally.Server.Services;

namespace Tally.Tests;

/// <summary>One test a job of the server, through its HTTP surface as a user reaches it.</summary>
[Collection(ServerCollection.Name)]
public class JobTests(ServerFixture server)
{
    private static string Type(JsonElement operation) => operation.GetProperty("type").GetString()!;

    private static JsonElement Find(IEnumerable<JsonElement> operations, string chain, string date) =>
        operations.Single(operation => operation.GetProperty("chain").GetString() == chain
            && operation.GetProperty("time").GetString()!.StartsWith(date));

    private static string[] Flows(JsonElement operation) =>
        operation.GetProperty("flows").EnumerateArray()
            .Select(flow => $"{flow.GetProperty("symbol")} {flow.GetProperty("amount")}{(flow.GetProperty("isFee").GetBoolean() ? " fee" : "")}{(flow.GetProperty("isStaked").GetBoolean() ? " staked" : "")}")
            .ToArray();

    [Fact]
    public async Task Start_migrates_seeds_labels_and_registers_the_recurring_jobs()
    {
        var labels = await server.Admin.GetFromJsonAsync<JsonElement>("api/contract-labels");
        Assert.Contains(labels.EnumerateArray(), label => label.GetProperty("address").GetString() == "0x0000000000000000000000000000000000002002"
            && label.GetProperty("source").GetString() == "seed");
        var overview = await server.Admin.GetFromJsonAsync<JsonElement>("api/background-jobs");
        Assert.Equal(["backfill-prices", "link-bridges", "sync-wallets"],
            overview.GetProperty("recurring").EnumerateArray().Select(job => job.GetProperty("id").GetString()).ToArray());
        Assert.True(File.Exists(Path.Combine(server.DataPath, "tally.db")));
    }

    [Fact]
    public async Task Health_answers_anonymously_with_the_counters()
    {
        var health = await server.Factory.CreateClient().GetFromJsonAsync<JsonElement>("api/health");
        Assert.Equal("ok", health.GetProperty("database").GetString());
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal(4, health.GetProperty("wallets").GetInt32());
        Assert.True(health.GetProperty("operations").GetInt32() > 20);
    }

    [Fact]
    public async Task System_gives_version_heartbeat_and_client_configuration()
    {
        var anonymous = server.Factory.CreateClient();
        Assert.Equal("1.0", await anonymous.GetStringAsync("api/system/version"));
        Assert.Equal(HttpStatusCode.NoContent, (await anonymous.GetAsync("api/system/heartbeat")).StatusCode);
        var config = await anonymous.GetFromJsonAsync<JsonElement>("api/system/client-config");
        Assert.Equal(server.StandinUrl, config.GetProperty("authority").GetString());
    }

    [Fact]
    public async Task Settings_are_written_with_their_author_kept_secret_and_reset()
    {
        var written = await server.Admin.PutAsJsonAsync("api/settings", new Dictionary<string, object> { ["chains.evm.confirmations"] = 12, ["chains.tonapi.apiKey"] = "test" });
        var settings = (await written.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray().ToDictionary(item => item.GetProperty("key").GetString()!);
        Assert.Equal("admin", settings["chains.evm.confirmations"].GetProperty("updatedBy").GetString());
        Assert.Equal("override", settings["chains.evm.confirmations"].GetProperty("source").GetString());
        Assert.False(settings["chains.tonapi.apiKey"].TryGetProperty("value", out var secret) && secret.ValueKind != JsonValueKind.Null);

        var unknown = await server.Admin.PutAsJsonAsync("api/settings", new Dictionary<string, object> { ["nope"] = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("nope: unknown setting", await unknown.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync("api/settings/chains.evm.confirmations")).StatusCode);
        settings = (await server.Admin.GetFromJsonAsync<JsonElement>("api/settings")).EnumerateArray().ToDictionary(item => item.GetProperty("key").GetString()!);
        Assert.Equal("default", settings["chains.evm.confirmations"].GetProperty("source").GetString());
    }

    [Fact]
    public async Task Wallets_are_checked_listed_edited_and_kept_while_they_have_movements()
    {
        var wallets = (await server.Admin.GetFromJsonAsync<JsonElement>("api/wallets")).EnumerateArray().ToList();
        Assert.Contains(wallets, wallet => wallet.GetProperty("address").GetString() == ServerFixture.Sonic);
        var bad = await server.Admin.PostAsJsonAsync("api/wallets", new { label = "Bad", family = "evm", address = "0x12" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        var sol = wallets.Single(wallet => wallet.GetProperty("label").GetString() == "Sol").GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.Conflict, (await server.Admin.DeleteAsync($"api/wallets/{sol}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Admin.PutAsJsonAsync($"api/wallets/{Guid.NewGuid()}", new { label = "x" })).StatusCode);

        var created = await server.Admin.PostAsJsonAsync("api/wallets", new { label = "Spare", family = "evm", address = "0x3333333333333333333333333333333333333333", chains = new[] { "polygon" } });
        var spare = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        var renamed = await server.Admin.PutAsJsonAsync($"api/wallets/{spare}", new { label = "Spare 2", chains = new[] { new { chain = "polygon", enabled = false } } });
        Assert.False((await renamed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("chains")[0].GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/wallets/{spare}")).StatusCode);
    }

    [Fact]
    public async Task Evm_sync_derives_deposits_withdrawals_swaps_moves_staking_and_spam()
    {
        var operations = await server.OperationsAsync();
        Assert.Equal("deposit", Type(Find(operations, "bsc", "2025-01-10")));
        Assert.Equal(["BNB -0.00015 fee", "BNB -0.5", "USDT 300"], Flows(Find(operations, "bsc", "2025-02-01")).Order().ToArray());
        Assert.Equal("swap", Type(Find(operations, "bsc", "2025-02-01")));
        Assert.Equal("withdrawal", Type(Find(operations, "bsc", "2025-03-01")));
        Assert.Equal("internalTransfer", Type(Find(operations, "bsc", "2025-04-01")));
        var spam = Find(operations, "bsc", "2025-05-01");
        Assert.True(Type(spam) == "spam" && spam.GetProperty("hidden").GetBoolean());
        Assert.Equal("stake", Type(Find(operations, "bsc", "2025-06-01")));
        Assert.Equal("stake", Type(Find(operations, "sonic", "2025-09-01")));
        var rewards = operations.Where(operation => Type(operation) == "stakingReward" && operation.GetProperty("chain").GetString() is "bsc" or "sonic");
        Assert.Equal(["BNB 0.05", "S 0.8"], rewards.SelectMany(Flows).Order().ToArray());
    }

    [Fact]
    public async Task Solana_sync_books_stake_accounts_and_inflation_rewards_to_the_wallet()
    {
        var operations = await server.OperationsAsync("&chain=solana");
        Assert.Equal(["SOL 10"], Flows(Find(operations, "solana", "2025-02-10")));
        var stake = Find(operations, "solana", "2025-03-10");
        Assert.Equal("stake", Type(stake));
        Assert.Equal(["SOL -0.000005 fee", "SOL -5", "SOL 5 staked"], Flows(stake).Order().ToArray());
        Assert.Equal(2, operations.Count(operation => Type(operation) == "stakingReward" && Flows(operation).Single() == "SOL 0.01 staked"));
        Assert.Equal(["USDC 25"], Flows(Find(operations, "solana", "2025-04-01")));
    }

    [Fact]
    public async Task Ton_sync_reads_events_pool_rewards_and_jettons()
    {
        var operations = await server.OperationsAsync("&chain=ton");
        Assert.Equal("deposit", Type(Find(operations, "ton", "2025-01-20")));
        Assert.Equal(["TON -0.05 fee", "TON -50"], Flows(Find(operations, "ton", "2025-02-20")).Order().ToArray());
        Assert.Equal(["USDT 200"], Flows(Find(operations, "ton", "2025-03-20")));
        Assert.Equal(["TON 0.5"], operations.Where(operation => Type(operation) == "stakingReward").SelectMany(Flows).ToArray());
        var balances = await server.Admin.GetFromJsonAsync<JsonElement>("api/portfolio/report/reconciliation");
        Assert.Contains(balances.EnumerateArray(), line => line.GetProperty("chain").GetString() == "ton" && line.GetProperty("onChain").GetString() == "100.45");
    }

    [Fact]
    public async Task Operations_are_listed_by_period_wallet_chain_and_type()
    {
        var wallets = await server.Admin.GetFromJsonAsync<JsonElement>("api/wallets");
        var sonic = wallets.EnumerateArray().Single(wallet => wallet.GetProperty("label").GetString() == "Sonic").GetProperty("id").GetString();
        var received = await server.Admin.GetFromJsonAsync<JsonElement>($"api/operations?year=2025&wallet={sonic}&type=deposit");
        Assert.Equal(["sonic"], received.EnumerateArray().Select(operation => operation.GetProperty("chain").GetString()).ToArray());
        var visible = await server.Admin.GetFromJsonAsync<JsonElement>("api/operations?year=2025&chain=bsc");
        Assert.DoesNotContain(visible.EnumerateArray(), operation => operation.GetProperty("hidden").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.GetAsync("api/operations?year=1999")).StatusCode);
    }

    [Fact]
    public async Task Overrides_survive_reclassification_and_can_be_reset()
    {
        var deposit = Find(await server.OperationsAsync(), "polygon", "2025-06-15").GetProperty("id").GetString();
        var changed = await server.Admin.PutAsJsonAsync($"api/operations/{deposit}/override", new { type = "swap", note = "gift" });
        Assert.Equal("swap", (await changed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("type").GetString());

        Assert.Equal(HttpStatusCode.Accepted, (await server.Admin.PostAsync("api/operations/reclassify", null)).StatusCode);
        await server.IdleAsync();
        var after = Find(await server.OperationsAsync(), "polygon", "2025-06-15");
        Assert.True(Type(after) == "swap" && after.GetProperty("isOverridden").GetBoolean() && after.GetProperty("note").GetString() == "gift");
        Assert.Equal("bridgeIn", Type(Find(await server.OperationsAsync(), "polygon", "2025-07-01")));

        var bulk = await server.Admin.PutAsJsonAsync("api/operations/override", new { ids = new[] { deposit }, reset = true });
        var reset = (await bulk.Content.ReadFromJsonAsync<JsonElement>())[0];
        Assert.True(Type(reset) == "deposit" && !reset.GetProperty("isOverridden").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.PutAsJsonAsync("api/operations/override", new { ids = new[] { deposit } })).StatusCode);
    }

    [Fact]
    public async Task Bridges_are_linked_by_the_lifi_status_then_by_the_heuristic_and_a_rejected_link_stays_away()
    {
        var operations = await server.OperationsAsync();
        var api = Find(operations, "bsc", "2025-07-01").GetProperty("link");
        Assert.Equal(["out", "api"], [api.GetProperty("role").GetString(), api.GetProperty("method").GetString()]);
        Assert.Equal(1m, api.GetProperty("confidence").GetDecimal());
        Assert.Equal("polygon", api.GetProperty("counterpart").GetProperty("chain").GetString());
        var heuristic = Find(operations, "bsc", "2025-08-01").GetProperty("link");
        Assert.Equal("heuristic", heuristic.GetProperty("method").GetString());
        Assert.Equal("bridgeOut", heuristic.GetProperty("counterpart").GetProperty("type").GetString());
        Assert.InRange(heuristic.GetProperty("confidence").GetDecimal(), 0.5m, 0.99m);

        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/operation-links/{heuristic.GetProperty("id")}")).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await server.Admin.PostAsync("api/operation-links/run", null)).StatusCode);
        await server.IdleAsync();
        Assert.Equal(JsonValueKind.Null, Find(await server.OperationsAsync(), "bsc", "2025-08-01").GetProperty("link").ValueKind);
    }

    [Fact]
    public async Task Links_are_made_by_hand_from_the_candidates_and_removed()
    {
        var withdrawal = Find(await server.OperationsAsync(), "sonic", "2025-10-01").GetProperty("id").GetString();
        var candidates = await server.Admin.GetFromJsonAsync<JsonElement>($"api/operation-links/candidates/{withdrawal}");
        var deposit = candidates.EnumerateArray().Single().GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.PostAsJsonAsync("api/operation-links", new { outOperationId = withdrawal, inOperationId = withdrawal })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.PostAsJsonAsync("api/operation-links", new { outOperationId = withdrawal, inOperationId = deposit })).StatusCode);
        var linked = Find(await server.OperationsAsync(), "sonic", "2025-10-01");
        Assert.Equal(["bridgeOut", "manual"], [Type(linked), linked.GetProperty("link").GetProperty("method").GetString()]);

        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/operation-links/{linked.GetProperty("link").GetProperty("id")}")).StatusCode);
        Assert.Equal("withdrawal", Type(Find(await server.OperationsAsync(), "sonic", "2025-10-01")));
    }

    [Fact]
    public async Task Assets_are_listed_marked_spam_and_given_a_price_id()
    {
        var assets = (await server.Admin.GetFromJsonAsync<JsonElement>("api/assets?chain=ton")).EnumerateArray().ToList();
        var usdt = assets.Single(asset => asset.GetProperty("symbol").GetString() == "USDT").GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.PutAsJsonAsync($"api/assets/{usdt}", new { priceId = "nocolon" })).StatusCode);
        var updated = await (await server.Admin.PutAsJsonAsync($"api/assets/{usdt}", new { priceId = "coingecko:tether", isSpam = false }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("coingecko:tether", updated.GetProperty("effectivePriceId").GetString());
        Assert.True(updated.GetProperty("spamSetManually").GetBoolean());
    }

    [Fact]
    public async Task Contract_labels_are_created_updated_and_deleted()
    {
        var created = await server.Admin.PostAsJsonAsync("api/contract-labels", new { chain = "polygon", address = "0xABCDEFabcdefABCDEFabcdefABCDEFabcdefABCD", protocol = "Mine", kind = "dex" });
        var label = await created.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("0xabcdefabcdefabcdefabcdefabcdefabcdefabcd", label.GetProperty("address").GetString());
        Assert.Equal(HttpStatusCode.Conflict, (await server.Admin.PostAsJsonAsync("api/contract-labels", new { chain = "polygon", address = "0xabcdefabcdefabcdefabcdefabcdefabcdefabcd", protocol = "Mine", kind = "dex" })).StatusCode);
        var updated = await server.Admin.PutAsJsonAsync($"api/contract-labels/{label.GetProperty("id")}", new { protocol = "Other", kind = "bridge" });
        Assert.Equal("bridge", (await updated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("kind").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/contract-labels/{label.GetProperty("id")}")).StatusCode);
    }

    [Fact]
    public async Task Year_report_values_each_wallet_and_asset_in_eur_after_the_backfill()
    {
        await server.IdleAsync();
        var report = await server.Admin.GetFromJsonAsync<JsonElement>("api/portfolio/report?year=2025");
        Assert.True(report.GetProperty("closingIsFinal").GetBoolean());
        Assert.Equal(0, report.GetProperty("pricesToFetch").GetInt32());
        var rows = report.GetProperty("rows").EnumerateArray().ToList();
        var bnb = rows.Single(row => row.GetProperty("walletLabel").GetString() == "Main" && row.GetProperty("symbol").GetString() == "BNB");
        var columns = new[] { "opening", "inflows", "outflows", "internal", "swaps", "bridges", "staking", "rewards", "other", "fees" };
        Assert.Equal(decimal.Parse(bnb.GetProperty("closing").GetString()!), columns.Sum(column => decimal.Parse(bnb.GetProperty(column).GetString()!)));
        Assert.Equal("1", bnb.GetProperty("closingStaked").GetString());
        Assert.Equal("659.74", bnb.GetProperty("closingEur").GetString());
        var jetton = rows.Single(row => row.GetProperty("chain").GetString() == "ton" && row.GetProperty("symbol").GetString() == "USDT");
        Assert.Equal(JsonValueKind.Null, jetton.GetProperty("closingEur").ValueKind);

        var current = await server.Admin.GetFromJsonAsync<JsonElement>($"api/portfolio/report?year={DateTime.UtcNow.Year}");
        Assert.False(current.GetProperty("closingIsFinal").GetBoolean());
        Assert.NotEqual("0.00", current.GetProperty("closingEur").GetString());
    }

    [Fact]
    public async Task Reconciliation_sets_computed_balances_against_on_chain_ones()
    {
        var lines = (await server.Admin.GetFromJsonAsync<JsonElement>("api/portfolio/report/reconciliation")).EnumerateArray().ToList();
        var usdt = lines.Single(line => line.GetProperty("chain").GetString() == "bsc" && line.GetProperty("symbol").GetString() == "USDT");
        Assert.Equal(["249.8", "249.8", "0"], [usdt.GetProperty("computed").GetString(), usdt.GetProperty("onChain").GetString(), usdt.GetProperty("difference").GetString()]);
        var sonic = lines.Single(line => line.GetProperty("chain").GetString() == "sonic");
        Assert.Equal("50", sonic.GetProperty("difference").GetString());
    }

    [Fact]
    public async Task Background_jobs_are_shown_triggered_and_unknown_ones_refused()
    {
        var triggered = await server.Admin.PostAsync("api/background-jobs/recurring/link-bridges/trigger", null);
        Assert.Equal(HttpStatusCode.Accepted, triggered.StatusCode);
        Assert.NotNull((await triggered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await server.Admin.PostAsync("api/background-jobs/recurring/nope/trigger", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Admin.PostAsync("api/background-jobs/999999/requeue", null)).StatusCode);
        var overview = await server.Admin.GetFromJsonAsync<JsonElement>("api/background-jobs");
        Assert.NotEmpty(overview.GetProperty("servers").EnumerateArray());
    }

    [Fact]
    public async Task Api_needs_an_administrator()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Factory.CreateClient().GetAsync("api/wallets")).StatusCode);
        var user = await server.ClientAsync("bob", false);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("api/wallets")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_is_refused_to_a_client_that_is_not_local()
    {
        var response = await server.Factory.CreateClient().GetAsync("hangfire");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Api_reference_is_served_in_development()
    {
        var anonymous = server.Factory.CreateClient();
        var document = await anonymous.GetFromJsonAsync<JsonElement>("openapi/v1.json");
        Assert.True(document.GetProperty("paths").TryGetProperty("/api/portfolio/report", out _));
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("scalar")).StatusCode);
    }

    [Fact]
    public void Logging_writes_the_daily_file()
    {
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.DataPath, "logs"), "*.log"));
    }

    [Fact]
    public async Task Updater_downloads_a_newer_version_and_installs_it()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["UpdaterManifestUri"] = server.StandinUrl + "update/manifest.json", ["Version"] = "1.0",
        }).Build();
        var updater = new RecordingUpdater(configuration);
        await updater.StartAsync(CancellationToken.None);
        var version = await updater.Restarted.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await updater.StopAsync(CancellationToken.None);
        Assert.Equal("1.1", version);
        Assert.Equal("1.1", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "..", "..", "VERSION")));
    }

    /// <summary>The server's updater, stopped short of ending the test process.</summary>
    private sealed class RecordingUpdater(IConfiguration configuration) : UpdaterService(configuration)
    {
        public TaskCompletionSource<string> Restarted { get; } = new();
        private string? _version;

        protected override Task ReconfigureAndRestartAsync(string unzipPath, string version, CancellationToken cancellationToken)
        {
            _version = version;
            return base.ReconfigureAndRestartAsync(unzipPath, version, cancellationToken);
        }

        protected override void Restart() => Restarted.TrySetResult(_version!);
    }
}
