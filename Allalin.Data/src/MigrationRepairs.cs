using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Allalin.Data;

/// <summary>
/// Puts right the migration history problems that would make <c>Database.Migrate()</c> fail on a
/// database whose data is sound.
/// </summary>
public static class MigrationRepairs
{
    /// <summary>
    /// A database whose tables were made without a history row for the first migration (made by
    /// <c>EnsureCreated</c>, or migrated under another migration name) would have that migration run
    /// again over tables that are already there. Where every table the first migration creates exists
    /// and the history does not name it, the history records it as applied.
    /// </summary>
    public static void Apply(DbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var migrations = context.GetService<IMigrationsAssembly>();
        var first = migrations.Migrations.FirstOrDefault();
        if (first.Key is null)
        {
            return;
        }

        var history = context.GetService<IHistoryRepository>();
        if (history.Exists() && history.GetAppliedMigrations().Any(row => row.MigrationId == first.Key))
        {
            return;
        }

        var tables = migrations.CreateMigration(first.Value, context.Database.ProviderName!)
            .UpOperations.OfType<CreateTableOperation>()
            .Select(operation => operation.Name)
            .ToList();
        if (tables.Count == 0 || !tables.All(table => TableExists(context, table)))
        {
            return;
        }

        context.Database.ExecuteSqlRaw(history.GetCreateIfNotExistsScript());
        context.Database.ExecuteSqlRaw(history.GetInsertScript(new HistoryRow(first.Key, ProductInfo.GetVersion())));
    }

    private static bool TableExists(DbContext context, string table) =>
        context.Database
            .SqlQuery<int>($"SELECT COUNT(*) AS \"Value\" FROM sqlite_master WHERE type = 'table' AND name = {table}")
            .Single() > 0;
}
