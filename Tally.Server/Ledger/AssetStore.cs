using Microsoft.EntityFrameworkCore;
using Tally.Chains.Evm;
using Tally.Data;
using Tally.Domain.Chains;
using Tally.Domain.Assets;

namespace Tally.Server.Ledger;

/// <summary>
/// Resolves referenced tokens to metadata, discovering and persisting anything unknown.
/// </summary>
public class AssetStore
{
    /// <summary>The symbol of a placeholder saved for a contract whose metadata is not known yet.</summary>
    public const string PlaceholderSymbol = "?";

    private readonly TallyDbContext _db;

    public AssetStore(TallyDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Persists discovered <see cref="TokenInfo"/> entries not already known, applying
    /// the spam heuristic. Metadata already stored (including user-renamed symbols) is
    /// never overwritten.
    /// </summary>
    public async Task EnsureTokensAsync(
        string chain, IEnumerable<TokenInfo> tokens, CancellationToken cancellationToken)
    {
        // Tokens without a contract address are skipped; the native currency is handled by
        // ResolveAsync instead.
        List<TokenInfo> discovered = tokens.Where(token => !string.IsNullOrEmpty(token.Contract)).ToList();

        if (discovered.Count == 0)
            return;

        List<string> contracts = discovered.Select(token => token.Contract).ToList();

        // Only contracts already stored for this chain are excluded; the same contract on another
        // chain is a separate asset.
        List<Asset> stored = await _db.Assets
            .Where(asset => asset.Chain == chain && contracts.Contains(asset.Contract))
            .ToListAsync(cancellationToken);
        List<string> known = stored.Select(asset => asset.Contract).ToList();

        // A placeholder saved by ResolveAsync is not metadata yet, so it takes the discovered one.
        foreach (Asset placeholder in stored.Where(asset => asset.Symbol == PlaceholderSymbol && asset.Name == asset.Contract))
        {
            TokenInfo token = discovered.First(token => token.Contract == placeholder.Contract);
            placeholder.Symbol = Truncate(token.Symbol, Asset.SymbolMaxLength);
            placeholder.Name = Truncate(token.Name, Asset.NameMaxLength);
            placeholder.Decimals = token.Decimals;
            placeholder.IsSpam |= SpamHeuristic.LooksLikeSpam(token.Symbol, token.Name);
        }

        // Duplicate contracts in one call are each added, since only stored rows are checked.
        foreach (TokenInfo token in discovered.Where(token => !known.Contains(token.Contract)))
            _db.Assets.Add(new Asset
            {
                Chain = chain,
                Contract = token.Contract,
                Symbol = Truncate(token.Symbol, Asset.SymbolMaxLength),
                Name = Truncate(token.Name, Asset.NameMaxLength),
                Decimals = token.Decimals,
                IsSpam = SpamHeuristic.LooksLikeSpam(token.Symbol, token.Name),
            });

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Metadata for each requested contract (native chain currency included under the
    /// key <c>"native"</c>), keyed by contract. Unknown tokens get an unresolved
    /// placeholder (full contract shown as its name) so reports never need special-casing.
    /// </summary>
    public async Task<Dictionary<string, Asset>> ResolveAsync(
        string chain, IEnumerable<string> contracts, CancellationToken cancellationToken)
    {
        // "native" is always included so every result carries the chain's own currency.
        List<string> wanted = contracts.Append("native").Distinct(StringComparer.Ordinal).ToList();

        Dictionary<string, Asset> assets = await _db.Assets
            .Where(asset => asset.Chain == chain && wanted.Contains(asset.Contract))
            .ToDictionaryAsync(asset => asset.Contract, StringComparer.Ordinal, cancellationToken);

        ChainInfo info = ChainCatalog.Get(chain);

        foreach (string contract in wanted.Where(contract => !assets.ContainsKey(contract)))
        {
            Asset placeholder = contract == "native"
                ? new Asset
                {
                    Chain = chain,
                    Contract = contract,
                    Symbol = info.NativeSymbol,
                    Name = info.NativeName,
                    Decimals = info.NativeDecimals,
                }
                : new Asset
                {
                    Chain = chain,
                    Contract = contract,
                    Symbol = PlaceholderSymbol,
                    Name = contract,
                    Decimals = 0,
                };

            // Placeholders are saved, so flows can reference them; EnsureTokensAsync fills them in
            // once their metadata is discovered.
            _db.Assets.Add(placeholder);
            assets[contract] = placeholder;
        }

        await _db.SaveChangesAsync(cancellationToken);

        return assets;
    }

    /// <summary>
    /// Null passes through unchanged; with a length of 50, a 60-character symbol keeps its first 50
    /// characters.
    /// </summary>
    internal static string? Truncate(string? value, int length)
        => value?.Length > length ? value[..length] : value;
}
