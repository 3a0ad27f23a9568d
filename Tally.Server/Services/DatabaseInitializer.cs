using Microsoft.EntityFrameworkCore;
using Tally.Data;

namespace Tally.Server.Services;

/// <summary>
/// Keeps the embedded SQLite schema in step with the model: applies EF migrations
/// synchronously.
/// </summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// Migrations after which previously wrong data must be reclassified by re-running
    /// the ledger derivation under the new rules.
    /// </summary>
    private static readonly HashSet<string> _reclassifyAfter = ["20261204090000_StakedFlows"];

    /// <returns>Whether newly applied migrations require re-deriving existing data.</returns>
    public static bool Migrate(IServiceProvider services)
    {
        using IServiceScope scope = services.CreateScope();
        ILogger logger = scope.ServiceProvider
            .GetRequiredService<ILoggerFactory>()
            .CreateLogger(typeof(DatabaseInitializer));
        using TallyDbContext db = scope.ServiceProvider.GetRequiredService<TallyDbContext>();

        // Read before migrating, since after Migrate the pending list is empty.
        List<string> pending = [.. db.Database.GetPendingMigrations()];

        if (pending.Count == 0)
        {
            logger.LogInformation(
                "Database up to date ({Count} migrations applied).",
                db.Database.GetAppliedMigrations().Count());

            return false;
        }

        // A fresh database has no existing data to reclassify, so only a database that already had
        // migrations can need it.
        bool wasMigrated = db.Database.GetAppliedMigrations().Any();

        logger.LogInformation(
            "Applying {Count} pending migrations: {Migrations}.",
            pending.Count, string.Join(", ", pending));

        db.Database.Migrate();

        logger.LogInformation("Migrations applied.");

        // True only when at least one of the just-applied migrations is listed in
        // _reclassifyAfter.
        return wasMigrated && pending.Any(_reclassifyAfter.Contains);
    }
}
