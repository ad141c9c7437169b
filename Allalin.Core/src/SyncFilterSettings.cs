using System.Text.Json.Serialization;

namespace Allalin.Core;

/// <summary>
/// What is to travel, and what is to stay behind.
/// </summary>
public sealed class SyncFilterSettings
{
    /// <summary>The most patterns one list may hold.</summary>
    public const int MaximumPatterns = 200;

    /// <summary>Version 1 of the stored form.</summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// No validation happens here. Every caller passes lists that TryClean has already cleaned, or
    /// lists taken from an existing instance.
    /// </summary>
    private SyncFilterSettings(IReadOnlyList<string> exclude,
        IReadOnlyList<string> include,
        bool useBuiltInExclusions,
        SyncDeletionPolicy deletions = SyncDeletionPolicy.BothWays,
        SyncConflictPolicy conflicts = SyncConflictPolicy.Ask,
        bool detectRenames = true)
    {
        Exclude = exclude;
        Include = include;
        UseBuiltInExclusions = useBuiltInExclusions;
        Deletions = deletions;
        Conflicts = conflicts;
        DetectRenames = detectRenames;
    }

    /// <summary>Deletions must travel both ways to keep the two sides the same set</summary>
    public SyncDeletionPolicy Deletions { get; }

    /// <summary>When the two sides disagree about the same path</summary>
    public SyncConflictPolicy Conflicts { get; }

    /// <summary>Follow a moved file down the wire rather than sending it again</summary>
    public bool DetectRenames { get; }

    /// <summary>The sync defaults, which almost every pair wants.</summary>
    public static SyncFilterSettings Default { get; } = new(Array.Empty<string>(), Array.Empty<string>(), true);

    /// <summary><c>True</c> when the pair is still behaving as Allalin always behaved</summary>
    public bool HasDefaultBehaviour => Deletions == SyncDeletionPolicy.BothWays
                                    && Conflicts == SyncConflictPolicy.Ask
                                    && DetectRenames;

    /// <summary>The same filters, but applied with other behaviour</summary>
    /// <param name="deletions">Deletions must travel both ways to keep the two sides the same set</param>
    /// <param name="conflicts">When the two sides disagree about the same path</param>
    /// <param name="detectRenames">Follow a moved file down the wire rather than sending it again</param>
    /// <returns>A new value; this one does not change</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="deletions"/> or <paramref name="conflicts"/> is not one Allalin knows about</exception>
    public SyncFilterSettings WithBehaviour(SyncDeletionPolicy deletions,
        SyncConflictPolicy conflicts,
        bool detectRenames)
    {
        // Unknown is a defined member, so IsDefined alone would let it through. Casting an
        // out-of-range number to the enum is caught by IsDefined.
        if (deletions == SyncDeletionPolicy.Unknown || !Enum.IsDefined(deletions))
            throw new ArgumentOutOfRangeException(nameof(deletions), deletions,
                "A deletion policy must be one Allalin knows.");

        if (conflicts == SyncConflictPolicy.Unknown || !Enum.IsDefined(conflicts))
            throw new ArgumentOutOfRangeException(nameof(conflicts), conflicts,
                "A conflict policy must be one Allalin knows.");

        // The existing pattern lists are shared with the new value, not copied, which is fine
        // because neither instance exposes a way to change them.
        return new SyncFilterSettings(Exclude, Include, UseBuiltInExclusions, deletions, conflicts, detectRenames);
    }

    /// <summary>Patterns for items that are never to travel, in the written form.</summary>
    public IReadOnlyList<string> Exclude { get; }

    /// <summary>
    /// Patterns for the items sync is restricted to, in the written form.
    /// </summary>
    public IReadOnlyList<string> Include { get; }

    /// <summary>
    /// <c>true</c> to drop what sync neither wants nor can safely have: its own staging area,
    /// symbolic links, and the names Windows will not accept. Recommended, and on by default.
    /// </summary>
    public bool UseBuiltInExclusions { get; }

    /// <summary>
    /// <c>true</c> when every item is in play. This is the common case, and the one whose on-disk form
    /// Allalin wrote before filters existed, so it stores nothing at all.
    /// </summary>
    public bool IsDefault => Exclude.Count == 0
                          && Include.Count == 0
                          && UseBuiltInExclusions
                          && HasDefaultBehaviour;

    #region Creating

