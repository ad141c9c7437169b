using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// How deep, and how far ahead of the work, a Sync Session is willing to go,
/// and how it treats deletions and renames.
/// </summary>
public sealed record SyncSessionOptions
{
    /// <summary>
    /// Depth that means "descend into everything". It is the default.
    /// </summary>
    public const int UnlimitedDepth = int.MaxValue;

    /// <summary>
    /// The default ceiling on how many operations one Plan may hold.
    /// </summary>
    public const int DefaultMaxItemsPlanned = 50_000;

    /// <summary>
    /// The constructor does no validation. Only Create, which checks its arguments, and Default,
    /// whose values are fixed, call it.
    /// </summary>
    private SyncSessionOptions(
        bool recursive,
        int maxDepth,
        int maxItemsPlanned,
        ConflictDetectionOptions conflictDetection,
        SyncDeletionPolicy deletions,
        bool detectRenames)
    {
        Deletions = deletions;
        DetectRenames = detectRenames;
        Recursive = recursive;
        MaxDepth = maxDepth;
        MaxItemsPlanned = maxItemsPlanned;
        ConflictDetection = conflictDetection;
    }

    /// <summary>
    /// Whether the Session descends into subfolders at all, or weighs only
    /// what the Cloud holds directly in the folder it was pointed at.
    /// </summary>
    public bool Recursive { get; }

    /// <summary>
    /// How many folders deep below the one the Session was pointed at it will
    /// descend. Zero means the folder itself and none of its subfolders.
    /// </summary>
    public int MaxDepth { get; }

    /// <summary>
    /// How many operations one Plan may hold.
    /// </summary>
    public int MaxItemsPlanned { get; }

    /// <summary>
    /// How the walk decides that a shared path is a Conflict
    /// (<see cref="ConflictDetectionOptions"/>).
    /// </summary>
    public ConflictDetectionOptions ConflictDetection { get; }

    /// <summary>
    /// What a Sync Session does about deletions.
    /// </summary>
    public SyncDeletionPolicy Deletions { get; init; }

    /// <summary>
    /// Whether a deletion and an addition that match are weighed as one move
    /// rather than two unrelated decisions.
    /// </summary>
    public bool DetectRenames { get; init; }

    /// <summary>
    /// Whether deletions are propagated at all — false only when
    /// <see cref="Deletions"/> is <c>Never</c>.
    /// </summary>
    public bool PropagateDeletions => Deletions != SyncDeletionPolicy.Never;

    /// <summary>
    /// How deep the walk should actually go: zero when the Session is not
    /// recursive, whatever <see cref="MaxDepth"/> was set to, and
    /// <see cref="MaxDepth"/> otherwise.
    /// </summary>
    public int EffectiveMaxDepth => Recursive ? MaxDepth : 0;

    /// <summary>
    /// Returns a copy of these options that takes its deletion policy and
    /// rename detection from the given sync rules.
    /// </summary>
    public SyncSessionOptions WithRules(SyncFilterSettings rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // `with` copies every other member unchanged. The copy shares the same ConflictDetection
        // instance.
        return this with { Deletions = rules.Deletions, DetectRenames = rules.DetectRenames };
    }

    /// <summary>
    /// Builds a set of options, refusing the combinations that mean nothing:
    /// a negative depth and room for fewer than one operation.
    /// </summary>
    public static SyncSessionOptions Create(
        bool recursive = true,
        int maxDepth = UnlimitedDepth,
        int maxItemsPlanned = DefaultMaxItemsPlanned,
        ConflictDetectionOptions? conflictDetection = null,
        bool propagateDeletions = true,
        SyncDeletionPolicy? deletions = null,
        bool detectRenames = true)
    {
        // Zero is allowed and means the folder itself only. UnlimitedDepth, int.MaxValue, passes
        // this check.
        if (maxDepth < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDepth), maxDepth,
                "How many folders deep a Sync Session may walk below the one it was pointed at " +
                "must not be negative.");
        }

        // The check has no upper bound beyond int.MaxValue. The default is 50,000.
        if (maxItemsPlanned < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxItemsPlanned), maxItemsPlanned,
                "A Sync Session must be allowed to weigh at least one item.");
        }

        // An explicit policy wins; otherwise the boolean chooses between
        // propagating deletions both ways and never propagating them.
        var policy = deletions ?? (propagateDeletions
            ? SyncDeletionPolicy.BothWays
            : SyncDeletionPolicy.Never);

        // The boolean path always yields a valid policy, so only an explicit deletions value can
        // reach this throw. That is why the parameter named is deletions: an undefined cast or
        // Unknown.
        if (!Enum.IsDefined(policy) || policy == SyncDeletionPolicy.Unknown)
        {
            throw new ArgumentOutOfRangeException(nameof(deletions), policy,
                "A deletion policy must be one Allalin knows.");
        }

        // A null conflict-detection argument falls back to ConflictDetectionOptions.Default, the
        // same value Default uses.
        return new SyncSessionOptions(
            recursive,
            maxDepth,
            maxItemsPlanned,
            conflictDetection ?? ConflictDetectionOptions.Default,
            policy,
            detectRenames);
    }

    /// <summary>
    /// The options a Session uses when nothing else was chosen: recursive,
    /// unlimited depth, the default item limit, default conflict detection,
    /// deletions both ways and renames detected.
    /// </summary>
    public static SyncSessionOptions Default { get; } = new SyncSessionOptions(
        true,
        UnlimitedDepth,
        DefaultMaxItemsPlanned,
        ConflictDetectionOptions.Default,
        SyncDeletionPolicy.BothWays,
        true);
}
