/*
 * Keeps the sidebar's Sharing section in step with a SharedResourcesReader. Each load reads both
 * listings at once on pool threads and drops results that a newer load has overtaken. It then
 * rebuilds the two observable lists and finally asks the owners of incoming connections whether
 * they are reachable. Owner view models live in a dictionary across loads, so each load's entries
 * share one owner object and its last answer, and owners who no longer share anything are dropped.
 * The reader's Changed event and a language change each post one coalesced load to the dispatcher,
 * and Dispose unsubscribes and cancels the owner probes.
 */
namespace Allalin.UI.ViewModels;

using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// What the head of the sidebar's Sharing section shows: what other devices share with this one, and what this
/// device shares.
/// </summary>
public sealed partial class SharedResourcesViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// How long an owner's answer is trusted before it is asked again: often enough that a machine which closes to
    /// the menu bar is noticed soon enough, rarely enough that a sidebar full of shares is not a crowd of probes.
    /// </summary>
    public static readonly TimeSpan OwnerCheckInterval = TimeSpan.FromMinutes(1);

    private readonly SharedResourcesReader _reader;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<SharedResourcesViewModel> _logger;
    private readonly SharingInvitationPrompts? _invitations;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Keyed by owner device id and kept across loads, so presence and CheckedAt carry over.
    /// ShowSharedWithMe prunes owners that no longer appear in the listing.
    /// </summary>
    private readonly Dictionary<Guid, SharedOwnerViewModel> _owners = new();
    /// <summary>
    /// Only the owner probes watch this token. The listing reads use the caller's token instead.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Bumped by every load, and only the load still holding the newest number shows its results.
    /// Example: loads 1 and 2 start and load 1 finishes last, so it sees 1 != 2 and shows nothing.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Either 0 or 1. It is 1 while a posted reload has not yet started, so a burst of Changed
    /// events costs one load.
    /// </summary>
    private int _reloadQueued;
    private bool _disposed;

    /// <param name="invitations">
    /// Where waiting offers are reviewed. The section simply offers no review while there is none.
    /// </param>
    /// <param name="clock">Decides when an owner's answer has gone stale; the machine's own one when none is given.</param>
    public SharedResourcesViewModel(
        SharedResourcesReader reader,
        IUiDispatcher dispatcher,
        ILogger<SharedResourcesViewModel> logger,
        SharingInvitationPrompts? invitations = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _reader = reader;
        _dispatcher = dispatcher;
        _logger = logger;
        _invitations = invitations;
        _clock = clock ?? TimeProvider.System;

        // The subscription holds this view model from the reader until Dispose removes it.
        _reader.Changed += OnSharingChanged;
        RedrawWhenTheLanguageChanges();
    }

    public ObservableCollection<SharedWithMeEntryViewModel> SharedWithMe { get; } = new();

    public ObservableCollection<SharedByMeEntryViewModel> SharedByMe { get; } = new();

    /// <summary>Opens the sharing window for the chosen connection.</summary>
    public Func<Guid, Task>? ManageConnection { get; set; }

    /// <summary>Opens the sharing window for the chosen workspace.</summary>
    public Func<Guid, Task>? ManageWorkspace { get; set; }

    /// <summary>Opens a Connection shared with this device in a tab.</summary>
    public Action<ActiveConnection>? OpenConnection { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SharedWithMeToggleName))]
    public partial bool IsSharedWithMeExpanded { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SharedByMeToggleName))]
    public partial bool IsSharedByMeExpanded { get; set; }

    /// <summary>
    /// Offers waiting to be looked at.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(InvitationsWaitingText),
        nameof(InvitationsWaitingCountText),
        nameof(ShowsInvitations),
        nameof(ShowsNothingSharedWithMe),
        nameof(SharedWithMeToggleName))]
    public partial int InvitationsWaiting { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNothingSharedWithMe))]
    public partial string? SharedWithMeFailure { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNothingSharedByMe))]
    public partial string? SharedByMeFailure { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNothingSharedByMe))]
    public partial bool RecipientsUnreadable { get; private set; }

    /// <summary>
    /// Set after the first load that is not overtaken, even if both reads failed, and never
    /// cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNothingSharedWithMe), nameof(ShowsNothingSharedByMe))]
    public partial bool HasLoaded { get; private set; }

    /// <summary>
    /// Counts connections, not entries. Two connections under one workspace plus one loose
    /// connection make two entries but a count of 3.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SharedWithMeCountText))]
    public partial int SharedWithMeCount { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SharedByMeCountText))]
    public partial int SharedByMeCount { get; private set; }

    public string SharedWithMeHeading => SharedResourcesText.SharedWithMeHeading;

    public string SharedByMeHeading => SharedResourcesText.SharedByMeHeading;

    public string SharedWithMeCountText =>
        SharedWithMeCount.ToString(CultureInfo.CurrentCulture);

    public string SharedByMeCountText =>
        SharedByMeCount.ToString(CultureInfo.CurrentCulture);

    public string SharedWithMeListName => SharedResourcesText.SharedWithMeListName;

    public string SharedByMeListName => SharedResourcesText.SharedByMeListName;

    /// <summary>
    /// The heading's accessible name, with the waiting offers when there are any, followed by what activating it does.
    /// </summary>
    public string SharedWithMeToggleName =>
        ShowsInvitations
            ? ToggleNameFor(SharedWithMeHeading + AccessibleNames.Separator + InvitationsWaitingText, IsSharedWithMeExpanded)
            : ToggleNameFor(SharedWithMeHeading, IsSharedWithMeExpanded);

    public string SharedByMeToggleName =>
        ToggleNameFor(SharedByMeHeading, IsSharedByMeExpanded);

    public string NothingSharedWithMeText => SharedResourcesText.NothingSharedWithMeText;

    public string NothingSharedByMeText => SharedResourcesText.NothingSharedByMeText;

    public string RecipientsUnreadableText => SharedResourcesText.RecipientsUnreadableText;

    public string RefreshText => SharedResourcesText.RefreshText;

    public string ReviewText => SharingText.ReviewText;

    public string InvitationsWaitingText => SharedResourcesText.InvitationsWaitingFor(InvitationsWaiting);

    public string InvitationsWaitingCountText =>
        InvitationsWaiting.ToString(CultureInfo.CurrentCulture);

    public bool ShowsInvitations => InvitationsWaiting > 0;

    /// <summary>Whether there is anywhere to forward a person who asks about offers being waiting.</summary>
    public bool CanReviewInvitations => _invitations is not null;

    /// <summary>
    /// Only once at least one listing completed and ended up empty: nothing listed because the listings have not
    /// been read yet is not the same as there being nothing to list.
    /// </summary>
    public bool ShowsNothingSharedWithMe =>
        HasLoaded && SharedWithMeFailure is null && SharedWithMe.Count == 0 && InvitationsWaiting == 0;

    /// <summary>
    /// While recipients are unreadable the list may be incomplete, so the empty text stays hidden.
    /// </summary>
    public bool ShowsNothingSharedByMe =>
        HasLoaded && SharedByMeFailure is null && !RecipientsUnreadable && SharedByMe.Count == 0;

    internal IReadOnlyDictionary<Guid, SharedOwnerViewModel> Owners => _owners;

    [RelayCommand]
    private void ToggleSharedWithMe()
    {
        IsSharedWithMeExpanded = !IsSharedWithMeExpanded;
    }

    [RelayCommand]
    private void ToggleSharedByMe()
    {
        IsSharedByMeExpanded = !IsSharedByMeExpanded;
    }

    [RelayCommand]
    private Task Refresh()
    {
        // A refresh by hand always asks every owner again, however recent the last answer is.
        return LoadAsync(recheckOwners: true);
    }

    [RelayCommand]
    private Task ReviewInvitations()
    {
        // Without prompts the command completes at once and does nothing.
        return _invitations?.ShowInvitationsAsync() ?? Task.CompletedTask;
    }

    /// <param name="recheckOwners">Asks every owner again instead of trusting how recently an answer was heard.</param>
    public async Task LoadAsync(bool recheckOwners = false, CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            return;
        }

        var version = Interlocked.Increment(ref _loadVersion);
        // Both reads run at the same time. Because the token also goes to Task.Run, a token
        // cancelled before a task starts cancels it without reading.
        var withMe = Task.Run(() => _reader.ReadSharedWithMeAsync(cancellationToken), cancellationToken);
        var byMe = Task.Run(() => _reader.ReadSharedByMeAsync(cancellationToken), cancellationToken);

        try
        {
            // WhenAll rethrows only one failure. Each task is checked on its own below, so one
            // failed listing does not hide the other.
            await Task.WhenAll(withMe, byMe);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            // Each task's own outcome is shown below.
        }

        // A newer load has started, or the view model was disposed during the reads, so these
        // results are discarded.
        if (version != Volatile.Read(ref _loadVersion) || _disposed)
        {
            return;
        }

        ShowSharedWithMe(withMe);
        ShowSharedByMe(byMe);
        HasLoaded = true;

        // Runs after the lists are rebuilt, so _owners holds exactly the current owners.
        await CheckOwnersAsync(recheckOwners);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _reader.Changed -= OnSharingChanged;
        StopRedrawingWhenTheLanguageChanges();

        // Reading the token after this throws ObjectDisposedException, which CheckOwnersAsync
        // catches before probing.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Reads the listings again, so that what they show follows the new language.
    /// </summary>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        // Goes through the same coalescing as Changed, so a language change at the same moment as
        // a sharing change reads once.
        QueueReload();
    }

    private void ShowSharedWithMe(Task<SharedWithMe> read)
    {
        // A cancelled read also lands here. The owner dictionary is not pruned on failure, so
        // owners keep their last presence.
        if (!read.IsCompletedSuccessfully)
        {
            // The section emptying itself without a word would say the same thing about a failed read as about
            // nothing existing.
            _logger.LogWarning(read.Exception, "The sidebar could not read which Connections other devices share with this one");

            SharedWithMeFailure = SharedResourcesText.LoadFailedText;
            SharedWithMe.Clear();
            SharedWithMeCount = 0;
            InvitationsWaiting = 0;
            return;
        }

        SharedWithMeFailure = null;
        SharedWithMe.Clear();

        // Grouped by owner, with owners ordered by name. Within an owner, workspace groups come
        // first, then loose connections, each sorted by name. Example: A and B in workspace W plus
        // loose C give the entries W [A, B] and then C.
        var connections = read.Result.Connections;

        // What arrives because somebody shared a whole workspace is grouped under that workspace: per connection it
        // would be the same repeated name over and over, and the workspace itself is never named anywhere else.
        foreach (var group in connections
                     .GroupBy(reference => reference.OwnerDeviceId)
                     .OrderBy(group => OwnerNameOf(group), StringComparer.CurrentCultureIgnoreCase))
        {
            // Reuses the owner's existing view model so its presence survives the rebuild, and
            // refreshes the name.
            var owner = OwnerFor(group.Key, OwnerNameOf(group));

            foreach (var workspaceGroup in group
                         .Where(reference => reference.RemoteWorkspaceId.HasValue)
                         .GroupBy(reference => reference.RemoteWorkspaceId)
                         .OrderBy(WorkspaceNameOf, StringComparer.CurrentCultureIgnoreCase))
            {
                SharedWithMe.Add(new SharedWorkspaceEntryViewModel(
                    WorkspaceNameOf(workspaceGroup),
                    owner,
                    [.. workspaceGroup
                        .OrderBy(reference => reference.Name, StringComparer.CurrentCultureIgnoreCase)
                        .Select(reference => new SharedConnectionEntryViewModel(reference, owner, OpenCommandFor(reference)))]));
            }

            foreach (var reference in group
                         .Where(reference => !reference.RemoteWorkspaceId.HasValue)
                         .OrderBy(reference => reference.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                SharedWithMe.Add(new SharedConnectionEntryViewModel(reference, owner, OpenCommandFor(reference)));
            }
        }

        // ToList takes a copy of the keys first, because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (var id in _owners.Keys.Where(id => connections.All(reference => reference.OwnerDeviceId != id)).ToList())
        {
            _owners.Remove(id);
        }

        SharedWithMeCount = connections.Count;
        InvitationsWaiting = read.Result.InvitationsWaiting;
        // The derived flag depends on SharedWithMe.Count, which raises no property change of its
        // own.
        OnPropertyChanged(nameof(ShowsNothingSharedWithMe));
    }

    private void ShowSharedByMe(Task<SharedByMe> read)
    {
        // Cleared in both paths, so a failure never leaves the previous resources on show.
        SharedByMe.Clear();

        if (!read.IsCompletedSuccessfully)
        {
            _logger.LogWarning(read.Exception, "The sidebar could not read what this device shares");

            SharedByMeFailure = SharedResourcesText.LoadFailedText;
            // Reset so that the failure text stands alone rather than beside an
            // unreadable-recipients note.
            RecipientsUnreadable = false;
            SharedByMeCount = 0;
            return;
        }

        SharedByMeFailure = null;
        RecipientsUnreadable = read.Result.RecipientsUnreadable;

        foreach (var resource in read.Result.Resources)
        {
            // Each entry gets its own command, which captures its resource.
            SharedByMe.Add(new SharedByMeEntryViewModel(
                resource,
                new AsyncRelayCommand(() => ManageAsync(resource)),
                _clock));
        }

        SharedByMeCount = SharedByMe.Count;
        OnPropertyChanged(nameof(ShowsNothingSharedByMe));
    }

    /// <summary>
    /// The ActiveConnection is built when the command runs. If OpenConnection is unset, nothing
    /// happens.
    /// </summary>
    private RelayCommand OpenCommandFor(SharedConnectionReference reference)
        => new(() => OpenConnection?.Invoke(SharedWithMeProviderFactory.ActiveConnectionFor(reference)));

    private async Task ManageAsync(SharedByMeResource resource)
    {
        // Any kind other than Workspace goes to ManageConnection.
        var manage = resource.Kind is SharedResourceKind.Workspace ? ManageWorkspace : ManageConnection;
        if (manage is null)
        {
            return;
        }

        try
        {
            await manage(resource.Id);
        }
        catch (Exception ex)
        {
            // Logged rather than rethrown, so the reload below still runs.
            _logger.LogWarning(ex, "The sharing window for a shared item could not be opened");
        }

        // Reloads whether or not the window opened, so changes made there show up. Owners are
        // asked again only if their answers are stale.
        await LoadAsync();
    }

    private async Task CheckOwnersAsync(bool recheck)
    {
        // When the reader cannot check owners, every owner is shown as Offline and no probe is
        // sent.
        if (!_reader.ChecksOwners)
        {
            foreach (var owner in _owners.Values)
            {
                owner.Presence = OwnerPresence.Offline;
            }

            return;
        }

        var now = _clock.GetUtcNow();
        // An owner is due on a forced recheck, if it was never checked, or if its last check is at
        // least a minute old. Example: checked at 10:00:00, a load at 10:00:45 skips it and one at
        // 10:01:00 probes it.
        var due = _owners.Values
            .Where(owner => recheck || owner.CheckedAt is not { } checkedAt || now - checkedAt >= OwnerCheckInterval)
            .ToList();

        if (due.Count == 0)
        {
            return;
        }

        CancellationToken lifetime;
        try
        {
            lifetime = _lifetime.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        foreach (var owner in due)
        {
            // Stamped before the probe runs, so an overlapping load within the interval does not
            // probe the same owner again.
            owner.CheckedAt = now;
            // Only a forced recheck switches the shown presence to Checking. A routine probe
            // leaves the last answer visible until the new one replaces it.
            if (recheck || owner.Presence == OwnerPresence.Checking)
            {
                owner.Presence = OwnerPresence.Checking;
            }
        }

        // Probes run concurrently on pool threads. Each is cancelled by Dispose, and a cancelled
        // probe leaves that owner's presence as it was.
        await Task.WhenAll(due.Select(async owner =>
        {
            bool reachable;
            try
            {
                reachable = await Task.Run(() => _reader.IsOwnerReachableAsync(owner.DeviceId, lifetime), lifetime);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            owner.Presence = reachable ? OwnerPresence.Online : OwnerPresence.Offline;
        }));
    }

    private SharedOwnerViewModel OwnerFor(Guid deviceId, string name)
    {
        if (_owners.TryGetValue(deviceId, out var existing))
        {
            existing.Name = name;
            return existing;
        }

        var owner = new SharedOwnerViewModel(deviceId, name);
        _owners[deviceId] = owner;
        return owner;
    }

    /// <summary>
    /// Takes the most recently updated reference that has a non-blank owner name. Example: "" at
    /// ticks 5 and "X" at ticks 3 give "X". Without one, NameOrUnnamed gets an empty string.
    /// </summary>
    private static string OwnerNameOf(IEnumerable<SharedConnectionReference> references)
    {
        return DevicePairingText.NameOrUnnamed(references
            .OrderByDescending(reference => reference.UpdatedAtUtcTicks)
            .Select(reference => reference.OwnerName)
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty);
    }

    /// <summary>
    /// Picked the same way as the owner name, falling back to the generic workspace text. It also
    /// serves as the sort key for workspace groups.
    /// </summary>
    private static string WorkspaceNameOf(IEnumerable<SharedConnectionReference> references)
    {
        return references
            .OrderByDescending(reference => reference.UpdatedAtUtcTicks)
            .Select(reference => reference.WorkspaceName)
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? SharedResourcesText.WorkspaceKindText;
    }

    private static string ToggleNameFor(string heading, bool expanded)
    {
        return heading + AccessibleNames.Separator + (expanded ? SharedResourcesText.HideSectionText : SharedResourcesText.ShowSectionText);
    }

    private void OnSharingChanged(object? sender, EventArgs args)
    {
        QueueReload();
    }

    private void QueueReload()
    {
        // Exchange sets the flag and returns its old value. A 1 means a reload is already posted,
        // so this call adds nothing.
        if (_disposed || Interlocked.Exchange(ref _reloadQueued, 1) != 0)
        {
            return;
        }

        _dispatcher.Post(() =>
        {
            // Cleared before the load starts, so a change that arrives during the load queues one
            // more.
            Volatile.Write(ref _reloadQueued, 0);
            _ = LoadAsync();
        });
    }
}
