using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// The user's snippets and their packages, published as one readable view.
/// </summary>
/// <remarks>
/// <para>
/// Each change is saved through the repository and then applied to the held view, so every screen that shows a
/// snippet follows the edit.
/// </para>
/// <para>
/// Deleting a package re-reads the whole library instead, because the repository may also have changed the snippets
/// that were in it, and the view must follow.
/// </para>
/// </remarks>
public class SnippetLibrary
{
    private readonly SnippetRepository _repository;
    private readonly ILogger<SnippetLibrary> _logger;
    private readonly TimeProvider _time;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _loading = new(1, 1);

    private IReadOnlyList<Snippet> _snippets = [];
    private IReadOnlyList<SnippetPackage> _packages = [];

    /// <summary>
    /// Creates a library.
    /// </summary>
    public SnippetLibrary(SnippetRepository repository, ILogger<SnippetLibrary> logger, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(logger);

        _repository = repository;
        _logger = logger;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Raised after a change that a screen bound to the library needs to redraw from.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Gets whether the library has been read from disk at least once.
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Gets the user's snippets.
    /// </summary>
    /// <remarks>Reads at any time return the last good view, even while a save is in flight.</remarks>
    public IReadOnlyList<Snippet> Snippets { get { lock (_sync) return _snippets; } }

    /// <summary>
    /// Gets the packages.
    /// </summary>
    public IReadOnlyList<SnippetPackage> Packages { get { lock (_sync) return _packages; } }

    /// <summary>
    /// Gets the snippet with the given id, or <see langword="null"/> when there is none.
    /// </summary>
    public Snippet? Find(Guid snippetId) =>
        Snippets.FirstOrDefault(snippet => snippet.Id == snippetId);

    /// <summary>
    /// Gets the package with the given id, or <see langword="null"/> for no id or a package that does not exist.
    /// </summary>
    public SnippetPackage? FindPackage(Guid? packageId) =>
        packageId is { } id ? Packages.FirstOrDefault(package => package.Id == id) : null;

    /// <summary>
    /// Loads the library from disk, replacing what is held.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The semaphore keeps two loads from overlapping. Without it, a slower, older read could
        // finish last and overwrite a newer view.
        await _loading.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var catalog = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);

