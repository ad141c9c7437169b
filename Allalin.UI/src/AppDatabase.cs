using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Brings the per-user database up to date on launch.
/// </summary>
public static class AppDatabase
{
    public static void Migrate(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        using var dbContext = services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();

        // Known migration history problems are repaired before Migrate runs.
        MigrationRepairs.Apply(dbContext);

        if (MigrationState.HasPendingMigrations(dbContext))
        {
            dbContext.Database.Migrate();
        }

        // Write-ahead logging is enabled after migrating on every launch, whether or not a
        // migration ran.
        SqliteWriteTuning.EnableWriteAheadLog(dbContext);
    }
}
