/*
 * Builds the EVM data provider for a chain. Etherscan is used when the chain has no Alchemy
 * network or is listed in the EvmEtherscanChains setting, and Alchemy is used otherwise. Both
 * providers share the named sync HttpClient and a minimum request interval from configuration,
 * which defaults to 100 ms. A missing API key for the chosen service throws
 * ChainProviderException.
 */
using System.Net.Http;
using Tally.Chains;
using Tally.Chains.Evm;
using Tally.Domain.Chains;
using Tally.Server.Settings;

namespace Tally.Server.Ledger;

public class EvmProviderFactory
{
    /// <summary>
    /// Lowest spacing allowed between Etherscan requests.
    /// </summary>
    private static readonly TimeSpan _etherscanInterval = TimeSpan.FromMilliseconds(250);

    private ISettings _settings;
    private IHttpClientFactory _httpClientFactory;
    private IConfiguration _configuration;

    public EvmProviderFactory(ISettings settings, IHttpClientFactory httpClientFactory, IConfiguration configuration)
        => (_settings, _httpClientFactory, _configuration) = (settings, httpClientFactory, configuration);

    public bool UsesEtherscan(ChainInfo chain)
        => chain.AlchemyNetwork is null ||
           (_settings.Get<string[]>(SettingKeys.EvmEtherscanChains) ?? []).Contains(chain.Key, StringComparer.Ordinal);

    public IEvmProvider Create(ChainInfo chain)
    {
        var http = _httpClientFactory.CreateClient(EvmSyncService.HttpClientName);
        var interval = _configuration.GetValue<TimeSpan>("Chains:MinRequestInterval", TimeSpan.FromMilliseconds(100));

        if (UsesEtherscan(chain))
        {
            var apiKey = _settings.Get<string>(SettingKeys.EtherscanApiKey);
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ChainProviderException($"No Etherscan API key: set chains.etherscan.apiKey ({chain.Name} uses Etherscan).");

            // Etherscan chains must carry an EVM chain id; a null id makes .Value throw.
            var endpoint = new EtherscanEndpoint(_settings.Get<string>(SettingKeys.EtherscanUrl), chain.EvmChainId!.Value, apiKey);
            // A positive interval below 250 ms is raised to 250 ms, so the 100 ms default becomes
            // 250 ms. Zero or negative values, and values of 250 ms or more, pass through
            // unchanged.
            return new EtherscanEvmProvider(new EtherscanClient(http, endpoint, interval > TimeSpan.Zero && interval < _etherscanInterval ? _etherscanInterval : interval));
        }

        var alchemyKey = _settings.Get<string>(SettingKeys.AlchemyApiKey);
        if (string.IsNullOrWhiteSpace(alchemyKey))
            throw new ChainProviderException("No Alchemy API key: set chains.alchemy.apiKey.");

        // The network name replaces {network} in the URL template, and the escaped key is appended
        // directly after it. The template must therefore end where the key belongs.
        var url = _settings.Get<string>(SettingKeys.AlchemyUrl).Replace("{network}", chain.AlchemyNetwork!) + Uri.EscapeDataString(alchemyKey);
        return new AlchemyEvmProvider(new AlchemyClient(http, new AlchemyEndpoint(url), interval));
    }
}