            lock (_sync)
            {
                _snippets = catalog.Snippets;
                _packages = catalog.Packages;
                IsLoaded = true;
            }
        }
        finally
        {
            _loading.Release();
        }

        // The event is raised outside the lock and after the semaphore is released, so a handler
        // that reads Snippets or starts another load cannot deadlock.
        RaiseChanged();
    }

    /// <summary>
    /// Saves a new snippet.
    /// </summary>
    public async Task<Snippet> CreateAsync(SnippetDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var snippet = Snippet.Create(
            draft.Name, draft.Command, draft.Description, draft.Category, draft.Tags,
            draft.PackageId, draft.AlwaysConfirm, _time.GetUtcNow());

        // The snippet is saved before it is put in the view. If the save throws, the view never
        // shows a snippet that is not on disk.
        await _repository.AddAsync(snippet, cancellationToken).ConfigureAwait(false);
        Replace(snippet);
        return snippet;
    }

    /// <summary>
    /// Changes an existing snippet, including the package the draft names.
    /// </summary>
    /// <returns>The saved snippet, or <see langword="null"/> when there is no snippet with the given id.</returns>
    public Task<Snippet?> EditAsync(Guid snippetId, SnippetDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // The time is taken once, before the repository call, so the edit is stamped with when it
        // was asked for.
        var when = _time.GetUtcNow();
        return ChangeAsync(snippetId, snippet => snippet.Edit(
            draft.Name, draft.Command, draft.Description, draft.Category, draft.Tags,
            draft.PackageId, draft.AlwaysConfirm, when), cancellationToken);
    }

    /// <summary>
    /// Moves a snippet into a package, or to Recent when <paramref name="packageId"/> is <see langword="null"/>.
    /// </summary>
    /// <returns>The saved snippet, or <see langword="null"/> when there is no snippet with the given id.</returns>
    public Task<Snippet?> MoveAsync(Guid snippetId, Guid? packageId, CancellationToken cancellationToken = default)
    {
        var when = _time.GetUtcNow();
        return ChangeAsync(snippetId, snippet => snippet.MoveTo(packageId, when), cancellationToken);
    }

    /// <summary>
    /// Records that a snippet was used.
    /// </summary>
    /// <remarks>
    /// A failure to record is logged rather than passed on, so recording a use never fails the action that used it.
    /// </remarks>
    public async Task<Snippet?> RecordUseAsync(Guid snippetId, CancellationToken cancellationToken = default)
    {
        var when = _time.GetUtcNow();

        try
        {
            return await ChangeAsync(snippetId, snippet => snippet.RecordUse(when), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "A snippet's use could not be recorded");
            return null;
        }
    }

    /// <summary>
    /// Saves a copy of a snippet alongside it.
    /// </summary>
    /// <returns>The copy, or <see langword="null"/> when there is no snippet with the given id.</returns>
    public async Task<Snippet?> DuplicateAsync(Guid snippetId, CancellationToken cancellationToken = default)
    {
        var original = Find(snippetId);
        if (original is null)
        {
            return null;
        }

        var name = CopyNameFor(original.Name);
        var copy = original.Duplicate(name, _time.GetUtcNow());

        await _repository.AddAsync(copy, cancellationToken).ConfigureAwait(false);
        Replace(copy);
        return copy;
    }

    /// <summary>
    /// Deletes a snippet the user has chosen to delete.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid snippetId, CancellationToken cancellationToken = default)
    {
        var deleted = await _repository.DeleteAsync(snippetId, cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            // The snippet is removed from the view even when the repository reports nothing was
            // deleted, because it is gone from disk either way.
            _snippets = _snippets.Where(snippet => snippet.Id != snippetId).ToList();
        }

        RaiseChanged();
        return deleted;
    }

    /// <summary>
    /// Saves a new package.
    /// </summary>
    public async Task<SnippetPackage> CreatePackageAsync(string name, CancellationToken cancellationToken = default)
    {
        var package = SnippetPackage.Create(name, _time.GetUtcNow());

        await _repository.AddPackageAsync(package, cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            _packages = [.. _packages, package];
        }

        RaiseChanged();
        return package;
    }

    /// <summary>
    /// Renames a package.
    /// </summary>
    /// <returns>The renamed package, or <see langword="null"/> when there is no package with the given id.</returns>
    public async Task<SnippetPackage?> RenamePackageAsync(Guid packageId, string name, CancellationToken cancellationToken = default)
    {
        var renamed = await _repository.RenamePackageAsync(packageId, name, cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            // A null result means the repository has no such package, so it is dropped from the
            // view rather than left showing under its old name.
            _packages = renamed is null
                ? [.. _packages.Where(package => package.Id != packageId)]
                : [.. _packages.Select(package => package.Id == packageId ? renamed : package)];
        }

        RaiseChanged();
        return renamed;
    }

    /// <summary>
    /// Deletes a package the user has chosen to delete.
    /// </summary>
    /// <remarks>
    /// The repository may change the package's snippets as well, so the library is re-read rather than filtered in
    /// place, and no snippet is left naming a package that no longer exists.
    /// </remarks>
    public async Task<bool> DeletePackageAsync(Guid packageId, CancellationToken cancellationToken = default)
    {
        var deleted = await _repository.DeletePackageAsync(packageId, cancellationToken).ConfigureAwait(false);

        // The library is re-read even when nothing was deleted, so the view still matches disk
        // afterwards. The re-read is not guarded by the loading semaphore, so it can overlap a
        // LoadAsync that is in flight.
        var catalog = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            _snippets = catalog.Snippets;
            _packages = catalog.Packages;
        }

        RaiseChanged();
        return deleted;
    }

    /// <summary>
    /// Gets whether a package already uses the given name, ignoring case and surrounding spaces.
    /// </summary>
    /// <param name="except">A package to ignore, which is the one being renamed.</param>
    public bool IsPackageNameTaken(string name, Guid? except = null) =>
        Packages.Any(package => package.Id != except && string.Equals(
            package.Name, name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Gets the name a duplicate is given: the original's name marked as a copy, numbered from 2 upwards when that
    /// name is already used in the library.
    /// </summary>
    private string CopyNameFor(string name)
    {
        // Names are compared the same way package names are, ignoring case in the current culture,
        // so "Deploy (copy)" and "deploy (copy)" count as the same name.
        var taken = Snippets.Select(snippet => snippet.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        var candidate = Clip(name, original => Localized.Format("{0} (copy)", original));
        // Numbering starts at 2 because the unnumbered "(copy)" counts as the first copy. The loop
        // ends once a candidate is not in the taken set, and each number gives a distinct mark
        // that Clip keeps whole.
        for (var copy = 2; taken.Contains(candidate); copy++)
        {
            candidate = Clip(name, original => Localized.Format("{0} (copy {1})", original, copy));
        }

        return candidate;
    }

    /// <summary>
    /// Formats a copy's name within what a name may be long, shortening the original's name rather than the copy
    /// mark so that each numbered candidate stays distinct.
    /// </summary>
    private static string Clip(string name, Func<string, string> format)
    {
        var text = format(name);
        if (text.Length <= 120)
        {
            return text;
        }

        // Shortens the original name by exactly the overflow, so the result fits in 120
        // characters. For example, a 130-character result from a 125-character name keeps 115
        // characters of the name. Trimming trailing spaces can only shorten it further, and
        // Math.Max keeps the cut at zero when the copy mark alone is longer than the overflow.
        var kept = Math.Max(0, name.Length - (text.Length - 120));
        return format(name[..kept].TrimEnd());
    }

    private async Task<Snippet?> ChangeAsync(Guid snippetId, Action<Snippet> change, CancellationToken cancellationToken)
    {
        var updated = await _repository.ChangeAsync(snippetId, change, cancellationToken).ConfigureAwait(false);

        if (updated is null)
        {
            // The repository no longer holds it; drop any stale view of it so a screen reading afterwards does not
            // show a snippet that is gone.
            lock (_sync)
            {
                // The filter builds a new list instead of changing the one in place, so a reader
                // already holding the old list through Snippets never sees it change under it.
                _snippets = _snippets.Where(snippet => snippet.Id != snippetId).ToList();
            }

            RaiseChanged();
            return null;
        }

        Replace(updated);
        return updated;
    }

    private void Replace(Snippet snippet)
    {
        lock (_sync)
        {
            // A snippet the view already holds is swapped in at the same position, so the order
            // stays stable. A snippet it does not hold, such as a new one or a copy, is added at
            // the end.
            _snippets = _snippets.Any(existing => existing.Id == snippet.Id)
                ? [.. _snippets.Select(existing => existing.Id == snippet.Id ? snippet : existing)]
                : [.. _snippets, snippet];
        }

        RaiseChanged();
    }

    private void RaiseChanged()
    {
        try
        {
            // Changed is raised on whatever thread finished the save, because of
            // ConfigureAwait(false). A handler that touches the UI has to marshal to the UI thread
            // itself.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            // A screen that fails to follow a change must not roll back a saved snippet.
            _logger.LogError(exception, "A screen following the snippet library failed to redraw");
        }
    }
}
