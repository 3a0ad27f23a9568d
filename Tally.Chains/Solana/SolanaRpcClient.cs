using System.Globalization;
using System.Net.Http.Headers;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tally.Chains.Solana;

/// <summary>Minimal Solana JSON-RPC client. Signatures, transactions and native balance are standard RPC methods any node serves. Staking accounts are not: built-in stake accounts encode no readable owner field, so finding accounts by their withdraw authority is a program-account query (offset 44). SPL tokens go through owner queries against both token programs, with Helius and Quicknode adding fungible metadata. Inflation rewards and epoch schedules come from standard methods as well.</summary>
public class SolanaRpcClient
{
    public const string StakeProgram = "Stake11111111111111111111111111111111111111";
    public const string TokenProgram = "TokenkegQfeZyiNwAJbNbGKPFXCWuBvf9Ss623VQ5DA";
    public const string Token2022Program = "TokenzQdBNbLqP5VEhdkAS6EPFLC1PHnBqCXEpPxuEb";

    public const int PageSize = 1000;
    public const int MultipleAccountsLimit = 100;
    private const int MaxPages = 1000;

    /// <summary>
    /// The gate and the last call time are static, so spacing applies across every instance in the
    /// process, whatever endpoint or interval each was built with.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static DateTime _lastCall = DateTime.MinValue;

    private readonly HttpClient _http;
    private readonly SolanaEndpoint _endpoint;
    private readonly TimeSpan _minInterval;

    public SolanaRpcClient(HttpClient http, SolanaEndpoint endpoint, TimeSpan minInterval)
    {
        _http = http;
        _endpoint = endpoint;
        _minInterval = minInterval;
    }

    /// <summary>Every transaction for an address. Only signatures are paged; the transactions themselves are fetched one at a time, because a parsed transaction is several megabytes for a large operation. An account can carry hundreds of thousands of transactions, and what it occupies at once bounds what it can emit — Helius` getTransactionsForAddress returns full transactions across a thousand signatures in a single call, which is exactly the load removed.</summary>
    public async Task<IReadOnlyList<JsonElement>> GetTransactionsAsync(string address, string? until, CancellationToken cancellationToken)
    {
        List<string> signatures = [];
        string? before = null;

        for (int page = 0; ; page++)
        {
            if (page >= MaxPages)
                throw new ChainProviderException($"Solana signatures: more than {MaxPages} pages.");

            JsonObject options = new() { ["limit"] = PageSize, ["commitment"] = "finalized" };
            if (before != null) options["before"] = before;
            if (until != null) options["until"] = until;
            JsonElement result = await RpcAsync("getSignaturesForAddress",
                new JsonArray(address, options), cancellationToken);

            List<string> sigs = result.EnumerateArray().Select(item => item.GetProperty("signature").GetString()!).ToList();
            signatures.AddRange(sigs);
            // A short page ends paging. A history that is an exact multiple of PageSize costs one
            // further call that returns an empty page.
            if (sigs.Count < PageSize) break;
            // The next page starts before the oldest signature seen. The until bound is resent on
            // every page so paging stops at that signature.
            before = sigs[^1];
        }

        List<JsonElement> transactions = [];
        foreach (string signature in signatures)
        {
            JsonElement transaction = await RpcAsync("getTransaction", new JsonArray(signature,
                new JsonObject { ["encoding"] = "jsonParsed", ["maxSupportedTransactionVersion"] = 0, ["commitment"] = "finalized" }), cancellationToken);
            // A transaction the node no longer returns comes back as null and is dropped. The list
            // can therefore be shorter than the list of signatures.
            if (transaction.ValueKind == JsonValueKind.Object) transactions.Add(transaction);
        }
        return transactions;
    }

