/*
 * Tests SyncLocalPaths against real directories: a temporary sync root and a second temporary
 * directory outside it, reachable from the root through a symbolic link named link. A relative
 * path resolves only when it is well formed and still lands under the root once links are
 * followed; otherwise TryResolve returns null and reports a problem.
 */
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>A path from a sync record is followed only while it stays inside the folder being synced.</summary>
public sealed class SyncLocalPathsTests : IDisposable
{
    /// <summary>
    /// Each test instance creates its own pair of temporary directories and deletes both in
    /// Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("allalin-sync-").FullName;
    private readonly string _outside = Directory.CreateTempSubdirectory("allalin-outside-").FullName;

    /// <summary>
    /// Creating a symbolic link needs the right to do so; where it is missing, construction throws
    /// and every test here fails.
    /// </summary>
    public SyncLocalPathsTests() => Directory.CreateSymbolicLink(Path.Combine(_root, "link"), _outside);

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
        // The outside directory is not under the root, so it is deleted on its own.
        Directory.Delete(_outside, recursive: true);
    }

    /// <summary>
    /// Cases: a nested path resolves; a parent step leaves the root; an empty segment from a
    /// doubled slash is refused; a path through the link ends up outside the root.
    /// </summary>
    [Theory]
    [InlineData("docs/a.txt", true)]
    [InlineData("../a.txt", false)]
    [InlineData("docs//a.txt", false)]
    [InlineData("link/a.txt", false)]
    public void Only_a_path_that_stays_inside_the_synced_folder_resolves(string relativePath, bool resolves)
    {
        var resolved = SyncLocalPaths.TryResolve(_root, relativePath, out var problem);

        // A refused path gives a null result and a non-null problem, and a resolved one the
        // reverse.
        Assert.Equal(resolves, resolved is not null);
        Assert.Equal(resolves, problem is null);
        if (resolves)
        {
            // The result uses platform separators, so docs/a.txt becomes the root joined with docs
            // and a.txt.
            Assert.Equal(Path.Combine(_root, "docs", "a.txt"), resolved);
        }
    }

    [Fact]
    public void The_synced_folder_itself_is_not_safely_inside_it_when_written_with_a_trailing_separator()
    {
        // The root written with a trailing separator does not count as inside the root itself.
        Assert.False(SyncLocalPaths.IsSafelyInside(_root + Path.DirectorySeparatorChar, _root));
    }
}
