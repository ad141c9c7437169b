using Microsoft.EntityFrameworkCore;

namespace Allalin.Data;

/// <summary>
/// The criteria for <see cref="ActivityLogStore.QueryAsync"/>.
/// </summary>
public sealed record ActivityLogQuery
{
    /// <summary>
    /// The most entries a query returns when its <see cref="Limit"/> is not set.
    /// </summary>
    public const int DefaultLimit = 500;

    /// <summary>
    /// The most entries one query is allowed to materialise, whatever its
    /// <see cref="Limit"/> says.
    /// </summary>
    public const int MaximumLimit = 5000;

    /// <summary>
    /// Empty collections rather than null, so QueryAsync can test Count without a null check; an
    /// initialiser that passes null would make it throw.
    /// </summary>
    private readonly IReadOnlyCollection<ActivityKind> _kinds = [];
    private readonly IReadOnlyCollection<ActivityOutcome> _outcomes = [];
    private readonly Guid? _connectionId;
    private readonly DateTimeOffset? _since;
    private readonly DateTimeOffset? _until;
    private readonly string? _search;
    /// <summary>
    /// Not validated here: QueryAsync caps it at MaximumLimit but passes zero or a negative value
    /// through to Take unchanged.
    /// </summary>
    private readonly int _limit;

    /// <summary>
    /// Initialises a query.
    /// </summary>
    public ActivityLogQuery()
    {
        // The constructor only seeds the limit; a query built with an object initialiser that
        // omits Limit still returns at most 500 entries, not zero.
        _limit = DefaultLimit;
    }

    /// <summary>Gets the criteria that match everything.</summary>
    public static ActivityLogQuery Everything { get; } = new ActivityLogQuery();

    /// <summary>Gets the operation kinds to keep; empty keeps every kind.</summary>
    public IReadOnlyCollection<ActivityKind> Kinds
    {
        get => _kinds;
        init => _kinds = value;
    }

    /// <summary>Gets the outcomes to keep; empty keeps every outcome.</summary>
    public IReadOnlyCollection<ActivityOutcome> Outcomes
    {
        get => _outcomes;
        init => _outcomes = value;
    }

    /// <summary>
    /// Gets the connection to keep. <c>null</c> keeps every connection;
    /// <see cref="Guid.Empty"/> keeps only the entries written before any connection
    /// was opened.
    /// </summary>
    public Guid? ConnectionId
    {
        get => _connectionId;
        init => _connectionId = value;
    }

    /// <summary>Gets the instant entries must be at or after; <c>null</c> keeps them all.</summary>
    public DateTimeOffset? Since
    {
        get => _since;
        init => _since = value;
    }

    /// <summary>Gets the instant entries must be strictly before; <c>null</c> keeps them all.</summary>
    public DateTimeOffset? Until
    {
        get => _until;
        init => _until = value;
    }

    /// <summary>
    /// Gets the text an entry's subject or detail must contain, ignoring case;
    /// <c>null</c> or empty keeps every entry.
    /// </summary>
    public string? Search
    {
        get => _search;
        init => _search = value;
    }

    /// <summary>Gets the most entries to return, newest first.</summary>
    public int Limit
    {
        get => _limit;
        init => _limit = value;
    }
}

