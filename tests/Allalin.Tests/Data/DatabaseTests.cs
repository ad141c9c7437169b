/*
 * Tests the database that each start makes or opens through DataFolder. A fresh folder gets a
 * fully migrated file in write-ahead mode, and an existing file reopens with its rows and a single
 * applied migration. A schema made by EnsureCreated without migration history is repaired and
 * keeps its rows.
 */
using Allalin.Data;
using Allalin.UI;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>The database AppDatabase.Migrate makes or opens at every start.</summary>
[Collection(DataCollection.Name)]
public sealed class DatabaseTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task A_new_data_folder_gets_its_database_in_write_ahead_mode()
    {
        Assert.True(File.Exists(System.IO.Path.Combine(_data.Path, AppDataPaths.DatabaseFileName)));

        await using var context = await _data.Contexts.CreateDbContextAsync();
        Assert.False(MigrationState.HasPendingMigrations(context));
        Assert.Equal(context.Database.GetMigrations(), context.Database.GetAppliedMigrations());
        // EnableWriteAheadLog is expected to return the journal mode now in effect, wal.
        Assert.Equal("wal", SqliteWriteTuning.EnableWriteAheadLog(context));
    }

    [Fact]
    public async Task An_existing_database_opens_unchanged_at_the_next_start()
    {
        var workspace = await new ConnectionRepository(_data.Contexts).AddWorkspaceAsync("Work");

        _data.Restart();

        await using var context = await _data.Contexts.CreateDbContextAsync();
        Assert.Equal(workspace, Assert.Single(await context.Workspaces.ToListAsync()).Id);
        // After the second start the history still holds one entry.
        Assert.Single(context.Database.GetAppliedMigrations());
    }

    [Fact]
    public async Task A_database_whose_tables_have_no_migration_history_is_repaired_and_keeps_its_rows()
    {
        // The schema as EnsureCreated leaves it: every table, no __EFMigrationsHistory.
        _data.Services.Dispose();
        // Clearing the pools leaves no pooled connection holding the file open when it is deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(AppDataPaths.GetDatabasePath());
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(AppDataPaths.GetDatabaseConnectionString()).Options;
        await using (var made = new AppDbContext(options))
        {
            await made.Database.EnsureCreatedAsync();
            made.Workspaces.Add(Allalin.Core.Workspace.Create("Kept"));
            await made.SaveChangesAsync();
        }

        // The restart runs AppDatabase.Migrate on this schema. The row added before must remain,
        // and no migration may be left pending.
        _data.Restart();

        await using var context = await _data.Contexts.CreateDbContextAsync();
        Assert.Equal("Kept", Assert.Single(await context.Workspaces.ToListAsync()).Name);
        Assert.False(MigrationState.HasPendingMigrations(context));
    }
}