    /// <summary>Filters built from the list boxes the sync page shows, doing sync's own defaults.</summary>
    /// <param name="exclude">Lines of patterns for items that are never to travel.</param>
    /// <param name="include">Lines of patterns to restrict sync to.</param>
    /// <param name="useBuiltInExclusions">
    /// <c>true</c> to drop the staging area, symbolic links and the names Windows will not accept.
    /// Recommended, and on by default.
    /// </param>
    /// <param name="deletions">Deletions must travel both ways to keep the two sides the same set</param>
    /// <param name="conflicts">When the two sides disagree about the same path</param>
    /// <param name="detectRenames">Follow a moved file down the wire rather than sending it again</param>
    /// <returns>The filters that were built.</returns>
    /// <exception cref="ArgumentException">One or more of the lines is not a pattern Allalin will accept</exception>
    public static SyncFilterSettings Create(IEnumerable<string> exclude,
        IEnumerable<string> include,
        bool useBuiltInExclusions = true,
        SyncDeletionPolicy deletions = SyncDeletionPolicy.BothWays,
        SyncConflictPolicy conflicts = SyncConflictPolicy.Ask,
        bool detectRenames = true)
    {
        if (!TryCreate(exclude, include, useBuiltInExclusions, out SyncFilterSettings? settings, out string? problem))
            throw new ArgumentException(problem);

        // TryCreate always builds with default behaviour. The requested policies are applied
        // afterwards so that WithBehaviour validates them, and an invalid policy throws
        // ArgumentOutOfRangeException rather than ArgumentException.
        return settings!.WithBehaviour(deletions, conflicts, detectRenames);
    }

    /// <summary>As <see cref="Create"/> but hands the caller a sentence to show the user instead of failing.</summary>
    /// <param name="problem">What is wrong with the pattern that was given; check this before <paramref name="settings"/>.</param>
    public static bool TryCreate(IEnumerable<string> exclude,
        IEnumerable<string> include,
        bool useBuiltInExclusions,
        out SyncFilterSettings? settings,
        out string? problem)
    {
        // On failure, settings is always null, so callers can rely on it only when the method
        // returns true.
        settings = null;

        // This short-circuits. If the exclude list fails, the include list is never checked, and
        // problem describes only the first failure.
        if (!TryClean(exclude, out List<string> cleanedExclude, out problem) ||
            !TryClean(include, out List<string> cleanedInclude, out problem))
            return false;

        // The behaviour is left at the constructor defaults. Only Create and TryParse apply other
        // behaviour.
        settings = new SyncFilterSettings(cleanedExclude, cleanedInclude, useBuiltInExclusions);
        return true;
    }