/// <summary>
/// Persists and queries <see cref="ActivityLogEntry"/> rows in the local SQLite database,
/// and prunes the oldest of them once the log grows too large.
/// </summary>
/// <remarks>
/// One context per operation and a save after every write: the log is appended from
/// whichever window -- or worker task -- performed the operation. Virtual so a test
/// can substitute it.
/// </remarks>
public class ActivityLogStore
{
    /// <summary>The character <see cref="EscapeLike"/> escapes with.</summary>
    private const char LikeEscape = '\\';

    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    /// <summary>
    /// Initialises a new instance of the <see cref="ActivityLogStore"/> class.
    /// </summary>
    /// <param name="contextFactory">Creates the database context for each operation.</param>
    public ActivityLogStore(IDbContextFactory<AppDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Appends one entry to the log.
    /// </summary>
    /// <param name="entry">The entry; its Id is the primary key.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public virtual async Task AppendAsync(ActivityLogEntry entry, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        await using var context = _contextFactory.CreateDbContext();
        context.ActivityLog.Add(entry);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Gets the entries matching the specified criteria, newest first, with
    /// ties broken by the Id.
    /// </summary>
    /// <param name="query">The criteria.</param>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public virtual async Task<IReadOnlyList<ActivityLogEntry>> QueryAsync(
        ActivityLogQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        await using var context = _contextFactory.CreateDbContext();
        var entries = context.ActivityLog.AsNoTracking();

        if (query.Kinds.Count > 0)
        {
            // Copied to an array so the provider can translate Contains into an IN list over a
            // fixed set of values.
            var kinds = query.Kinds.ToArray();
            entries = entries.Where(entry => kinds.Contains(entry.Kind));
        }

        if (query.Outcomes.Count > 0)
        {
            var outcomes = query.Outcomes.ToArray();
            entries = entries.Where(entry => outcomes.Contains(entry.Outcome));
        }

        switch (query.ConnectionId)
        {
            // Guid.Empty must be tested before the general case, or it would match rows whose
            // ConnectionId equals the empty Guid instead of rows with none at all.
            case { } empty when empty == Guid.Empty:
                entries = entries.Where(entry => entry.ConnectionId == null);
                break;
            case { } connectionId:
                entries = entries.Where(entry => entry.ConnectionId == connectionId);
                break;
        }

        if (query.Since is { } since)
        {
            // Comparing UtcTicks makes offsets irrelevant: 10:00+02:00 and 08:00Z give the same
            // ticks and so the same filter.
            var ticks = since.UtcTicks;
            entries = entries.Where(entry => entry.OccurredAtUtcTicks >= ticks);
        }

        if (query.Until is { } until)
        {
            var ticks = until.UtcTicks;
            entries = entries.Where(entry => entry.OccurredAtUtcTicks < ticks);
        }

        if (string.IsNullOrEmpty(query.Search) is false)
        {
            // The search is escaped before the % wrappers are added, so only these two act as
            // wildcards; "a_b" becomes the pattern %a\_b%.
            var pattern = $"%{EscapeLike(query.Search)}%";
            entries = entries.Where(entry =>
                EF.Functions.Like(entry.Subject, pattern, LikeEscape.ToString())
                || EF.Functions.Like(entry.Message, pattern, LikeEscape.ToString()));
        }

        // The caller's limit, never more than the cap.
        var limit = Math.Min(query.Limit, ActivityLogQuery.MaximumLimit);

        // The Id tie-break gives entries sharing a timestamp a stable order, so the same query
        // returns the same page each time.
        return await entries
            .OrderByDescending(entry => entry.OccurredAtUtcTicks)
            .ThenByDescending(entry => entry.Id)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Gets the number of entries in the log.
    /// </summary>
    /// <param name="cancellationToken">Cancels the operation.</param>
    public virtual async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        return await context.ActivityLog.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes every entry older than <paramref name="olderThan"/>, then every entry past the
    /// newest <paramref name="keepAtMost"/>, so the log stays both current and bounded.
    /// </summary>
    /// <returns>The number of entries removed; never negative.</returns>
    /// <remarks>
    /// Two passes: the first deletes by age in a single statement; the second reads the Ids of
    /// the entries past the newest <paramref name="keepAtMost"/> -- newest by timestamp, ties
    /// broken by Id -- and deletes those.
    /// </remarks>
    public virtual async Task<int> PruneAsync(DateTimeOffset olderThan, int keepAtMost, CancellationToken cancellationToken = default)
    {
        // At least one entry is always kept; zero or less throws before anything is deleted.
        ArgumentOutOfRangeException.ThrowIfLessThan(keepAtMost, 1);

        await using var context = _contextFactory.CreateDbContext();

        var cutoff = olderThan.UtcTicks;
        // The age pass runs first so the count pass ranks only the entries that survive it.
        var removed = await context.ActivityLog
            .Where(entry => entry.OccurredAtUtcTicks < cutoff)
            .ExecuteDeleteAsync(cancellationToken);

        // Skip over the same ordering QueryAsync uses means the entries pruned are exactly those a
        // maximal query would never show. Every overflow Id is read into memory before the delete.
        var overflow = await context.ActivityLog
            .OrderByDescending(entry => entry.OccurredAtUtcTicks)
            .ThenByDescending(entry => entry.Id)
            .Skip(keepAtMost)
            .Select(entry => entry.Id)
            .ToListAsync(cancellationToken);
        // Skipped when nothing overflows, so an empty Contains list is never sent to the database.
        if (overflow.Count > 0)
        {
            removed += await context.ActivityLog
                .Where(entry => overflow.Contains(entry.Id))
                .ExecuteDeleteAsync(cancellationToken);
        }

        return removed;
    }

    /// <summary>
    /// Deletes every entry.
    /// </summary>
    /// <param name="cancellationToken">Cancels the operation.</param>
    /// <returns>The number of entries removed.</returns>
    public virtual async Task<int> ClearAsync(CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        return await context.ActivityLog.ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Escapes the <c>LIKE</c> wildcards in <paramref name="text"/> so it matches itself,
    /// however the user puts it -- a path is full of <c>_</c>, and a search for one path
    /// must not also find its neighbours.
    /// </summary>
    /// <param name="text">The text to match literally.</param>
    internal static string EscapeLike(string text)
    {
        // The escape character itself is doubled first; doing it after the wildcards would double
        // the escapes just added in front of them.
        return text
            .Replace(LikeEscape.ToString(), $"{LikeEscape}{LikeEscape}", StringComparison.Ordinal)
            .Replace("%", $"{LikeEscape}%", StringComparison.Ordinal)
            .Replace("_", $"{LikeEscape}_", StringComparison.Ordinal);
    }
}
