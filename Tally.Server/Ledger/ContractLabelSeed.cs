/*
 * Loads a catalog of contract labels from an embedded JSON resource and merges it into the
 * ContractLabels table. Load only reads the catalog and normalizes each address for its chain's
 * family. Apply opens its own service scope and indexes the existing rows by chain and address. It
 * inserts missing entries as seed rows, and refreshes protocol and kind only on rows whose source
 * is still the seed, so labels from any other source are left untouched.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Tally.Domain.Chains;
using Tally.Domain.Labels;
using Tally.Domain.Wallets;
using Tally.Data;

namespace Tally.Server.Ledger;

public static class ContractLabelSeed
{
    /// <summary>
    /// Web defaults read camelCase property names without regard to case, and the converter lets
    /// Kind be given as a camelCase enum name.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private sealed record Catalog(List<Entry> Labels);

    public sealed record Entry(string Chain, string Address, string Protocol, ContractKind Kind);

    public static IReadOnlyList<Entry> Load()
    {
        using var stream = typeof(ContractLabelSeed).Assembly
            .GetManifestResourceStream("Tally.Server.Ledger.contract-labels.json")
            ?? throw new InvalidOperationException("Embedded contract-labels.json not found.");
        var catalog = JsonSerializer.Deserialize<Catalog>(stream, _json);
        // A missing or null label list gives an empty result. A chain not in the ChainCatalog is
        // normalized as Evm, and if Normalize returns null the raw address is kept, only trimmed.
        return (catalog?.Labels ?? [])
            .Select(entry => entry with
            {
                Address = WalletAddresses.Normalize(
                              ChainCatalog.Find(entry.Chain)?.Family ?? ChainFamily.Evm, entry.Address)
                          ?? entry.Address.Trim()
            })
            .ToList();
    }

    public static void Apply(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TallyDbContext>();
        var log = scope.ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(ContractLabelSeed));

        // Keys use the same normalized (Chain, Address) form that Load produces, so lookups match.
        // ToDictionary throws if the table already holds two rows with the same pair.
        var existing = db.ContractLabels.ToDictionary(label => (label.Chain, label.Address));
        var added = 0;
        var updated = 0;

        // Entries whose chain is not in the ChainCatalog are skipped rather than stored.
        foreach (var entry in Load().Where(entry => ChainCatalog.Find(entry.Chain) is not null))
        {
            if (!existing.TryGetValue((entry.Chain, entry.Address), out var row))
            {
                db.ContractLabels.Add(new ContractLabel
                {
                    Chain = entry.Chain,
                    Address = entry.Address,
                    Protocol = entry.Protocol,
                    Kind = entry.Kind,
                    Source = LabelSource.Seed
                });
                added++;
            }
            else if (row.Source == LabelSource.Seed &&
                     (row.Protocol != entry.Protocol || row.Kind != entry.Kind))
            {
                row.Protocol = entry.Protocol;
                row.Kind = entry.Kind;
                updated++;
            }
        }

        // Inserts and updates are written together in one save, and the log line appears only when
        // something changed.
        db.SaveChanges();
        if (added + updated > 0)
            log.LogInformation("Contract labels: {Added} added, {Updated} updated from the catalog.", added, updated);
    }
}
