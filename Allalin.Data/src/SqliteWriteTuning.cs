using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Allalin.Data;

/// <summary>
///     Write-path tuning for the local SQLite store, applied where <c>AddAllalinData</c> registers
///     <c>UseSqlite</c> so every app using that extension gets it, not only the ones that know to call
///     <see cref="EnableWriteAheadLog"/> themselves.
/// </summary>
public sealed class SqliteWriteTuning : DbConnectionInterceptor
{
    /// <summary>
    ///     <c>synchronous=NORMAL</c>: commits are fsync'd at WAL checkpoints instead of on every transaction. The database
    ///     stays consistent on a power loss — the very last commits can be rolled back, but never torn. FULL (the SQLite
    ///     default) fsyncs every commit, making every shared event one synchronous disk round trip.
    /// </summary>
    public const string SynchronousPragma = "PRAGMA synchronous=NORMAL;";

    private SqliteWriteTuning()
    {
    }

    /// <remarks>The hot writers are the sync worker and the host, running concurrently by design.</remarks>
    public static string EnableWriteAheadLog(DbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        DbConnection connection = context.Database.GetDbConnection();

        // A connection the caller already opened is left open; only a connection opened here is
        // closed again.
        bool openedHere = connection.State != ConnectionState.Open;
        if (openedHere)
        {
            connection.Open();
        }

        try
        {
            using DbCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA journal_mode=WAL;";

            return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
        }
        finally
        {
            if (openedHere)
            {
                connection.Close();
            }
        }
    }

    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        // synchronous resets on every new connection, so it is set each time a connection opens,
        // including pooled connections being reopened.
        Apply(connection);
    }

    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        Apply(connection);

        return Task.CompletedTask;
    }

    private static void Apply(DbConnection connection)
    {
        // Other providers are skipped, so the interceptor can be registered without checking which
        // database is in use.
        if (connection is not SqliteConnection)
        {
            return;
        }

        using DbCommand command = connection.CreateCommand();
        command.CommandText = SynchronousPragma;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The interceptor keeps no state, so one shared instance serves every context.
    /// </summary>
    public static SqliteWriteTuning Instance { get; } = new();
}
