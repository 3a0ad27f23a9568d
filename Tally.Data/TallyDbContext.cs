/*
 * Opens the ledger's SQLite database. The connection string comes from configuration, or a default
 * file in the app data folder is used, and each entity set is exposed as a property. The model is
 * built from this assembly's configuration classes plus shared conventions. Every DateTime passes
 * through one converter. The data folder is resolved, and created if needed, each time a context
 * is configured.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Tally.Data.Conventions;
using Tally.Domain.Assets;
using Tally.Domain.Balances;
using Tally.Domain.Labels;
using Tally.Domain.Operations;
using Tally.Domain.Prices;
using Tally.Domain.Raw;
using Tally.Domain.Settings;
using Tally.Domain.Staking;
using Tally.Domain.Wallets;

namespace Tally.Data;

/// <summary>
/// The ledger's SQLite database. The connection string comes from ConnectionStrings:Tally and
/// defaults to a file under the app data folder.
/// </summary>
public class TallyDbContext(IConfiguration configuration) : DbContext
{
    /// <summary>
    /// ResolveAppDataPath reads this name as an environment variable.
    /// </summary>
    public const string AppDataPathKey = "AppDataPath";

    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<Price> Prices => Set<Price>();
    public DbSet<ContractLabel> ContractLabels => Set<ContractLabel>();
    public DbSet<Wallet> Wallets => Set<Wallet>();
    public DbSet<WalletChain> WalletChains => Set<WalletChain>();
    public DbSet<Operation> Operations => Set<Operation>();
    public DbSet<OperationFlow> OperationFlows => Set<OperationFlow>();
    public DbSet<OperationLink> OperationLinks => Set<OperationLink>();
    public DbSet<OperationOverride> OperationOverrides => Set<OperationOverride>();
    public DbSet<RawTransaction> RawTransactions => Set<RawTransaction>();
    public DbSet<RawRecord> RawRecords => Set<RawRecord>();
    public DbSet<ChainBalance> ChainBalances => Set<ChainBalance>();
    public DbSet<StakePosition> StakePositions => Set<StakePosition>();
    public DbSet<Setting> Settings => Set<Setting>();

    /// <summary>
    /// Fills <c>{appDataPath}</c> with the folder named by the AppDataPath environment variable,
    /// else the user's local application data folder, creating it when missing; either path
    /// separator may be written.
    /// </summary>
    public static string ResolveAppDataPath(string path)
    {
        var folder = Environment.GetEnvironmentVariable(AppDataPathKey);
        if (string.IsNullOrWhiteSpace(folder))
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Tally");
        Directory.CreateDirectory(folder);
        // Every backslash in the whole string becomes the platform separator, not only the ones
        // after the token. For example, on Linux with the folder /data/Tally, the default becomes
        // Data Source=/data/Tally/tally.db.
        return path.Replace("{appDataPath}", folder).Replace('\\', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// A configured connection string without the token is used as given, apart from the separator
    /// swap. The folder is still created.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) =>
        optionsBuilder
            .UseSqlite(ResolveAppDataPath(configuration.GetConnectionString("Tally") ?? "Data Source={appDataPath}\\tally.db"))
            .AddInterceptors(SqlitePragmaInterceptor.Instance);

    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(TallyDbContext).Assembly);

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Conventions.Add(_ => new EntityConventions());
        // Every DateTime property in the model goes through UtcDateTimeConverter, not only the
        // ones configured explicitly.
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
    }
}
