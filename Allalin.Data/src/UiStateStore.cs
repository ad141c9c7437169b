using Microsoft.EntityFrameworkCore;

namespace Allalin.Data;

/// <summary>
/// Reads and writes the small UI-state table: where a dock sits.
/// </summary>
public class UiStateStore
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public UiStateStore(IDbContextFactory<AppDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);

        _contextFactory = contextFactory;
    }

    /// <summary>Loads every entry under a key prefix, keyed by its key — empty when nothing under the prefix has been saved.</summary>
    /// <remarks>
    /// One query over the whole prefix so the shell reads a dock's placement in a single round
    /// trip.
    /// </remarks>
    public virtual async Task<IReadOnlyDictionary<string, string>> LoadAsync(
        string keyPrefix,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyPrefix);

        await using var context = _contextFactory.CreateDbContext();

        // A direct parameterized read rather than the entity/LINQ path: LIKE treats % and _ in its
        // pattern as wildcards, while substr(Key, 1, length(@prefix)) = @prefix matches on literal
        // characters instead.
        const string sql = """
            SELECT "Key", "Value" FROM "UiState" WHERE substr("Key", 1, length($prefix)) = $prefix;
            """;

        var connection = context.Database.GetDbConnection();
        // The connection may already be open if EF is holding it; this records whether this call
        // has to open it and later close it.
        var openedHere = connection.State != System.Data.ConnectionState.Open;
        if (openedHere)
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;

            var prefixParameter = command.CreateParameter();
            prefixParameter.ParameterName = "$prefix";
            prefixParameter.Value = keyPrefix;
            command.Parameters.Add(prefixParameter);

            // Ordinal comparison matches the byte-for-byte substr test in the SQL, so keys
            // differing only in case stay distinct.
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Assigning by indexer rather than Add means a duplicate key keeps the last row
                // read instead of throwing.
                entries[reader.GetString(0)] = reader.GetString(1);
            }

            return entries;
        }
        finally
        {
            if (openedHere)
            {
                // Only undo an open this call made — EF manages a connection it opened itself.
                await connection.CloseAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>Inserts the row a key does not have yet, or replaces the value a key already has.</summary>
    public virtual async Task SetAsync(
        string key,
        string value,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);

        await using var context = _contextFactory.CreateDbContext();

        // Read-then-write in separate statements: two concurrent callers for one new key can both
        // see null and both insert.
        var existing = await context.UiState.FirstOrDefaultAsync(entry => entry.Key == key, cancellationToken);
        if (existing is null)
        {
            context.UiState.Add(UiStateEntry.Create(key, value));
        }
        else
        {
            existing.SetValue(value);
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes every entry whose key is under <paramref name="keyPrefix"/> and is not among <paramref name="keysToKeep"/> —
    /// one set operation rather than a load, a local comparison, and a remove per key.
    /// </summary>
    /// <remarks>
    /// Empty <paramref name="keysToKeep"/> removes everything under the prefix. The prefix is what keeps a removal from
    /// reaching a key that merely ends the same way.
    /// </remarks>
    public virtual async Task<int> RemoveAllExceptAsync(
        string keyPrefix,
        IReadOnlyCollection<string> keysToKeep,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyPrefix);
        ArgumentNullException.ThrowIfNull(keysToKeep);

        await using var context = _contextFactory.CreateDbContext();

        // ExecuteDeleteAsync runs straight against the database, so the count returned is rows
        // deleted and no tracked entity is touched.
        return await context.UiState
            .Where(entry => entry.Key.StartsWith(keyPrefix) && !keysToKeep.Contains(entry.Key))
            .ExecuteDeleteAsync(cancellationToken);
    }
}