    /// <summary>Addresses of the stake accounts whose withdraw authority is the given address. The query is not retried.</summary>
    public async Task<IReadOnlyList<string>> FindStakeAccountsAsync(string withdrawer, CancellationToken cancellationToken)
    {
        JsonElement result = await RpcAsync("getProgramAccounts", new JsonArray(StakeProgram,
            new JsonObject
            {
                ["encoding"] = "base64",
                ["dataSlice"] = new JsonObject { ["offset"] = 0, ["length"] = 0 },
                ["filters"] = new JsonArray(new JsonObject { ["memcmp"] = new JsonObject { ["offset"] = 44, ["bytes"] = withdrawer } })
            }), cancellationToken, 0);
        return result.EnumerateArray().Select(item => item.GetProperty("pubkey").GetString()!).ToList();
    }

    /// <summary>Parsed account data for stake accounts, batched. Addresses that do not resolve (because the account no longer exists) are skipped.</summary>
    public async Task<IReadOnlyList<StakeAccountInfo>> GetStakeAccountsAsync(IEnumerable<string> addresses, string withdrawer, CancellationToken cancellationToken)
    {
        List<StakeAccountInfo> accounts = [];
        foreach (string[] chunk in addresses.Distinct(StringComparer.Ordinal).Chunk(MultipleAccountsLimit))
        {
            JsonElement result = await RpcAsync("getMultipleAccounts", new JsonArray(
                new JsonArray(chunk.Select(address => (JsonNode)address).ToArray()),
                new JsonObject { ["encoding"] = "jsonParsed", ["commitment"] = "finalized" }), cancellationToken);

            List<JsonElement> values = result.GetProperty("value").EnumerateArray().ToList();
            // Results follow the order of the requested addresses, so index i pairs a value with
            // chunk[i]. The bound on both counts guards against a shorter value array.
            for (int i = 0; i < chunk.Length && i < values.Count; i++)
            {
                JsonElement value = values[i];
                if (value.ValueKind != JsonValueKind.Object) continue;
                // An address that has been closed or reused by another program is skipped, so only
                // live stake accounts are returned.
                if (Text(value, "owner") != StakeProgram) continue;
                if (!value.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Object) continue;
                if (!data.TryGetProperty("parsed", out JsonElement parsed) || !parsed.TryGetProperty("info", out JsonElement info) || info.ValueKind != JsonValueKind.Object) continue;

                // A different withdrawer means the owner queried is the stake or deposit authority, not the withdraw
                // authority the record is about; such an account is not counted towards it.
                string? onWithdrawer = info.TryGetProperty("meta", out JsonElement meta) && meta.TryGetProperty("authorized", out JsonElement authorized)
                    ? Text(authorized, "withdrawer") : null;
                if (onWithdrawer != withdrawer) continue;

                string? validator = null;
                long? activation = null, deactivation = null;
                // An account that was never delegated has no stake section. It is still returned,
                // with null validator and epochs.
                if (info.TryGetProperty("stake", out JsonElement stake) && stake.ValueKind == JsonValueKind.Object && stake.TryGetProperty("delegation", out JsonElement delegation))
                {
                    validator = Text(delegation, "voter");
                    activation = Epoch(delegation, "activationEpoch");
                    deactivation = Epoch(delegation, "deactivationEpoch");
                }
                accounts.Add(new StakeAccountInfo(chunk[i], value.GetProperty("lamports").GetInt64(), validator, activation, deactivation));
            }
        }
        return accounts;
    }

    public async Task<long> GetEpochAsync(CancellationToken cancellationToken)
    {
        JsonElement result = await RpcAsync("getEpochInfo", new JsonArray(), cancellationToken);
        return result.GetProperty("epoch").GetInt64();
    }