    /// <summary>One pattern per line of <paramref name="text"/>, without the blank lines and <c>#</c> comments.</summary>
    /// <remarks>The text is the contents of a plain list box, which is how users type these in.</remarks>
    public static IReadOnlyList<string> SplitLines(string? text) =>
        (text ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .ToList();

    #endregion

    #region On disk

    /// <summary>
    /// The filters in their stored form, or <c>null</c> when there is nothing to store - a connection
    /// nobody has touched keeps the shape it had when Allalin did not know filters existed.
    /// </summary>
    public string? Serialize()
    {
        // Storing nothing for the defaults is what TryParse expects, since it turns null or
        // whitespace back into Default.
        if (IsDefault)
            return null;

        Document document = new()
        {
            Version = FormatVersion,
            Exclude = Exclude.ToList(),
            Include = Include.ToList(),
            UseBuiltInExclusions = UseBuiltInExclusions,
            Deletions = HasDefaultBehaviour ? null : WordOf(Deletions),
            Conflicts = HasDefaultBehaviour ? null : WordOf(Conflicts),
            DetectRenames = HasDefaultBehaviour ? null : DetectRenames
        };
        return System.Text.Json.JsonSerializer.Serialize(document, SyncFilterDocumentContext.Default.Document);
    }

    /// <summary>Reads back the <paramref name="stored"/> filters, or says why they could not be used.</summary>
    /// <remarks>
    /// Nothing at all, as every connection before filters were added wrote, is the defaults rather
    /// than a failure.
    /// </remarks>
    public static bool TryParse(string? stored, out SyncFilterSettings? settings, out string? problem)
    {
        settings = null;
        problem = null;

        // Whitespace counts as nothing stored as well, not as unreadable JSON.
        if (string.IsNullOrWhiteSpace(stored))
        {
            settings = Default;
            return true;
        }

        Document? document;

        try
        {
            // The source-generated context is used, so the shape read is exactly the Document
            // type.
            document = System.Text.Json.JsonSerializer.Deserialize(stored, SyncFilterDocumentContext.Default.Document);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException is caught here. Any other exception from the serializer
            // propagates to the caller.
            problem = "The sync filters stored for this connection cannot be read.";
            return false;
        }

        // A JSON literal null deserializes to a null document and fails here too. Only version 1
        // is accepted, and the built-in-exclusions flag must be stated, because a missing flag
        // cannot be told apart from false.
        if (document is not { Version: FormatVersion, UseBuiltInExclusions: not null })
        {
            problem = "The sync filters stored for this connection are not in a form this version of Allalin understands.";
            return false;
        }

        // A missing Exclude or Include list reaches TryClean as null, which treats it as empty.
        // Only the version and the flag are demanded.
        if (!TryCreate(document.Exclude!, document.Include!, document.UseBuiltInExclusions.Value,
                out settings, out problem))
            return false;

        // A word the reader does not recognise fails the whole parse rather than falling back to a
        // default. Otherwise a document written by a newer writer would be read with quietly
        // changed sync behaviour.
        if (!TryReadDeletions(document.Deletions, out SyncDeletionPolicy deletions) ||
            !TryReadConflicts(document.Conflicts, out SyncConflictPolicy conflicts))
        {
            // Cleared so a caller never receives filters whose behaviour part could not be read.
            settings = null;
            problem = "The sync rules stored for this connection name a deletion or conflict choice this version " +
                      "of Allalin does not know.";
            return false;
        }

        // An absent DetectRenames is the default, true, matching what Serialize leaves out.
        settings = settings!.WithBehaviour(deletions, conflicts, document.DetectRenames ?? true);
        return true;
    }

    #endregion

    #region Behaviour words

    /// <summary>The word a stored policy is written as.</summary>
    public static string WordOf(SyncDeletionPolicy policy) => policy switch
    {
        SyncDeletionPolicy.ToRemoteOnly => "toRemote",
        SyncDeletionPolicy.ToLocalOnly => "toLocal",
        SyncDeletionPolicy.Never => "never",
        _ => "both"
    };

    /// <inheritdoc cref="WordOf(SyncDeletionPolicy)"/>
    public static string WordOf(SyncConflictPolicy policy) => policy switch
    {
        SyncConflictPolicy.KeepBoth => "keepBoth",
        SyncConflictPolicy.KeepNewer => "keepNewer",
        SyncConflictPolicy.KeepLocal => "keepLocal",
        SyncConflictPolicy.KeepRemote => "keepRemote",
        _ => "ask"
    };

    private static bool TryReadDeletions(string? word, out SyncDeletionPolicy policy)
    {
        // Surrounding whitespace is tolerated. Null and blank both mean the default, and an
        // unrecognised word maps to the Unknown value, which the return line treats as failure.
        policy = word?.Trim() switch
        {
            null or "" or "both" => SyncDeletionPolicy.BothWays,
            "toRemote" => SyncDeletionPolicy.ToRemoteOnly,
            "toLocal" => SyncDeletionPolicy.ToLocalOnly,
            "never" => SyncDeletionPolicy.Never,
            _ => SyncDeletionPolicy.Unknown
        };
        return policy != SyncDeletionPolicy.Unknown;
    }

    private static bool TryReadConflicts(string? word, out SyncConflictPolicy policy)
    {
        policy = word?.Trim() switch
        {
            null or "" or "ask" => SyncConflictPolicy.Ask,
            "keepBoth" => SyncConflictPolicy.KeepBoth,
            "keepNewer" => SyncConflictPolicy.KeepNewer,
            "keepLocal" => SyncConflictPolicy.KeepLocal,
            "keepRemote" => SyncConflictPolicy.KeepRemote,
            _ => SyncConflictPolicy.Unknown
        };
        return policy != SyncConflictPolicy.Unknown;
    }

    #endregion

    #region Validation

    private static bool TryClean(IEnumerable<string>? patterns, out List<string> cleaned, out string? problem)
    {
        cleaned = [];
        problem = null;

        foreach (string pattern in patterns ?? Array.Empty<string>())
        {
            // A null entry is an error, while a blank or comment line below is skipped silently.
            if (pattern is null)
            {
                problem = "A pattern must not be blank.";
                return false;
            }

            string trimmed = pattern.Trim();

            // Skipping these here gives the same result whether the caller passed raw list-box
            // lines or the output of SplitLines.
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                continue;

            string? patternProblem = SyncGlob.DescribeProblem(trimmed);

            if (patternProblem is not null)
            {
                problem = $"\"{trimmed}\": {patternProblem}";
                return false;
            }

            // Duplicates are dropped with an ordinal, case-sensitive comparison, so "*.tmp" and
            // "*.TMP" are both kept. The first occurrence fixes the order.
            if (!cleaned.Contains(trimmed, StringComparer.Ordinal))
                cleaned.Add(trimmed);
        }

        // The limit counts distinct patterns after duplicates are removed. For example, 300 lines
        // repeating 150 patterns pass, while 201 distinct patterns fail.
        if (cleaned.Count > MaximumPatterns)
        {
            problem = $"At most {MaximumPatterns} patterns can be given in one list.";
            return false;
        }

        return true;
    }

    #endregion

    /// <summary>
    /// The filters in the form they are stored.
    /// </summary>
    internal sealed class Document
    {
        /// <summary>
        /// Compared against FormatVersion when read, so a document with any other number is refused
        /// rather than guessed at.
        /// </summary>
        public int Version { get; set; }

        /// <remarks>Always present, even when empty, so no reader has to tell a missing list from one with nothing in it.</remarks>
        public List<string>? Exclude { get; set; }

        /// <remarks>Always present, even when empty, so no reader has to tell a missing list from one with nothing in it.</remarks>
        public List<string>? Include { get; set; }

        /// <remarks>
        /// Nullable only so a reader can tell a document that left it out from one that said what it is.
        /// </remarks>
        public bool? UseBuiltInExclusions { get; set; }

        /// <summary>
        /// Left out of the written form when null, so a document with default behaviour carries
        /// only the version, the two lists and the flag.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Deletions { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Conflicts { get; set; }

        /// <remarks>
        /// Nullable only so a reader can tell a document that left it out from one that said what it is.
        /// </remarks>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? DetectRenames { get; set; }
    }
}
