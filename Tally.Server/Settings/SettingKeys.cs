/*
 * Names every runtime setting by a constant key and pairs each key with a definition giving its
 * value type, bounds, secrecy and any extra check. Find resolves a key to its definition through a
 * dictionary built once from All, matching case-sensitively. The private validators are attached
 * as Validate hooks. They only see values that SettingDefinition.Parse has already converted and
 * passed through its standard checks, which is why they cast straight to string or string[].
 */
using Tally.Domain.Chains;

namespace Tally.Server.Settings;

/// <summary>
/// Every runtime-configurable setting. Values themselves live in the database
/// (<see cref="Tally.Domain.Settings.Setting"/>); these definitions only describe them.
/// </summary>
public static class SettingKeys
{
    public const string ReportTimeZone = "report.timeZone";
    public const string AlchemyApiKey = "chains.alchemy.apiKey";
    public const string AlchemyUrl = "chains.alchemy.url";
    public const string EvmConfirmations = "chains.evm.confirmations";
    public const string EvmEtherscanChains = "chains.evm.etherscanChains";
    public const string EtherscanApiKey = "chains.etherscan.apiKey";
    public const string EtherscanUrl = "chains.etherscan.url";
    public const string TonApiKey = "chains.tonapi.apiKey";
    public const string TonApiUrl = "chains.ton.apiUrl";
    public const string BridgesWindow = "bridges.window";
    public const string BridgesTolerance = "bridges.tolerance";
    public const string BridgesLifiUrl = "bridges.lifiUrl";
    public const string PricesDefiLlamaUrl = "prices.defillama.url";
    public const string PricesFxUrl = "prices.fx.url";
    public const string PricesRetryMissingAfter = "prices.retryMissingAfter";

    /// <summary>
    /// Keys must stay unique here: the dictionary below is built from this list during type
    /// initialization, and a repeated key would make that throw on first use of the class.
    /// </summary>
    public static readonly IReadOnlyList<SettingDefinition> All =
    [
        new() { Key = ReportTimeZone, Type = SettingType.String, Validate = ValidateTimeZone },
        // The key is a secret regardless of where it came from — including a value seeded by the deployment
        // configuration, which can never be edited away.
        new() { Key = AlchemyApiKey, Type = SettingType.String, IsSecret = true, IsRequired = true },
        new() { Key = AlchemyUrl, Type = SettingType.String, Validate = ValidateAlchemyUrl },
        new() { Key = EvmConfirmations, Type = SettingType.Integer, Min = 0, Max = 10_000 },
        new() { Key = EtherscanApiKey, Type = SettingType.String, IsSecret = true },
        new() { Key = EtherscanUrl, Type = SettingType.String, Validate = ValidateUrl },
        new() { Key = EvmEtherscanChains, Type = SettingType.StringList, Validate = ValidateEvmChains },
        new() { Key = BridgesWindow, Type = SettingType.Duration },
        new() { Key = BridgesTolerance, Type = SettingType.Number, Min = 0, Max = 0.5 },
        new() { Key = BridgesLifiUrl, Type = SettingType.String, Validate = ValidateUrl },
        new() { Key = PricesDefiLlamaUrl, Type = SettingType.String, Validate = ValidateUrl },
        new() { Key = PricesFxUrl, Type = SettingType.String, Validate = ValidateUrl },
        new() { Key = PricesRetryMissingAfter, Type = SettingType.Duration },
        new() { Key = TonApiKey, Type = SettingType.String, IsSecret = true },
        new() { Key = TonApiUrl, Type = SettingType.String, Validate = ValidateUrl },
    ];

    /// <summary>
    /// Ordinal comparison, so a key differing only in case, such as report.TimeZone, is not found.
    /// </summary>
    private static readonly Dictionary<string, SettingDefinition> _byKey =
        All.ToDictionary(definition => definition.Key, StringComparer.Ordinal);

    /// <summary>
    /// A null key short-circuits to null instead of reaching TryGetValue, which would throw on it.
    /// </summary>
    public static SettingDefinition? Find(string? key) => key is not null && _byKey.TryGetValue(key, out var d) ? d : null;

    /// <summary>
    /// Accepts only ids the host's time-zone data knows, so one value can pass on one machine and
    /// fail on another.
    /// </summary>
    private static string? ValidateTimeZone(object value)
        => TimeZoneInfo.TryFindSystemTimeZoneById((string)value, out _) ? null : $"'{value}' is not a known time zone";

    private static string? ValidateEvmChains(object value)
    {
        // Collects both keys the chain catalog does not know and known chains of another family,
        // reporting them together.
        var unknown = ((string[])value).Where(key => ChainCatalog.Find(key)?.Family is not ChainFamily.Evm).ToList();
        return unknown.Count == 0 ? null : "not EVM chains: " + string.Join(", ", unknown);
    }

    private static string? ValidateAlchemyUrl(object value)
    {
        var url = (string)value;
        if (!url.Contains("{network}"))
        {
            return $"'{url}' must contain {{network}}";
        }
        return ValidateUrl(url.Replace("{network}", "network"));
    }

    private static string? ValidateUrl(object value) =>
        Uri.TryCreate((string)value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.Query)
            ? null
            : $"'{value}' must be an https URL without query string (the key goes in the secret setting)";
}