    /// <summary>Staking rewards per stake account for one epoch, as the node reports them; accounts without a positive reward are left out.</summary>
    public async Task<IReadOnlyList<InflationReward>> GetInflationRewardsAsync(IReadOnlyList<string> addresses, long epoch, CancellationToken cancellationToken)
    {
        JsonElement result = await RpcAsync("getInflationReward", new JsonArray(
            new JsonArray(addresses.Select(address => (JsonNode)address).ToArray()),
            new JsonObject { ["epoch"] = epoch }), cancellationToken);

        List<InflationReward> rewards = [];
        int index = 0;
        foreach (JsonElement element in result.EnumerateArray())
        {
            // The node answers in the order of the request, one entry per address, with null for
            // an address that had no reward, so the running index stays aligned with the
            // addresses.
            string address = addresses[index++];
            if (element.ValueKind != JsonValueKind.Object) continue;
            long amount = element.GetProperty("amount").GetInt64();
            if (amount <= 0) continue;
            // Commission may be missing or null, and is then recorded as null.
            int? commission = element.TryGetProperty("commission", out JsonElement c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : null;
            rewards.Add(new InflationReward(address, element.GetProperty("epoch").GetInt64(), amount,
                element.GetProperty("postBalance").GetInt64(), element.GetProperty("effectiveSlot").GetInt64(), commission));
        }
        return rewards;
    }

    /// <summary>The time a slot was produced, or null when the node does not record one. Slots from before the network's history on a given node are not recorded.</summary>
    public async Task<DateTime?> GetBlockTimeAsync(long slot, CancellationToken cancellationToken)
    {
        JsonElement result = await RpcAsync("getBlockTime", new JsonArray((JsonNode)slot), cancellationToken);
        // The block time is seconds since the Unix epoch, read as UTC.
        return result.ValueKind == JsonValueKind.Number ? DateTime.UnixEpoch.AddSeconds(result.GetInt64()) : null;
    }

    public async Task<long> GetBalanceAsync(string address, CancellationToken cancellationToken)
    {
        JsonElement result = await RpcAsync("getBalance", new JsonArray((JsonNode)address), cancellationToken);
        return result.GetProperty("value").GetInt64();
    }

    /// <summary>SPL tokens held by the owner across both token programs, with the raw amounts of each mint summed.</summary>
    public async Task<IReadOnlyList<TokenHolding>> GetTokenHoldingsAsync(string owner, CancellationToken cancellationToken)
    {
        Dictionary<string, (BigInteger Amount, int Decimals)> byMint = new(StringComparer.Ordinal);
        foreach (string program in new[] { TokenProgram, Token2022Program })
        {
            JsonElement result = await RpcAsync("getTokenAccountsByOwner", new JsonArray(owner,
                new JsonObject { ["programId"] = program },
                new JsonObject { ["encoding"] = "jsonParsed" }), cancellationToken);

            foreach (JsonElement entry in result.GetProperty("value").EnumerateArray())
            {
                JsonElement info = entry.GetProperty("account").GetProperty("data").GetProperty("parsed").GetProperty("info");
                string mint = info.GetProperty("mint").GetString()!;
                JsonElement amount = info.GetProperty("tokenAmount");
                BigInteger raw = BigInteger.Parse(amount.GetProperty("amount").GetString()!, CultureInfo.InvariantCulture);
                int decimals = amount.GetProperty("decimals").GetInt32();
                // The same mint held in several token accounts, or under both programs, is summed.
                // The decimals of the last account read are kept.
                byMint[mint] = (byMint.GetValueOrDefault(mint).Amount + raw, decimals);
            }
        }
        return byMint.Select(pair => new TokenHolding(pair.Key, pair.Value.Amount, pair.Value.Decimals)).ToList();
    }

    /// <summary>Symbols and names for token mints through DAS <c>getAsset</c>, which both Helius and Quicknode serve; a mint the provider cannot describe is left out, and the caller keeps it by address.</summary>
    public async Task<IReadOnlyList<TokenMetadata>> GetTokenMetadataAsync(IReadOnlyList<string> mints, CancellationToken cancellationToken)
    {
        List<TokenMetadata> list = [];
        foreach (string mint in mints)
        {
            JsonElement result;
            // A failed lookup for one mint is skipped so the rest still resolve. Cancellation is
            // not a ChainProviderException and still stops the loop.
            try { result = await RpcAsync("getAsset", new JsonObject { ["id"] = mint }, cancellationToken); }
            catch (ChainProviderException) { continue; }
            if (result.ValueKind != JsonValueKind.Object) continue;

            string? symbol = null, name = null;
            int? decimals = null;
            if (result.TryGetProperty("content", out JsonElement content) && content.TryGetProperty("metadata", out JsonElement metadata))
            {
                symbol = Text(metadata, "symbol");
                name = Text(metadata, "name");
            }
            if (result.TryGetProperty("token_info", out JsonElement token))
            {
                // The metadata symbol takes precedence; the token_info symbol only fills a missing
                // or blank one.
                symbol ??= Text(token, "symbol");
                decimals = token.TryGetProperty("decimals", out JsonElement d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : null;
            }
            list.Add(new TokenMetadata(mint, symbol, name, decimals));
        }
        return list;
    }

    private async Task<JsonElement> RpcAsync(string method, JsonNode parameters, CancellationToken cancellationToken, int retries = RateLimit.Retries)
    {
        // The id is fixed at 1 because each request carries a single call.
        string body = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters }.ToJsonString();
        using JsonDocument document = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, _endpoint.Url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        }, method, retries, cancellationToken);

