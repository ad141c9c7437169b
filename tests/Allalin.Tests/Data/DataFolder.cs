using Allalin.Core;
using Allalin.Data;
using Allalin.UI;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>
/// The tests that change the process's environment (ALLALIN_APP_DATA_DIR, ALLALIN_CREDENTIAL_STORE), so none
/// of them runs beside another test. Every collection that does so disables parallelization likewise.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataCollection
{
    public const string Name = "Data";
}

/// <summary>
/// A temporary ALLALIN_APP_DATA_DIR with its database made as the program makes it at start: the
/// context factory AppServices registers, then AppDatabase.Migrate.
/// </summary>
public sealed class DataFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable);

    public DataFolder()
    {
        Path = Directory.CreateTempSubdirectory("allalin-data-").FullName;
        Environment.SetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable, Path);
        Services = Start();
        Contexts = Services.GetRequiredService<IDbContextFactory<AppDbContext>>();
    }

    public string Path { get; }

    public ServiceProvider Services { get; private set; }

    public IDbContextFactory<AppDbContext> Contexts { get; private set; }

    /// <summary>What one start of the program does with the data folder.</summary>
    public static ServiceProvider Start()
    {
        var services = new ServiceCollection();
        services.AddDbContextFactory<AppDbContext>(options => options.UseAllalinSqlite(), ServiceLifetime.Singleton);
        var provider = services.BuildServiceProvider();
        AppDatabase.Migrate(provider);
        return provider;
    }

    /// <summary>Stops and starts again on the same folder.</summary>
    public void Restart()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        Services = Start();
        Contexts = Services.GetRequiredService<IDbContextFactory<AppDbContext>>();
    }

    /// <summary>The one Workspace the Free plan allows, holding <paramref name="connections"/>.</summary>
    public async Task<(Guid Workspace, Connection[] Connections)> WorkspaceWithAsync(params Connection[] connections)
    {
        var repository = new ConnectionRepository(Contexts);
        var workspace = await repository.AddWorkspaceAsync("Work");
        foreach (var connection in connections)
        {
            await repository.AddConnectionAsync(workspace, connection);
        }

        return (workspace, connections);
    }

    public static Connection Sftp(string root = "/srv") => Connection.Create(ProviderType.Sftp, "vault:sftp", root);

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable, _previous);
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
            // A write the test did not wait for (a log line, a pane's last action) can land while the
            // folder is being removed; it is removed again once that has settled.
            Thread.Sleep(500);
            Directory.Delete(Path, recursive: true);
        }
    }
}

/// <summary>A clock the test moves by hand.</summary>
public sealed class ManualClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}
