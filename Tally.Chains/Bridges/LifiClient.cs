using System.Net;
using System.Text.Json;

namespace Tally.Chains.Bridges;

/// <summary>What LI.FI knows of a transfer: its status and, once DONE, where it arrived.</summary>
public sealed record LifiStatus(string? Status, long? ReceivingChainId, string? ReceivingTxHash);

/// <summary>
/// LI.FI (<c>li.quest/v1/status</c>): the state of a cross-chain transfer, looked up by the hash of
/// its sending transaction.
/// </summary>
public class LifiClient(HttpClient _http, string _baseUrl)
{
    /// <summary>
    /// The transfer's status. A transfer LI.FI does not know comes back as NOT_FOUND; any other
    /// failure of the call is a <see cref="ChainProviderException"/>.
    /// </summary>
    public async Task<LifiStatus> GetStatusAsync(string hash, CancellationToken cancellationToken)
    {
        var url = $"{_baseUrl.TrimEnd('/')}/status?txHash={Uri.EscapeDataString(hash)}";
        try
        {
            using var response = await _http.GetAsync(url, cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound) return new LifiStatus("NOT_FOUND", null, null);
            if (!response.IsSuccessStatusCode)
                throw new ChainProviderException($"HTTP {(int)response.StatusCode} from LI.FI status.");
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var root = json.RootElement;
            var receiving = root.TryGetProperty("receiving", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
            return new LifiStatus(
                Text(root, "status"),
                receiving.ValueKind == JsonValueKind.Object && receiving.TryGetProperty("chainId", out var chainId) && chainId.TryGetInt64(out var id) ? id : null,
                Text(receiving, "txHash"));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException
                                   && !cancellationToken.IsCancellationRequested)
        {
            throw new ChainProviderException($"{ex.GetType().Name} calling LI.FI status.", ex);
        }
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
