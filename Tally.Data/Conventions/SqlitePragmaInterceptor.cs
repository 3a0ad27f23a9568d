using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Tally.Data.Conventions;

// Per-connection pragmas: WAL for reader/writer concurrency, busy_timeout for brief lock
// contention.
public class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    /// <summary>
    /// The interceptor holds no state, so this one instance can be shared by every context.
    /// </summary>
    public static readonly SqlitePragmaInterceptor Instance = new();

    /// <summary>
    /// WAL mode is stored in the database file, but busy_timeout applies per connection, so both
    /// statements run on every open. The timeout is in milliseconds.
    /// </summary>
    private const string Pragmas = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        using DbCommand command = connection.CreateCommand();

        command.CommandText = Pragmas;
        command.ExecuteNonQuery();
    }

    public override async Task ConnectionOpenedAsync(
        DbConnection connection,
        ConnectionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        await using DbCommand command = connection.CreateCommand();

        command.CommandText = Pragmas;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
