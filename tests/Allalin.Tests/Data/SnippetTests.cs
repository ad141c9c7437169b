/*
 * Checks SnippetRepository against a per-test database: packages and snippets are added, a use is
 * recorded through ChangeAsync, and LoadAsync returns a catalog holding both packages and
 * snippets. Deleting a package keeps its snippets with their PackageId cleared, and a snippet
 * naming a package that does not exist is stored with no package.
 */
using Allalin.Core;
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>The snippets a user keeps, grouped in packages.</summary>
[Collection(DataCollection.Name)]
public sealed class SnippetTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task Snippets_are_kept_in_packages_used_and_left_ungrouped_when_their_package_goes()
    {
        var snippets = new SnippetRepository(_data.Contexts);
        var package = SnippetPackage.Create("Deploy", Now);
        await snippets.AddPackageAsync(package);
        // Restart is created first, inside the package and tagged ops, so the later checks can
        // show its tags and run count surviving the package's removal.
        var restart = Snippet.Create("Restart", "systemctl restart web", null, null, ["ops"], package.Id, false, Now);
        await snippets.AddAsync(restart);
        // Disk is created one minute later and belongs to no package.
        await snippets.AddAsync(Snippet.Create("Disk", "df -h", null, null, [], null, false, Now.AddMinutes(1)));

        // ChangeAsync applies the delegate to the stored snippet; the recorded use shows later as
        // a RunCount of 1.
        await snippets.ChangeAsync(restart.Id, snippet => snippet.RecordUse(Now.AddHours(1)));
        // DeletePackageAsync returns true when a package was removed.
        Assert.True(await snippets.DeletePackageAsync(package.Id));

        var catalog = await snippets.LoadAsync();
        Assert.Empty(catalog.Packages);
        // Snippets come back in the order they were created, Restart then Disk.
        Assert.Equal(["Restart", "Disk"], catalog.Snippets.Select(snippet => snippet.Name));
        Assert.All(catalog.Snippets, snippet => Assert.Null(snippet.PackageId));
        Assert.Equal(1, catalog.Snippets[0].RunCount);
        Assert.Equal(["ops"], catalog.Snippets[0].Tags);
    }

    [Fact]
    public async Task A_snippet_naming_a_package_that_is_gone_is_stored_without_it()
    {
        var snippets = new SnippetRepository(_data.Contexts);

        // The package id is a new Guid, so no stored package has it.
        await snippets.AddAsync(Snippet.Create("Disk", "df -h", null, null, [], Guid.NewGuid(), false, Now));

        Assert.Null(Assert.Single((await snippets.LoadAsync()).Snippets).PackageId);
    }
}
