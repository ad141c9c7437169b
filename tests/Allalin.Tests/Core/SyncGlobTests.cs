using Allalin.Core;
using Xunit;

namespace Allalin.Tests.Core;

public class SyncGlobTests
{
    [Theory]
    [InlineData("*.iso", "a/b/disk.ISO", false, true)]
    [InlineData("build/", "src/build", false, false)]
    [InlineData("build/", "src/build", true, true)]
    [InlineData("/assets", "x/assets", true, false)]
    [InlineData("logs/**/debug.log", "logs/a/b/debug.log", false, true)]
    public void Matches_like_gitignore(string pattern, string path, bool isFolder, bool expected)
    {
        var glob = SyncGlob.Parse(pattern);

        Assert.Equal(expected, glob.Matches(path.Split('/'), isFolder));
    }

    [Theory]
    [InlineData("  ")]
    [InlineData("a/../b")]
    [InlineData("[abc")]
    public void Unusable_patterns_are_refused(string pattern)
    {
        Assert.False(SyncGlob.TryParse(pattern, out _, out var problem));
        Assert.NotNull(problem);
    }
}

public class SnippetSafetyTests
{
    [Theory]
    [InlineData("sudo rm -rf /var/tmp/x", true)]
    [InlineData("git push origin main --force", true)]
    [InlineData("ls -la && git status", false)]
    public void Spots_destructive_commands(string command, bool destructive)
    {
        Assert.Equal(destructive, SnippetSafety.LooksDestructive(command));
    }
}
