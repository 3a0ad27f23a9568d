/*
 * Checks address normalization and setting parsing on their own. Against the shared running
 * server, it then checks how settings resolve and which clients reach the background-job
 * dashboard.
 */
using System.Net;
using System.Text.Json;
using Hangfire;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Tally.Domain.Chains;
using Tally.Domain.Wallets;
using Tally.Server.Jobs;
using Tally.Server.Settings;

namespace Tally.Tests;

public class AddressAndSettingRuleTests
{
    /// <summary>
    /// The Solana value uses characters outside the Base58 alphabet and is rejected. A valid TON
    /// friendly address becomes raw workchain:hex form, and changing one character near its end
    /// gets it rejected.
    /// </summary>
    [Theory]
    [InlineData(ChainFamily.Solana, "0OIl2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU", null)]
    [InlineData(ChainFamily.Ton, "EQAfLj1MW2p5iA8eLTxLWml4h5altMPS4fABEiM0RVZneG_h", "0:1f2e3d4c5b6a79880f1e2d3c4b5a69788796a5b4c3d2e1f00112233445566778")]
    [InlineData(ChainFamily.Ton, "EQAfLj1MW2p5iA8eLTxLWml4h5altMPS4fABEiM0RVZneG7h", null)]
    public void Addresses_take_the_form_the_readers_emit(ChainFamily family, string address, string? expected) =>
        Assert.Equal(expected, WalletAddresses.Normalize(family, address));

    [Fact]
    public void Setting_values_are_parsed_by_type_and_validated()
    {
        SettingDefinition Find(string key) => SettingKeys.Find(key)!;
        // Each definition parses by its type: a number stays a number, and a duration comes from a
        // quoted hh:mm:ss string.
        Assert.Equal(0.5, Find(SettingKeys.BridgesTolerance).Parse(JsonDocument.Parse("0.5").RootElement));
        Assert.Equal(TimeSpan.FromHours(3), Find(SettingKeys.BridgesWindow).Parse(JsonDocument.Parse("\"03:00:00\"").RootElement));
        string Error(string key, string json) =>
            Assert.Throws<SettingValidationException>(() => Find(key).Parse(JsonDocument.Parse(json).RootElement)).Message;
        Assert.Equal("bridges.tolerance: must be <= 0.5", Error(SettingKeys.BridgesTolerance, "0.6"));
        // Messages start with the setting key. A duration written as a bare number is rejected,
        // and so is a zero duration.
        Assert.Equal("bridges.window: expected a Duration value", Error(SettingKeys.BridgesWindow, "3"));
        Assert.Equal("bridges.window: must be a positive duration", Error(SettingKeys.BridgesWindow, "\"00:00:00\""));
        // Chain names are compared ignoring case, so bsc and BSC count as duplicates.
        Assert.Equal("chains.evm.etherscanChains: must not contain duplicates", Error(SettingKeys.EvmEtherscanChains, "[\"bsc\",\"BSC\"]"));
        Assert.Equal("chains.evm.etherscanChains: not EVM chains: ton", Error(SettingKeys.EvmEtherscanChains, "[\"ton\"]"));
        // Only the start of the message is checked, so it may continue after this text.
        Assert.StartsWith("prices.fx.url: 'http://x' must be an https URL", Error(SettingKeys.PricesFxUrl, "\"http://x\""));
        Assert.Equal("chains.alchemy.url: 'https://x/' must contain {network}", Error(SettingKeys.AlchemyUrl, "\"https://x/\""));
        Assert.Equal("report.timeZone: 'Mars/Base' is not a known time zone", Error(SettingKeys.ReportTimeZone, "\"Mars/Base\""));
    }
}

/// <summary>
/// Shares the one ServerFixture instance with every other class in the server collection.
/// </summary>
[Collection(ServerCollection.Name)]
public class ServerRuleTests(ServerFixture server)
{
    [Fact]
    public void Settings_resolve_overrides_then_configured_defaults_and_keep_secrets_from_configuration()
    {
        var settings = server.Factory.Services.GetRequiredService<SettingsService>();
        // The API key comes back as the plain value the fixture stored through api/settings.
        Assert.Equal("test", settings.Get<string>(SettingKeys.AlchemyApiKey));
        Assert.Equal("Europe/Rome", settings.Get<string>(SettingKeys.ReportTimeZone));
        Assert.Equal([], settings.Get<string[]>(SettingKeys.EvmEtherscanChains));
        // Asking for a setting as a type it does not hold throws.
        Assert.Throws<InvalidOperationException>(() => settings.Get<int>(SettingKeys.ReportTimeZone));
        var stored = server.Factory.Services.CreateScope().ServiceProvider.GetRequiredService<Tally.Data.TallyDbContext>()
            .Settings.Single(setting => setting.Key == SettingKeys.AlchemyApiKey);
        // The stored row is flagged secret and does not hold the value as it was given.
        Assert.True(stored.IsSecret && stored.Value != "test");
    }

    /// <summary>
    /// A request whose remote and local addresses match is admitted. A different remote address is
    /// refused, and so is loopback when a CF-Connecting-IP header is present.
    /// </summary>
    [Theory]
    [InlineData("10.0.0.5", "10.0.0.5", false, true)]
    [InlineData("10.0.0.6", "10.0.0.5", false, false)]
    [InlineData("127.0.0.1", "127.0.0.1", true, false)]
    public void Dashboard_admits_local_clients_not_proxied_through_cloudflare(string remote, string local, bool cloudflare, bool admitted)
    {
        var context = new DefaultHttpContext { RequestServices = server.Factory.Services };
        context.Connection.RemoteIpAddress = IPAddress.Parse(remote);
        context.Connection.LocalIpAddress = IPAddress.Parse(local);
        if (cloudflare) context.Request.Headers["CF-Connecting-IP"] = "203.0.113.9";
        var dashboard = new AspNetCoreDashboardContext(server.Factory.Services.GetRequiredService<JobStorage>(), new DashboardOptions(), context);
        Assert.Equal(admitted, new LocalDashboardAuthorizationFilter().Authorize(dashboard));
    }
}
