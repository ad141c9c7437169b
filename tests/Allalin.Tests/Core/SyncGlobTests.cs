/*
 * Covers three rule sets for paths and snippets. The first is SyncGlob pattern parsing and
 * matching, the second is SnippetRules text cleaning together with SnippetSafety's check for
 * destructive commands, and the third is SyncFilter with the SyncFilterSettings it is built from
 * and stored as. Paths are written as forward-slash strings, and the expected matches follow
 * gitignore conventions.
 */
using Allalin.Core;
using Xunit;

namespace Allalin.Tests.Core;

public class SyncGlobTests
{
    /// <summary>
    /// A name pattern matches at any depth and ignores case, a trailing slash matches folders only,
    /// a leading slash anchors the pattern to the root, and ** spans any number of folders.
    /// </summary>
    [Theory]
    [InlineData("*.iso", "a/b/disk.ISO", false, true)]
    [InlineData("build/", "src/build", false, false)]
    [InlineData("build/", "src/build", true, true)]
    [InlineData("/assets", "x/assets", true, false)]
    [InlineData("logs/**/debug.log", "logs/a/b/debug.log", false, true)]
    public void Matches_like_gitignore(string pattern, string path, bool isFolder, bool expected)
    {
        var glob = SyncGlob.Parse(pattern);

        // Matches takes the path already split into segments, plus whether its last segment is a
        // folder.
        Assert.Equal(expected, glob.Matches(path.Split('/'), isFolder));
    }

    [Theory]
    [InlineData("  ")]
    [InlineData("a/../b")]
    [InlineData("[abc")]
    public void Unusable_patterns_are_refused(string pattern)
    {
        // A blank pattern, a step up to the parent folder and an unclosed bracket must each fail
        // with a problem message rather than throw.
        Assert.False(SyncGlob.TryParse(pattern, out _, out var problem));
        Assert.NotNull(problem);
    }
}

public class SnippetSafetyTests
{
    [Fact]
    public void Names_stay_on_one_line_and_tags_are_cleaned_once()
    {
        Assert.Equal("Deploy", SnippetRules.CleanName("  Deploy "));
        Assert.Throws<ArgumentException>(() => SnippetRules.CleanName("two\nlines"));
        // Windows line endings become \n and trailing spaces and the final line break are dropped.
        Assert.Equal("echo a\necho b", SnippetRules.CleanCommand("echo a\r\necho b  \r\n"));
        // A leading # is stripped, case folds to lower, blanks and a lone # are dropped, and a
        // duplicate keeps the position of its first occurrence.
        Assert.Equal(["ops", "db"], SnippetRules.NormalizeTags(["#ops", "OPS", " db ", "#"]));
        // A list of 21 distinct tags is expected to throw.
        Assert.Throws<ArgumentException>(() => SnippetRules.NormalizeTags(Enumerable.Range(0, 21).Select(i => $"t{i}")));
    }

    [Theory]
    [InlineData("sudo rm -rf /var/tmp/x", true)]
    [InlineData("git push origin main --force", true)]
    [InlineData("ls -la && git status", false)]
    public void Spots_destructive_commands(string command, bool destructive)
    {
        Assert.Equal(destructive, SnippetSafety.LooksDestructive(command));
    }
}

public class SyncFilterTests
{
    [Theory]
    [InlineData("photos/.DS_Store", true)]
    [InlineData("src/node_modules/left-pad/index.js", true)]
    [InlineData("report.docx.allalin-partial", true)]
    [InlineData("photos/cat.jpg", false)]
    public void Leaves_out_what_tools_and_Allalin_leave_behind(string path, bool excluded)
    {
        Assert.Equal(excluded, Allalin.Core.Paths.SyncFilter.Default.ExcludesFile(path));
    }

    [Fact]
    public void Include_patterns_restrict_files_but_never_folders()
    {
        // The filter excludes *.tmp and includes docs/ and *.md, with the built-in exclusions off.
        // A file is kept when it matches an include and no exclude, and the include patterns never
        // exclude a folder.
        var filter = Allalin.Core.Paths.SyncFilter.For(SyncFilterSettings.Create(["*.tmp"], ["docs/", "*.md"], useBuiltInExclusions: false));

        Assert.False(filter.ExcludesFile("docs/guide.pdf"));
        Assert.False(filter.ExcludesFile("README.md"));
        Assert.True(filter.ExcludesFile("src/main.cs"));
        Assert.True(filter.ExcludesFile("docs/draft.tmp"));
        Assert.False(filter.ExcludesFolder("src"));
    }

    [Fact]
    public void Settings_come_back_as_they_were_stored()
    {
        var settings = SyncFilterSettings.Create(["*.bak"], [], useBuiltInExclusions: false)
            .WithBehaviour(SyncDeletionPolicy.ToRemoteOnly, SyncConflictPolicy.KeepNewer, detectRenames: false);

        // The problem text is passed as the assertion message, so a failed parse reports why it
        // failed.
        Assert.True(SyncFilterSettings.TryParse(settings.Serialize(), out var read, out var problem), problem);

        Assert.Equal(["*.bak"], read!.Exclude);
        Assert.False(read.UseBuiltInExclusions);
        Assert.Equal(SyncDeletionPolicy.ToRemoteOnly, read.Deletions);
        Assert.Equal(SyncConflictPolicy.KeepNewer, read.Conflicts);
        Assert.False(read.DetectRenames);
    }

    /// <summary>
    /// Refused in turn are an unknown deletions value, a version other than 1, a record holding
    /// only its version, and text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"version":1,"useBuiltInExclusions":true,"deletions":"sometimes"}""")]
    [InlineData("""{"version":2,"useBuiltInExclusions":true}""")]
    [InlineData("""{"version":1}""")]
    [InlineData("not json")]
    public void Stored_settings_this_version_cannot_read_are_refused(string stored)
    {
        Assert.False(SyncFilterSettings.TryParse(stored, out var settings, out var problem));
        Assert.Null(settings);
        Assert.NotNull(problem);
    }
}
