/*
 * Keeps a list of sharing invitations in step with the inbox. LoadAsync merges the inbox's
 * invitations into the existing rows, and the inbox's Changed event posts another load to the UI
 * dispatcher. Each row's accept and decline callbacks run through AnswerAsync, which marks the row
 * busy so a load running at the same time neither updates nor removes it. After Dispose, loads do
 * nothing.
 */
namespace Allalin.UI.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

/// <summary>The invitations paired devices sent this one, each to accept or decline.</summary>
public sealed partial class SharingInvitationsViewModel : ViewModelBase, IDisposable
{
    private readonly SharedConnectionInbox _inbox;
    private readonly ILogger _logger;
    private readonly IUiDispatcher _dispatcher;
    private bool _disposed;

    public SharingInvitationsViewModel(SharedConnectionInbox inbox, ILogger logger, IUiDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(inbox);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _inbox = inbox;
        _logger = logger;
        _dispatcher = dispatcher;
        _inbox.Changed += OnInboxChanged;
        RedrawWhenTheLanguageChanges();
    }

    public static string Title => SharingText.InvitationsTitle;

    public string IntroText => SharingText.InvitationsIntro;

    public string LoadingText => SharingText.InvitationsLoadingText;

    public string NoInvitationsText => SharingText.NoInvitationsText;

    public string InvitationListLabel => SharingText.InvitationsListName;

    public string CloseButtonLabel => SharingText.CloseText;

    public ObservableCollection<SharingInvitationRowViewModel> Invitations { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoInvitations))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoInvitations))]
    public partial string? FailureMessage { get; private set; }

    public bool HasNoInvitations => !IsLoading && FailureMessage is null && Invitations.Count == 0;

    /// <summary>Whether an invitation was accepted while the window was open.</summary>
    public bool HasAccepted { get; private set; }

    /// <summary>Reads the invitations again, keeping the rows of those still listed so their results stay shown.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
            return;
        // The loading indicator shows only on an empty list; a refresh keeps the existing rows on
        // screen.
        IsLoading = Invitations.Count == 0;
        try
        {
            var invitations = await _inbox.ListInvitationsAsync(cancellationToken).ConfigureAwait(true);
            // Read once, so every row in this pass is measured against the same moment.
            var now = _inbox.Now;
            // Drops rows no longer listed unless they are answered or busy, so an accepted
            // invitation that leaves the inbox keeps its row and its result. ToList allows
            // removing while iterating.
            foreach (var gone in Invitations.Where(row => !row.IsAnswered && !row.IsBusy && invitations.All(invitation => invitation.Id != row.Id)).ToList())
                Invitations.Remove(gone);
            foreach (var invitation in invitations)
            {
                // New invitations get a row; listed ones are refreshed unless an answer is in
                // flight for them.
                var row = Invitations.FirstOrDefault(candidate => candidate.Id == invitation.Id);
                if (row is null)
                    Invitations.Add(new SharingInvitationRowViewModel(invitation, now, AcceptAsync, DeclineAsync));
                else if (!row.IsBusy)
                    row.Update(invitation, now);
            }

            // Cleared only after a full merge, so an earlier failure stays shown until a read
            // succeeds.
            FailureMessage = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is left to propagate; any other error is logged and shown instead.
            _logger.LogWarning(ex, "The invitations to shared Connections could not be read");
            FailureMessage = SharingText.InvitationsLoadFailedText;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(HasNoInvitations));
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _inbox.Changed -= OnInboxChanged;
        StopRedrawingWhenTheLanguageChanges();
    }

    private Task AcceptAsync(SharingInvitationRowViewModel row)
        => AnswerAsync(row, SharingText.AcceptingText, id => _inbox.AcceptAsync(id));

    private Task DeclineAsync(SharingInvitationRowViewModel row)
        => AnswerAsync(row, SharingText.DecliningText, id => _inbox.DeclineAsync(id));

    private async Task AnswerAsync(SharingInvitationRowViewModel row, string progress, Func<Guid, Task<SharingInvitationResult>> answer)
    {
        // Stops a second answer, such as a click while the first is still running.
        if (!row.CanAnswer)
            return;
        // While busy, the row is neither updated nor removed by a load.
        row.IsBusy = true;
        row.ShowResult(progress, failed: false);
        SharingInvitationResult result;
        try
        {
            result = await answer(row.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "An invitation to a shared Connection could not be answered");
            // A thrown error becomes a Failed result, so the row still receives one.
            result = SharingInvitationResult.Failed;
        }

        if (result == SharingInvitationResult.Accepted)
            HasAccepted = true;
        row.Finish(result);
    }

    /// <summary>
    /// Posts the reload to the UI dispatcher and discards its task; a load posted before Dispose
    /// stops at the _disposed check.
    /// </summary>
    private void OnInboxChanged(object? sender, EventArgs args) => _dispatcher.Post(() => _ = LoadAsync());
}