        JsonElement root = document.RootElement;
        // A JSON-RPC error can come back with HTTP 200, so it is checked after the status code has
        // passed.
        if (root.TryGetProperty("error", out JsonElement failure))
        {
            string? message = failure.TryGetProperty("message", out JsonElement m) ? m.GetString() : failure.GetRawText();
            throw new ChainProviderException("Solana " + method + ": " + Shorten(message));
        }
        if (!root.TryGetProperty("result", out JsonElement result))
            throw new ChainProviderException("Solana " + method + ": unexpected response " + Describe(root));
        // The result is cloned because the document is disposed when this method returns, and an
        // element taken from it would no longer be readable.
        return result.Clone();
    }

    private async Task<JsonDocument> SendAsync(Func<HttpRequestMessage> request, string what, int retries, CancellationToken cancellationToken)
    {
        for (int attempt = 0; ; attempt++)
        {
            await ThrottleAsync(cancellationToken);
            try
            {
                using HttpRequestMessage requestMessage = request();
                using HttpResponseMessage response = await _http.SendAsync(requestMessage, cancellationToken);
                // On the last allowed attempt a retryable status is not delayed again and falls
                // through to the status check, so it surfaces as an HTTP error. The default of 4
                // retries means up to five requests.
                if (RateLimit.IsRetryable(response.StatusCode) && attempt < retries)
                {
                    await Task.Delay(RateLimit.Delay(attempt, response.Headers.RetryAfter), cancellationToken);
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                    throw new ChainProviderException($"HTTP {(int) response.StatusCode} from Solana {what}.");

                await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            }
            catch (Exception exception) when ((exception is HttpRequestException or JsonException or TaskCanceledException)
                && !cancellationToken.IsCancellationRequested)
            {
                throw new ChainProviderException(exception.GetType().Name + " calling Solana " + what + ".", exception);
            }
        }
    }

    private async Task ThrottleAsync(CancellationToken cancellationToken)
    {
        if (_minInterval <= TimeSpan.Zero) return;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The slot is taken under the gate and stamped after the delay, so callers leave one
            // interval apart in arrival order. With a 200 ms interval and a last call 50 ms ago,
            // the wait is 150 ms.
            TimeSpan wait = _lastCall + _minInterval - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
            _lastCall = DateTime.UtcNow;
        }
        finally { _gate.Release(); }
    }

    private static long? Epoch(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value)) return null;
        string? text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long epoch) ? epoch : null;
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim() : null;

    private static string Describe(JsonElement root) => Shorten(root.GetRawText())!;

    /// <summary>
    /// Long messages are cut to their first 300 characters followed by an ellipsis, so error texts
    /// stay short. Null passes through unchanged.
    /// </summary>
    private static string? Shorten(string? text) => text?.Length > 300 ? text[..300] + "…" : text;
}
