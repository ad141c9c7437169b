using Microsoft.EntityFrameworkCore;

namespace Allalin.Data;

/// <summary>
/// Where the database stands against the migrations this build carries.
/// </summary>
public static class MigrationState
{
    /// <summary>Whether a migration this build carries has not been applied to the database yet.</summary>
    public static bool HasPendingMigrations(DbContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return context.Database.GetPendingMigrations().Any();
    }
}
