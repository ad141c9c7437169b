using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>Persists a user's snippets and the packages that organize them.</summary>
public class SnippetRepository
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public SnippetRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);

        _contextFactory = contextFactory;
    }

    public virtual async Task<SnippetCatalog> LoadAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        // Packages and snippets are read in two queries on one context, each ordered by creation
        // ticks so the listing order stays stable between loads.
        List<SnippetPackage> packages = await context.SnippetPackages
            .AsNoTracking()
            .OrderBy(package => package.CreatedAtUtcTicks)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        List<Snippet> snippets = await context.Snippets
            .AsNoTracking()
            .OrderBy(snippet => snippet.CreatedAtUtcTicks)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return new SnippetCatalog(snippets, packages);
    }

    public virtual async Task AddAsync(Snippet snippet, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snippet);

        await using AppDbContext context = _contextFactory.CreateDbContext();

        // The check runs before Add, so the insert never carries a PackageId that would fail the
        // foreign key and roll back the whole save.
        await DropAMissingPackageAsync(context, snippet, cancellationToken).ConfigureAwait(false);

        context.Snippets.Add(snippet);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Applies <paramref name="change"/> to the snippet with <paramref name="snippetId"/> and saves the result, returning the
    ///     updated snippet — or <see langword="null"/> when no such snippet exists.
    /// </summary>
    public virtual async Task<Snippet?> ChangeAsync(Guid snippetId, Action<Snippet> change, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);

        await using AppDbContext context = _contextFactory.CreateDbContext();

        Snippet? snippet = await context.Snippets
            .FirstOrDefaultAsync(candidate => candidate.Id == snippetId, cancellationToken)
            .ConfigureAwait(false);

        if (snippet is null)
        {
            return null;
        }

        // The caller's change may set a new PackageId, so the package check has to run after it
        // and before the save.
        change(snippet);

        // The check sees only packages already committed. A package added by another writer after
        // this query but before the save can still make the save fail.
        await DropAMissingPackageAsync(context, snippet, cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return snippet;
    }

    /// <returns><see langword="true"/> when a snippet with <paramref name="snippetId"/> existed and was deleted.</returns>
    public virtual async Task<bool> DeleteAsync(Guid snippetId, CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        int removed = await context.Snippets
            .Where(snippet => snippet.Id == snippetId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        return removed > 0;
    }

    public virtual async Task AddPackageAsync(SnippetPackage package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);

        await using AppDbContext context = _contextFactory.CreateDbContext();

        context.SnippetPackages.Add(package);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Renames the package with <paramref name="packageId"/>, returning it; <see langword="null"/> when no such package exists.</summary>
    public virtual async Task<SnippetPackage?> RenamePackageAsync(Guid packageId, string name, CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        SnippetPackage? package = await context.SnippetPackages
            .FirstOrDefaultAsync(candidate => candidate.Id == packageId, cancellationToken)
            .ConfigureAwait(false);

        if (package is null)
        {
            return null;
        }

        package.Rename(name);

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return package;
    }

    /// <remarks>Deleting a package keeps its snippets. They move to no package rather than disappearing with it.</remarks>
    /// <returns><see langword="true"/> when a package with <paramref name="packageId"/> existed and was deleted.</returns>
    public virtual async Task<bool> DeletePackageAsync(Guid packageId, CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        // Unlinking the snippets and deleting the package are two separate statements. The
        // transaction keeps a crash between them from leaving the package deleted while snippets
        // still point at it, and the unlink has to run first so the foreign key holds.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // ExecuteUpdate writes straight to the database, skipping change tracking and any domain
        // method, so the snippets' update stamps are left unchanged.
        await context.Snippets
            .Where(snippet => snippet.PackageId == packageId)
            .ExecuteUpdateAsync(setters => setters.SetProperty(snippet => snippet.PackageId, (Guid?)null), cancellationToken)
            .ConfigureAwait(false);

        int removed = await context.SnippetPackages
            .Where(package => package.Id == packageId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // When no package existed, the unlink touched no rows and the commit is harmless, so false
        // is returned with nothing changed.
        return removed > 0;
    }

    /// <summary>
    ///     A snippet holds on to its package loosely: <see cref="DeletePackageAsync"/> clears the link everywhere else, but a
    ///     snippet can still be carrying a package that is already gone — its sync event arrived after the package's delete
    ///     event did, whichever order the log is applied in. Rather than fail the <c>Snippet.PackageId</c> foreign key — which
    ///     rolls the whole event batch back and poisons every later drain — such a package comes off: an orphaned package is no
    ///     organization at all, so moving the snippet to none is the one right answer.
    /// </summary>
    private static async Task DropAMissingPackageAsync(AppDbContext context, Snippet snippet, CancellationToken cancellationToken)
    {
        // A snippet with no package has nothing to check.
        if (snippet.PackageId is not { } packageId)
        {
            return;
        }

        if (!await context.SnippetPackages.AnyAsync(package => package.Id == packageId, cancellationToken).ConfigureAwait(false))
        {
            // The snippet's own UpdatedAtUtcTicks is reused as the move time so this repair does
            // not make the snippet look newly edited. It is read as a UTC offset.
            snippet.MoveTo(null, new DateTimeOffset(snippet.UpdatedAtUtcTicks, TimeSpan.Zero));
        }
    }
}
