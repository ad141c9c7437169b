/*
 * A named group with a time-ordered id. Create and Rename both send the name through
 * CleanPackageName, so the only names stored are trimmed, 1 to 60 characters long and free of
 * control characters.
 */
namespace Allalin.Core;

/// <summary>A named group of snippets ("docker", "deploy", ...). Packages never nest.</summary>
public sealed class SnippetPackage
{
    public Guid Id { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public long CreatedAtUtcTicks { get; private set; }

    private SnippetPackage() { }

    public static SnippetPackage Create(string name, DateTimeOffset now)
    {
        var package = new SnippetPackage { Id = Guid.CreateVersion7(), CreatedAtUtcTicks = now.UtcTicks };
        package.Rename(name);
        return package;
    }

    public void Rename(string name) => Name = SnippetRules.CleanPackageName(name);

    public override string ToString() => $"SnippetPackage {{ Id = {Id}, Name = {Name} }}";
}
