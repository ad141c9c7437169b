/*
 * Holds a stored command with its metadata. Create gives it a time-ordered id and creation stamp,
 * then routes through Edit so every field passes the SnippetRules cleaning. Tags are stored as one
 * serialized string and parsed whenever they are read. Duplicate reuses Create, so a copy gets a
 * fresh id, a run count of zero and no last-used stamp.
 */
namespace Allalin.Core;

/// <summary>A named command that can be run in one click.</summary>
public sealed class Snippet
{
    public Guid Id { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string Command { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string? Category { get; private set; }
    public string? SerializedTags { get; private set; }
    /// <summary>
    /// Parsed from SerializedTags on every access; nothing is cached.
    /// </summary>
    public IReadOnlyList<string> Tags => SnippetRules.ParseTags(SerializedTags);
    public Guid? PackageId { get; private set; }
    public bool AlwaysConfirm { get; private set; }
    public int RunCount { get; private set; }
    public long CreatedAtUtcTicks { get; private set; }
    public long UpdatedAtUtcTicks { get; private set; }
    public long? LastUsedAtUtcTicks { get; private set; }

    /// <summary>
    /// Relies on CleanCommand having turned every \r\n and lone \r into \n.
    /// </summary>
    public bool IsMultiline => Command.Contains('\n');

    /// <summary>Whether Run must ask first: anything that looks destructive asks
    /// even when <see cref="AlwaysConfirm"/> was never turned on.</summary>
    public bool RequiresConfirmation => AlwaysConfirm || SnippetSafety.LooksDestructive(Command);

    private Snippet() { }

    public static Snippet Create(
        string name, string command, string? description, string? category,
        IEnumerable<string> tags, Guid? packageId, bool alwaysConfirm, DateTimeOffset now)
    {
        // Version 7 GUIDs are time-ordered, so ids sort roughly by creation time.
        var snippet = new Snippet { Id = Guid.CreateVersion7(), CreatedAtUtcTicks = now.UtcTicks };
        snippet.Edit(name, command, description, category, tags, packageId, alwaysConfirm, now);
        return snippet;
    }

    public void Edit(
        string name, string command, string? description, string? category,
        IEnumerable<string> tags, Guid? packageId, bool alwaysConfirm, DateTimeOffset now)
    {
        // Each SnippetRules clean call throws ArgumentException on invalid input.
        ArgumentNullException.ThrowIfNull(tags);
        Name = SnippetRules.CleanName(name);
        Command = SnippetRules.CleanCommand(command);
        Description = SnippetRules.CleanOptional(description, SnippetRules.MaxDescriptionLength, nameof(description));
        Category = SnippetRules.CleanOptional(category, SnippetRules.MaxCategoryLength, nameof(category));
        SerializedTags = SnippetRules.SerializeTags(tags);
        // Guid.Empty is treated like null, meaning the snippet belongs to no package.
        PackageId = packageId is { } value && value != Guid.Empty ? value : null;
        AlwaysConfirm = alwaysConfirm;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    /// <summary>Moves the snippet into a package, or out of every package when null.</summary>
    public void MoveTo(Guid? packageId, DateTimeOffset now)
    {
        PackageId = packageId is { } value && value != Guid.Empty ? value : null;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    public void RecordUse(DateTimeOffset now)
    {
        // Saturates at int.MaxValue instead of overflowing to a negative count.
        RunCount = RunCount == int.MaxValue ? RunCount : RunCount + 1;
        LastUsedAtUtcTicks = now.UtcTicks;
    }

    /// <summary>A copy under a new name. The run count and the "last run" stamp start over.</summary>
    public Snippet Duplicate(string name, DateTimeOffset now) =>
        Create(name, Command, Description, Category, Tags, PackageId, AlwaysConfirm, now);

    /// <summary>
    /// Shows only the id and name, never the command text.
    /// </summary>
    public override string ToString() => $"Snippet {{ Id = {Id}, Name = {Name} }}";
}
