/*
 * Drives the server the way a user does. Each test calls the HTTP API through the shared
 * ServerFixture's admin or anonymous clients and reads the JSON answers as JsonElement. All tests
 * in the collection share the fixture's data, so several tests that change settings, assets or
 * overrides put them back, and tests that start background work wait through IdleAsync or polling
 * before reading results. Small helpers pick an operation by chain and day, flatten its flows into
 * strings that can be compared, and read a wallet's last sync time. Two tests start a separate
 * server process on a fresh data folder instead.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Tally.Chains.Evm;
using Tally.Data;
using Tally.Domain.Labels;
using Tally.Server.Ledger;
using Tally.Server.Settings;

namespace Tally.Tests;

/// <summary>One test a job of the server, through its HTTP surface as a user reaches it.</summary>
[Collection(ServerCollection.Name)]
public class JobTests(ServerFixture server)
{
    /// <summary>
    /// A missing type property throws, which fails the calling test.
    /// </summary>
    private static string Type(JsonElement operation) => operation.GetProperty("type").GetString()!;

    /// <summary>
    /// Picks the one operation on the chain whose time text starts with a yyyy-MM-dd prefix. Single
    /// throws when none or more than one match, so the fixture must hold exactly one operation per
    /// chain and day used here.
    /// </summary>
    private static JsonElement Find(IEnumerable<JsonElement> operations, string chain, string date) =>
        operations.Single(operation => operation.GetProperty("chain").GetString() == chain
            && operation.GetProperty("time").GetString()!.StartsWith(date));

    /// <summary>
    /// Writes each flow as symbol and amount, adding " fee" or " staked" when those flags are set,
    /// so a staked inflow reads "SOL 5 staked". Callers sort the result when the flow order is not
    /// part of the check.
    /// </summary>
    private static string[] Flows(JsonElement operation) =>
        operation.GetProperty("flows").EnumerateArray()
            .Select(flow => $"{flow.GetProperty("symbol")} {flow.GetProperty("amount")}{(flow.GetProperty("isFee").GetBoolean() ? " fee" : "")}{(flow.GetProperty("isStaked").GetBoolean() ? " staked" : "")}")
            .ToArray();

    /// <summary>
    /// Loads the whole wallet list and selects by label. Single requires labels to be unique among
    /// wallets.
    /// </summary>
    private async Task<JsonElement> WalletAsync(string label) =>
        (await server.Admin.GetFromJsonAsync<JsonElement>("api/wallets")).EnumerateArray().Single(wallet => wallet.GetProperty("label").GetString() == label);

    /// <summary>
    /// Reads lastSyncedAt of one chain from the wallet's chains array. A later read that is greater
    /// shows that a new sync has run.
    /// </summary>
    private static DateTime SyncedAt(JsonElement wallet, string chain) =>
        wallet.GetProperty("chains").EnumerateArray().Single(item => item.GetProperty("chain").GetString() == chain).GetProperty("lastSyncedAt").GetDateTime();

    /// <summary>Waits until the wallet chain has synced again after <paramref name="before"/>.</summary>
    private Task SyncedAgainAsync(string label, string chain, DateTime before) =>
        ServerFixture.WaitAsync(async () => SyncedAt(await WalletAsync(label), chain) > before);

    /// <summary>The built server started as its own process, on a fresh data folder, with the given settings.</summary>
    private static Process StartServer(string key, string value)
    {
        // Runs the built server DLL through the dotnet host. Port 0 lets the operating system
        // choose a free port, so it cannot clash with the fixture.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Tally.Server.dll"), "--urls", "http://127.0.0.1:0"])
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true,
        };
        // A new temporary data folder keeps this process away from the fixture's database and
        // logs.
        start.Environment["AppDataPath"] = Directory.CreateTempSubdirectory("tally-process").FullName;
        // The one setting under test comes in as an environment variable. .NET configuration reads
        // a name like Sentry__Dsn as the key Sentry:Dsn.
        start.Environment[key] = value;
        var process = Process.Start(start)!;
        // Standard output is redirected, so it is drained asynchronously here. Left unread, a full
        // pipe buffer could stall the child process.
        process.BeginOutputReadLine();
        // The caller owns the process and must end it, by Kill or by waiting for it to exit.
        return process;
    }

    [Fact]
    public async Task Start_migrates_seeds_labels_and_registers_the_recurring_jobs()
    {
        // This label exists without any test adding it, and its source is seed, which shows that
        // seeding ran at start.
        var labels = await server.Admin.GetFromJsonAsync<JsonElement>("api/contract-labels");
        Assert.Contains(labels.EnumerateArray(), label => label.GetProperty("address").GetString() == "0x0000000000000000000000000000000000002002"
            && label.GetProperty("source").GetString() == "seed");
        var overview = await server.Admin.GetFromJsonAsync<JsonElement>("api/background-jobs");
        // The recurring job ids must come back in exactly this order, not just as a set.
        Assert.Equal(["backfill-prices", "link-bridges", "sync-wallets"],
            overview.GetProperty("recurring").EnumerateArray().Select(job => job.GetProperty("id").GetString()).ToArray());
        // The database file sits in the fixture's data folder, which shows that migration created
        // it there.
        Assert.True(File.Exists(Path.Combine(server.DataPath, "tally.db")));
    }

    [Fact]
    public async Task Health_answers_anonymously_with_the_counters()
    {
        // An unauthenticated client reaches health. The counts match the fixture's four wallets
        // and more than twenty derived operations.
        var health = await server.Factory.CreateClient().GetFromJsonAsync<JsonElement>("api/health");
        Assert.Equal("ok", health.GetProperty("database").GetString());
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal(4, health.GetProperty("wallets").GetInt32());
        Assert.True(health.GetProperty("operations").GetInt32() > 20);

        // IdleAsync is awaited first so the key is not removed while earlier background work is
        // still running.
        await server.IdleAsync();
        await server.Admin.DeleteAsync("api/settings/chains.alchemy.apiKey");
        // The degraded answer is read before the key is restored. The restore runs before the
        // asserts, so a failing assert still leaves the shared server with its key.
        health = await server.Factory.CreateClient().GetFromJsonAsync<JsonElement>("api/health");
        (await server.Admin.PutAsJsonAsync("api/settings", new Dictionary<string, string> { ["chains.alchemy.apiKey"] = "test" })).EnsureSuccessStatusCode();
        Assert.Equal("degraded", health.GetProperty("status").GetString());
        // missingSettings lists exactly the one deleted key.
        Assert.Equal(["chains.alchemy.apiKey"], health.GetProperty("missingSettings").EnumerateArray().Select(key => key.GetString()).ToArray());
    }

    [Fact]
    public async Task System_gives_version_heartbeat_and_client_configuration()
    {
        var anonymous = server.Factory.CreateClient();
        // The version comes back as plain text, not JSON.
        Assert.Equal("1.0", await anonymous.GetStringAsync("api/system/version"));
        Assert.Equal(HttpStatusCode.NoContent, (await anonymous.GetAsync("api/system/heartbeat")).StatusCode);
        var config = await anonymous.GetFromJsonAsync<JsonElement>("api/system/client-config");
        // The client configuration carries the fixture's authority URL and the client id that
        // clients must use.
        Assert.Equal(server.StandinUrl, config.GetProperty("authority").GetString());
        Assert.Equal("tally-dev", config.GetProperty("clientId").GetString());
    }

    [Fact]
    public async Task Settings_are_written_with_their_author_kept_secret_and_reset()
    {
        // One write sets two keys. The response lists each setting with who changed it and where
        // its value comes from.
        var written = await server.Admin.PutAsJsonAsync("api/settings", new Dictionary<string, object> { ["chains.evm.confirmations"] = 6, ["chains.tonapi.apiKey"] = "test" });
        var settings = (await written.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray().ToDictionary(item => item.GetProperty("key").GetString()!);
        Assert.Equal("admin", settings["chains.evm.confirmations"].GetProperty("updatedBy").GetString());
        Assert.Equal("override", settings["chains.evm.confirmations"].GetProperty("source").GetString());
        Assert.Equal(6, settings["chains.evm.confirmations"].GetProperty("value").GetInt32());
        // The check passes if the secret's value property is absent or null, so the stored key is
        // never echoed back.
        Assert.False(settings["chains.tonapi.apiKey"].TryGetProperty("value", out var secret) && secret.ValueKind != JsonValueKind.Null);

        // An unknown key rejects the whole write with a plain-text reason.
        var unknown = await server.Admin.PutAsJsonAsync("api/settings", new Dictionary<string, object> { ["nope"] = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("nope: unknown setting", await unknown.Content.ReadAsStringAsync());

        // Deleting the override falls back to the configured default, 12 here, and the source
        // becomes default.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync("api/settings/chains.evm.confirmations")).StatusCode);
        settings = (await server.Admin.GetFromJsonAsync<JsonElement>("api/settings")).EnumerateArray().ToDictionary(item => item.GetProperty("key").GetString()!);
        Assert.Equal("default", settings["chains.evm.confirmations"].GetProperty("source").GetString());
        Assert.Equal(12, settings["chains.evm.confirmations"].GetProperty("value").GetInt32());

        // A number with neither an override nor a configured default reads as 0.
        var unconfigured = ActivatorUtilities.CreateInstance<SettingsService>(server.Factory.Services, new ConfigurationBuilder().Build());
        // The empty configuration is passed in explicitly while the other dependencies come from
        // the server's services, so the key has no configured default.
        Assert.Equal(0, unconfigured.Get<int>("chains.evm.confirmations"));
    }

    [Fact]
    public async Task Wallets_are_checked_listed_edited_and_kept_while_they_have_movements()
    {
        var wallets = (await server.Admin.GetFromJsonAsync<JsonElement>("api/wallets")).EnumerateArray().ToList();
        Assert.Contains(wallets, wallet => wallet.GetProperty("address").GetString() == ServerFixture.Sonic);
        // An evm address with only a few hex digits is refused.
        var bad = await server.Admin.PostAsJsonAsync("api/wallets", new { label = "Bad", family = "evm", address = "0x12" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        var sol = wallets.Single(wallet => wallet.GetProperty("label").GetString() == "Sol").GetProperty("id").GetString();
        // Sol has booked operations, so deleting it is refused with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Admin.DeleteAsync($"api/wallets/{sol}")).StatusCode);
        // Editing an id that does not exist answers NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Admin.PutAsJsonAsync($"api/wallets/{Guid.NewGuid()}", new { label = "x" })).StatusCode);

        // The new wallet has one chain and no movements, which is why the delete at the end
        // succeeds.
        var created = await server.Admin.PostAsJsonAsync("api/wallets", new { label = "Spare", family = "evm", address = "0x3333333333333333333333333333333333333333", chains = new[] { "polygon" } });
        var spare = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // One edit both renames the wallet and disables its only chain. The check reads it back by
        // the new label.
        var renamed = await server.Admin.PutAsJsonAsync($"api/wallets/{spare}", new { label = "Spare 2", chains = new[] { new { chain = "polygon", enabled = false } } });
        Assert.Equal(HttpStatusCode.OK, renamed.StatusCode);
        Assert.False((await WalletAsync("Spare 2")).GetProperty("chains")[0].GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/wallets/{spare}")).StatusCode);
    }

    [Fact]
    public async Task Evm_sync_derives_deposits_withdrawals_swaps_moves_staking_and_spam()
    {
        // Each case below expects exactly one operation on that chain and day in the fixture's
        // chain data.
        var operations = await server.OperationsAsync();
        Assert.Equal("deposit", Type(Find(operations, "bsc", "2025-01-10")));
        // The swap pays 0.5 BNB plus a 0.00015 fee and receives 300 USDT. Sorting removes any
        // dependence on flow order.
        Assert.Equal(["BNB -0.00015 fee", "BNB -0.5", "USDT 300"], Flows(Find(operations, "bsc", "2025-02-01")).Order().ToArray());
        Assert.Equal("swap", Type(Find(operations, "bsc", "2025-02-01")));
        Assert.Equal("withdrawal", Type(Find(operations, "bsc", "2025-03-01")));
        Assert.Equal("internalTransfer", Type(Find(operations, "bsc", "2025-04-01")));
        var spam = Find(operations, "bsc", "2025-05-01");
        // Spam still appears in this list, but with hidden set.
        Assert.True(Type(spam) == "spam" && spam.GetProperty("hidden").GetBoolean());
        Assert.Equal("stake", Type(Find(operations, "bsc", "2025-06-01")));
        Assert.Equal("stake", Type(Find(operations, "sonic", "2025-09-01")));
        // Only staking rewards on bsc and sonic are taken, so rewards on other chains stay out of
        // this check.
        var rewards = operations.Where(operation => Type(operation) == "stakingReward" && operation.GetProperty("chain").GetString() is "bsc" or "sonic");
        Assert.Equal(["BNB 0.05", "S 0.8"], rewards.SelectMany(Flows).Order().ToArray());

        var main = await WalletAsync("Main");
        // The manual sync is only accepted for background work. It is seen to finish when bsc's
        // lastSyncedAt moves past the value read before the request.
        Assert.Equal(HttpStatusCode.Accepted, (await server.Admin.PostAsync($"api/wallets/{main.GetProperty("id")}/sync", null)).StatusCode);
        await SyncedAgainAsync("Main", "bsc", SyncedAt(main, "bsc"));
    }

    [Fact]
    public async Task Solana_sync_books_stake_accounts_and_inflation_rewards_to_the_wallet()
    {
        // The extra query text narrows the list to solana.
        var operations = await server.OperationsAsync("&chain=solana");
        Assert.Equal(["SOL 10"], Flows(Find(operations, "solana", "2025-02-10")));
        var stake = Find(operations, "solana", "2025-03-10");
        Assert.Equal("stake", Type(stake));
        // Staking moves 5 SOL out and books it back as 5 staked, so the wallet still counts it as
        // its own.
        Assert.Equal(["SOL -0.000005 fee", "SOL -5", "SOL 5 staked"], Flows(stake).Order().ToArray());
        // There must be exactly two inflation rewards of 0.01 SOL, each booked as staked.
        Assert.Equal(2, operations.Count(operation => Type(operation) == "stakingReward" && Flows(operation).Single() == "SOL 0.01 staked"));
        Assert.Equal(["USDC 25"], Flows(Find(operations, "solana", "2025-04-01")));
        var balances = (await server.Admin.GetFromJsonAsync<JsonElement>("api/portfolio/report/reconciliation")).EnumerateArray()
            .Where(line => line.GetProperty("chain").GetString() == "solana").Select(line => $"{line.GetProperty("symbol")} {line.GetProperty("onChain")}");
        // The on-chain SOL matches the flows: 10 received, minus the 0.000005 fee, with the 5 out
        // and 5 staked cancelling, plus two rewards of 0.01, gives 10.019995.
        Assert.Equal(["SOL 10.019995", "USDC 25"], balances.ToArray());

        var before = SyncedAt(await WalletAsync("Sol"), "solana");
        // The recurring sync of all wallets is seen through Sol's solana sync time moving past the
        // earlier value. IdleAsync then lets the rest of that run finish before other tests read
        // data.
        Assert.Equal(HttpStatusCode.Accepted, (await server.Admin.PostAsync("api/background-jobs/recurring/sync-wallets/trigger", null)).StatusCode);
        await SyncedAgainAsync("Sol", "solana", before);
        await server.IdleAsync();
    }

    [Fact]
    public async Task Ton_sync_reads_events_pool_rewards_and_jettons()
    {
        var operations = await server.OperationsAsync("&chain=ton");
        Assert.Equal("deposit", Type(Find(operations, "ton", "2025-01-20")));
        var stake = Find(operations, "ton", "2025-02-20");
        // Unlike solana, staking to the pool shows only the 50 TON and its fee leaving, with no
        // staked inflow, and the operation names the pool's protocol.
        Assert.Equal(["TON -0.05 fee", "TON -50"], Flows(stake).Order().ToArray());
        Assert.Equal("Whales", stake.GetProperty("protocol").GetString());
        Assert.Equal(["USDT 200"], Flows(Find(operations, "ton", "2025-03-20")));
        // The list is already limited to ton, so this is the only ton staking reward.
        Assert.Equal(["TON 0.5"], operations.Where(operation => Type(operation) == "stakingReward").SelectMany(Flows).ToArray());
        var balances = await server.Admin.GetFromJsonAsync<JsonElement>("api/portfolio/report/reconciliation");
        // At least one ton reconciliation line must show 100.45 on chain.
        Assert.Contains(balances.EnumerateArray(), line => line.GetProperty("chain").GetString() == "ton" && line.GetProperty("onChain").GetString() == "100.45");
    }

    [Fact]
    public async Task Reclassification_derives_operations_again_from_the_labels()
    {
        // Writing the label straight to the database leaves existing operations as they were. Only
        // the reclassify call that follows derives them again, which turns the withdrawal into a
        // bridge-out.
        using (var scope = server.Factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<TallyDbContext>();
            db.ContractLabels.Add(new ContractLabel { Chain = "bsc", Address = "0x8888888888888888888888888888888888888888", Protocol = "Hop", Kind = ContractKind.Bridge, Source = LabelSource.Manual });
            await db.SaveChangesAsync();
        }
        Assert.Equal(HttpStatusCode.Accepted, (await server.Admin.PostAsync("api/operations/reclassify", null)).StatusCode);
        await server.IdleAsync();
        Assert.Equal("bridgeOut", Type(Find(await server.OperationsAsync(), "bsc", "2025-03-01")));

        var labels = await server.Admin.GetFromJsonAsync<JsonElement>("api/contract-labels");
        var label = labels.EnumerateArray().Single(item => item.GetProperty("protocol").GetString() == "Hop").GetProperty("id");
        // Deleting the label through the API is followed only by IdleAsync, with no reclassify
        // call, yet the operation turns back into a withdrawal.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/contract-labels/{label}")).StatusCode);
        await server.IdleAsync();
        Assert.Equal("withdrawal", Type(Find(await server.OperationsAsync(), "bsc", "2025-03-01")));
    }

    [Fact]
    public async Task Operations_are_listed_by_period_wallet_chain_and_type()
    {
        var sonic = (await WalletAsync("Sonic")).GetProperty("id").GetString();
        // The filters combine: year, one wallet and one type leave only the Sonic wallet's
        // deposits.
        var received = await server.Admin.GetFromJsonAsync<JsonElement>($"api/operations?year=2025&wallet={sonic}&type=deposit");
        Assert.Equal(["sonic"], received.EnumerateArray().Select(operation => operation.GetProperty("chain").GetString()).ToArray());
        var visible = await server.Admin.GetFromJsonAsync<JsonElement>("api/operations?year=2025&chain=bsc");
        // Hidden operations, such as the bsc spam, are left out of this listing.
        Assert.DoesNotContain(visible.EnumerateArray(), operation => operation.GetProperty("hidden").GetBoolean());
        var march = await server.Admin.GetFromJsonAsync<JsonElement>("api/operations?from=2025-03-01&to=2025-03-31&chain=bsc");
        // A from/to range on bsc keeps only the one operation inside it, with its time in UTC.
        Assert.Equal(["2025-03-01T10:00:00Z"], march.EnumerateArray().Select(operation => operation.GetProperty("time").GetString()).ToArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.GetAsync("api/operations?year=1999")).StatusCode);
    }

    [Fact]
    public async Task Overrides_survive_reclassification_and_can_be_reset()
    {
        var deposit = Find(await server.OperationsAsync(), "polygon", "2025-06-15").GetProperty("id").GetString();
        // The override sets the type, hidden flag and note together, and the response already
        // shows the overridden type.
        var changed = await server.Admin.PutAsJsonAsync($"api/operations/{deposit}/override", new { type = "swap", hidden = true, note = "gift" });
        Assert.Equal("swap", (await changed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("type").GetString());

        // Reclassification derives operations again but keeps all three overridden fields. The
        // neighbouring polygon operation is re-derived as bridgeIn.
        Assert.Equal(HttpStatusCode.Accepted, (await server.Admin.PostAsync("api/operations/reclassify", null)).StatusCode);
        await server.IdleAsync();
        var after = Find(await server.OperationsAsync(), "polygon", "2025-06-15");
        Assert.True(Type(after) == "swap" && after.GetProperty("hidden").GetBoolean() && after.GetProperty("note").GetString() == "gift");
        Assert.Equal("bridgeIn", Type(Find(await server.OperationsAsync(), "polygon", "2025-07-01")));

        // The bulk endpoint takes a list of ids and returns the changed operations as an array.
        var retyped = await server.Admin.PutAsJsonAsync("api/operations/override", new { ids = new[] { deposit }, type = "withdrawal" });
        Assert.Equal("withdrawal", Type((await retyped.Content.ReadFromJsonAsync<JsonElement>())[0]));
        // reset drops the override, so the derived deposit type returns and hidden and
        // isOverridden are cleared.
        var bulk = await server.Admin.PutAsJsonAsync("api/operations/override", new { ids = new[] { deposit }, reset = true });
        var reset = (await bulk.Content.ReadFromJsonAsync<JsonElement>())[0];
        Assert.True(Type(reset) == "deposit" && !reset.GetProperty("isOverridden").GetBoolean() && !reset.GetProperty("hidden").GetBoolean());
        // A bulk request with ids but neither a type nor reset is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.PutAsJsonAsync("api/operations/override", new { ids = new[] { deposit } })).StatusCode);
    }

    [Fact]
    public async Task Bridges_are_linked_by_the_lifi_status_then_by_the_heuristic_and_a_rejected_link_stays_away()
    {
        var operations = await server.OperationsAsync();
        // The first bsc bridge is linked through the status lookup: role out, method api, a
        // confidence of exactly 1, and a counterpart on polygon.
        var api = Find(operations, "bsc", "2025-07-01").GetProperty("link");
        Assert.Equal(["out", "api"], [api.GetProperty("role").GetString(), api.GetProperty("method").GetString()]);
        Assert.Equal(1m, api.GetProperty("confidence").GetDecimal());
        Assert.Equal("polygon", api.GetProperty("counterpart").GetProperty("chain").GetString());
        var heuristic = Find(operations, "bsc", "2025-08-01").GetProperty("link");
        Assert.Equal("heuristic", heuristic.GetProperty("method").GetString());
        // Its polygon half is a plain send to an unlabelled address, a bridge-out once linked.
        Assert.Equal("bridgeOut", heuristic.GetProperty("counterpart").GetProperty("type").GetString());
        // Heuristic links score below certainty, between 0.5 and 0.99 inclusive.
        Assert.InRange(heuristic.GetProperty("confidence").GetDecimal(), 0.5m, 0.99m);

        // After the heuristic link is removed, running the linker again must not recreate it.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/operation-links/{heuristic.GetProperty("id")}")).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await server.Admin.PostAsync("api/operation-links/run", null)).StatusCode);
        await server.IdleAsync();
        Assert.Equal(JsonValueKind.Null, Find(await server.OperationsAsync(), "bsc", "2025-08-01").GetProperty("link").ValueKind);
    }

    [Fact]
    public async Task Links_are_made_by_hand_from_the_candidates_and_removed()
    {
        var withdrawal = Find(await server.OperationsAsync(), "sonic", "2025-10-01").GetProperty("id").GetString();
        // Single requires that exactly one deposit is offered as a candidate for this withdrawal.
        var candidates = await server.Admin.GetFromJsonAsync<JsonElement>($"api/operation-links/candidates/{withdrawal}");
        var deposit = candidates.EnumerateArray().Single().GetProperty("id").GetString();
        // Linking an operation to itself is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.PostAsJsonAsync("api/operation-links", new { outOperationId = withdrawal, inOperationId = withdrawal })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.PostAsJsonAsync("api/operation-links", new { outOperationId = withdrawal, inOperationId = deposit })).StatusCode);
        var linked = Find(await server.OperationsAsync(), "sonic", "2025-10-01");
        // A manual link turns the withdrawal into a bridgeOut and records the method as manual.
        Assert.Equal(["bridgeOut", "manual"], [Type(linked), linked.GetProperty("link").GetProperty("method").GetString()]);

        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/operation-links/{linked.GetProperty("link").GetProperty("id")}")).StatusCode);
        // Removing the link brings back the derived withdrawal type.
        Assert.Equal("withdrawal", Type(Find(await server.OperationsAsync(), "sonic", "2025-10-01")));
    }

    [Fact]
    public async Task Assets_are_listed_marked_spam_and_given_a_price_id()
    {
        var assets = (await server.Admin.GetFromJsonAsync<JsonElement>("api/assets?chain=ton")).EnumerateArray().ToList();
        var usdt = assets.Single(asset => asset.GetProperty("symbol").GetString() == "USDT").GetProperty("id").GetString();
        // A price id must contain a colon, as in chain:address.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.PutAsJsonAsync($"api/assets/{usdt}", new { priceId = "nocolon" })).StatusCode);
        // Sends one asset update and returns the updated asset as JSON.
        async Task<JsonElement> UpdateAsync(object request) =>
            await (await server.Admin.PutAsJsonAsync($"api/assets/{usdt}", request)).Content.ReadFromJsonAsync<JsonElement>();
        // Reads the 2025 report's closing EUR value for ton USDT. It is null when the asset has no
        // price.
        async Task<JsonElement> ClosingEurAsync() =>
            (await server.Admin.GetFromJsonAsync<JsonElement>("api/portfolio/report?year=2025")).GetProperty("rows").EnumerateArray()
                .Single(row => row.GetProperty("chain").GetString() == "ton" && row.GetProperty("symbol").GetString() == "USDT").GetProperty("closingEur");

        // The operation is read while the spam flag is set, and the flag is cleared at once. The
        // asserts come later, so a failure does not leave the asset marked spam for other tests.
        await UpdateAsync(new { isSpam = true });
        await server.IdleAsync();
        var spam = Find(await server.OperationsAsync("&chain=ton"), "ton", "2025-03-20");
        await UpdateAsync(new { isSpam = false });
        await server.IdleAsync();

        // Another coin's price id prices the asset from its series; taking it away clears those prices.
        const string usdc = "solana:EPjFWdd5AufqSSqeM2qN1xzybapC8G4wEGGkZwyTDt1v";
        // effectivePriceId reports the borrowed id as the one in use.
        Assert.Equal(usdc, (await UpdateAsync(new { priceId = usdc })).GetProperty("effectivePriceId").GetString());
        await server.IdleAsync();
        // Both values are read while the borrowed price id is in place.
        var (deposit, priced) = (Find(await server.OperationsAsync("&chain=ton"), "ton", "2025-03-20"), (await ClosingEurAsync()).GetString());
        // An empty priceId removes the borrowed id again before any assert runs.
        await UpdateAsync(new { priceId = "" });
        await server.IdleAsync();
        Assert.True(Type(spam) == "spam" && spam.GetProperty("hidden").GetBoolean());
        Assert.Equal("deposit", Type(deposit));
        // Priced from the borrowed series, the ton USDT closes at 176.00 EUR.
        Assert.Equal("176.00", priced);
        Assert.Equal(JsonValueKind.Null, (await ClosingEurAsync()).ValueKind);

        // A contract resolved before its metadata was discovered takes the metadata once it is.
        const string token = "0x5656565656565656565656565656565656565656";
        using (var scope = server.Factory.Services.CreateScope())
        {
            var store = scope.ServiceProvider.GetRequiredService<AssetStore>();
            // Resolving the contract first creates the asset without metadata. EnsureTokensAsync
            // later supplies the symbol, name and decimals for the same contract.
            await store.ResolveAsync("polygon", [token], default);
            await store.EnsureTokensAsync("polygon", [new TokenInfo(token, "NEW", "New token", 6)], default);
        }
        var discovered = (await server.Admin.GetFromJsonAsync<JsonElement>("api/assets?chain=polygon")).EnumerateArray()
            .Single(asset => asset.GetProperty("contract").GetString() == token);
        // The asset created earlier now shows the discovered symbol and 6 decimals.
        Assert.Equal(("NEW", 6), (discovered.GetProperty("symbol").GetString(), discovered.GetProperty("decimals").GetInt32()));
    }

    [Fact]
    public async Task Contract_labels_are_created_updated_and_deleted()
    {
        // The address is sent in mixed case and comes back lowercase.
        var created = await server.Admin.PostAsJsonAsync("api/contract-labels", new { chain = "polygon", address = "0xABCDEFabcdefABCDEFabcdefABCDEFabcdefABCD", protocol = "Mine", kind = "dex" });
        var label = await created.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("0xabcdefabcdefabcdefabcdefabcdefabcdefabcd", label.GetProperty("address").GetString());
        // The same address again, now lowercase, collides with the stored one.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Admin.PostAsJsonAsync("api/contract-labels", new { chain = "polygon", address = "0xabcdefabcdefabcdefabcdefabcdefabcdefabcd", protocol = "Mine", kind = "dex" })).StatusCode);
        // An update can change both protocol and kind. The kind comes back as lowercase text.
        var updated = await server.Admin.PutAsJsonAsync($"api/contract-labels/{label.GetProperty("id")}", new { protocol = "Other", kind = "bridge" });
        Assert.Equal("bridge", (await updated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("kind").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/contract-labels/{label.GetProperty("id")}")).StatusCode);
    }

    [Fact]
    public async Task Year_report_values_each_wallet_and_asset_in_eur_after_the_backfill()
    {
        // Waits for the price backfill and other background work, so that no prices remain to
        // fetch.
        await server.IdleAsync();
        var report = await server.Admin.GetFromJsonAsync<JsonElement>("api/portfolio/report?year=2025");
        Assert.True(report.GetProperty("closingIsFinal").GetBoolean());
        Assert.Equal(0, report.GetProperty("pricesToFetch").GetInt32());
        var rows = report.GetProperty("rows").EnumerateArray().ToList();
        var bnb = rows.Single(row => row.GetProperty("walletLabel").GetString() == "Main" && row.GetProperty("symbol").GetString() == "BNB");
        // The columns add up to closing: 0 + 2.05 - 0.2 - 0.1 - 0.5 + 0 - 0.000492 = 1.249508.
        // closingStaked is 1.
        var columns = new[] { "opening", "inflows", "outflows", "internal", "swaps", "staking", "fees", "closing", "closingStaked" };
        Assert.Equal(["0", "2.05", "-0.2", "-0.1", "-0.5", "0", "-0.000492", "1.249508", "1"], columns.Select(column => bnb.GetProperty(column).GetString()).ToArray());
        Assert.Equal("659.74", bnb.GetProperty("closingEur").GetString());
        var jetton = rows.Single(row => row.GetProperty("chain").GetString() == "ton" && row.GetProperty("symbol").GetString() == "USDT");
        // The ton USDT has no price, so its EUR value is null rather than zero.
        Assert.Equal(JsonValueKind.Null, jetton.GetProperty("closingEur").ValueKind);

        // The current year is still open, so its closing is not final. Its EUR total must still
        // not be 0.00.
        var current = await server.Admin.GetFromJsonAsync<JsonElement>($"api/portfolio/report?year={DateTime.UtcNow.Year}");
        Assert.False(current.GetProperty("closingIsFinal").GetBoolean());
        Assert.NotEqual("0.00", current.GetProperty("closingEur").GetString());
        // The report needs a year parameter.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Admin.GetAsync("api/portfolio/report")).StatusCode);
    }

    [Fact]
    public async Task Reconciliation_sets_computed_balances_against_on_chain_ones()
    {
        var lines = (await server.Admin.GetFromJsonAsync<JsonElement>("api/portfolio/report/reconciliation")).EnumerateArray().ToList();
        var usdt = lines.Single(line => line.GetProperty("chain").GetString() == "bsc" && line.GetProperty("symbol").GetString() == "USDT");
        // Computed and on-chain USDT on bsc agree at 249.8.
        Assert.Equal(["249.8", "249.8", "0"], [usdt.GetProperty("computed").GetString(), usdt.GetProperty("onChain").GetString(), usdt.GetProperty("difference").GetString()]);
        // Every reconciliation line, across all chains, must balance to 0.
        Assert.All(lines, line => Assert.Equal("0", line.GetProperty("difference").GetString()));
    }

    [Fact]
    public async Task Background_jobs_are_shown_triggered_requeued_and_deleted()
    {
        var triggered = await server.Admin.PostAsync("api/background-jobs/recurring/link-bridges/trigger", null);
        Assert.Equal(HttpStatusCode.Accepted, triggered.StatusCode);
        // The test relies on later jobs having larger numeric ids. This id marks the point after
        // which failures belong to this test.
        var after = long.Parse((await triggered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString()!);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Admin.PostAsync("api/background-jobs/recurring/nope/trigger", null)).StatusCode);
        // An unknown recurring id and an unknown job id both answer NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Admin.PostAsync("api/background-jobs/999999/requeue", null)).StatusCode);

        // The sync queued for a wallet deleted at once fails.
        var created = await server.Admin.PostAsJsonAsync("api/wallets", new { label = "Gone", family = "evm", address = "0x4545454545454545454545454545454545454545", chains = new[] { "polygon" } });
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/wallets/{(await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id")}")).StatusCode);
        // Returns the first failed job newer than the triggered one, or null while none has
        // failed.
        async Task<string?> FailedSyncAsync() =>
            (await server.Admin.GetFromJsonAsync<JsonElement>("api/background-jobs")).GetProperty("failedJobs").EnumerateArray()
                .Select(job => job.GetProperty("id").GetString()).FirstOrDefault(job => long.Parse(job!) > after);
        string? id = null;
        // Assigning id inside the polled lambda keeps the failed job's id once the wait ends.
        await ServerFixture.WaitAsync(async () => (id = await FailedSyncAsync()) != null);

        // Requeued, the job waits for a worker and fails again.
        Assert.Equal(HttpStatusCode.Accepted, (await server.Admin.PostAsync($"api/background-jobs/{id}/requeue", null)).StatusCode);
        // A requeued job that has not failed again yet cannot be deleted.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Admin.DeleteAsync($"api/background-jobs/{id}")).StatusCode);
        // Waits until the first failed job after the trigger is this id again.
        await ServerFixture.WaitAsync(async () => await FailedSyncAsync() == id);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Admin.DeleteAsync($"api/background-jobs/{id}")).StatusCode);
        // A second delete of the same job also answers Conflict, not NotFound.
        Assert.Equal(HttpStatusCode.Conflict, (await server.Admin.DeleteAsync($"api/background-jobs/{id}")).StatusCode);
        var overview = await server.Admin.GetFromJsonAsync<JsonElement>("api/background-jobs");
        // The overview lists at least one job server.
        Assert.NotEmpty(overview.GetProperty("servers").EnumerateArray());
    }

    [Fact]
    public async Task Api_needs_an_administrator()
    {
        // No credentials gives Unauthorized. The client from ClientAsync with false is refused
        // with Forbidden.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Factory.CreateClient().GetAsync("api/wallets")).StatusCode);
        var user = await server.ClientAsync("bob", false);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("api/wallets")).StatusCode);
    }

    [Fact]
    public async Task Dashboard_is_served_to_a_local_client_only()
    {
        // SendAsync builds the request by hand so its remote address can be set to loopback. The
        // same path through an ordinary client is answered Unauthorized.
        var local = await server.Factory.Server.SendAsync(context =>
        {
            context.Request.Path = "/hangfire";
            context.Connection.RemoteIpAddress = IPAddress.Loopback;
        });
        Assert.Equal(200, local.Response.StatusCode);
        var response = await server.Factory.CreateClient().GetAsync("hangfire");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Api_reference_is_served_in_development()
    {
        var anonymous = server.Factory.CreateClient();
        // The OpenAPI document and the reference page are both open to anonymous clients. The
        // document must list the report path.
        var document = await anonymous.GetFromJsonAsync<JsonElement>("openapi/v1.json");
        Assert.True(document.GetProperty("paths").TryGetProperty("/api/portfolio/report", out _));
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("scalar")).StatusCode);
    }

    [Fact]
    public async Task Logging_writes_the_daily_file_and_sends_events_to_sentry()
    {
        // The fixture server has already written at least one log file to its logs folder.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.DataPath, "logs"), "*.log"));
        // A bare TCP listener on a free port receives the error-reporting traffic, so no outside
        // service is contacted.
        using var sentry = new TcpListener(IPAddress.Loopback, 0);
        sentry.Start();
        using var process = StartServer("Sentry__Dsn", $"http://key@127.0.0.1:{((IPEndPoint)sentry.LocalEndpoint).Port}/1");
        try
        {
            // Fails with a timeout if the new process does not connect within 60 seconds.
            using var client = await sentry.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(60));
            // Only the first bytes are read, enough for the HTTP request line.
            var request = new byte[64];
            var read = await client.GetStream().ReadAsync(request);
            Assert.StartsWith("POST /api/1/envelope/", System.Text.Encoding.ASCII.GetString(request, 0, read));
        }
        finally
        {
            // Kill(true) ends the whole process tree, even when the assertion fails.
            process.Kill(true);
        }
    }

    [Fact]
    public void Updater_installs_a_newer_version_and_ends_the_process()
    {
        // The installed version file lies two folders above the test binaries. Deleting it first
        // means the later read sees only what the update wrote.
        var installed = Path.Combine(AppContext.BaseDirectory, "..", "..", "VERSION");
        File.Delete(installed);
        using var process = StartServer("UpdaterManifestUri", server.StandinUrl + "update/manifest.json");
        // The updater gets up to 60 seconds to end the process. After that the process is killed.
        if (!process.WaitForExit(TimeSpan.FromSeconds(60))) process.Kill(true);
        // The process must end with code 1 after installing, and the version file then holds 1.1.
        Assert.Equal(1, process.ExitCode);
        Assert.Equal("1.1", File.ReadAllText(installed));
    }
}
