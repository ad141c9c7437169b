/*
 * Represents one received sharing invitation as a list row whose Accept and Decline commands hand
 * the row to callbacks supplied by the owner. The expiry flag is computed from a caller-given
 * time, not a live clock, and changes only through Update or an Expired result. The commands never
 * set IsBusy themselves. The owner sets IsBusy through its internal setter and reports the outcome
 * with Finish, which clears busy and shows a result text. Final outcomes set IsAnswered, which
 * turns both commands off.
 */
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>One received invitation with its answer controls.</summary>
public sealed class SharingInvitationRowViewModel : ViewModelBase
{
    private readonly Func<SharingInvitationRowViewModel, Task> _accept;
    private readonly Func<SharingInvitationRowViewModel, Task> _decline;
    private SharedConnectionReference _invitation;
    private bool _isExpired;
    private string? _resultText;
    private bool _hasFailed;
    private bool _isBusy;
    private bool _isAnswered;

    public SharingInvitationRowViewModel(
        SharedConnectionReference invitation,
        DateTimeOffset now,
        Func<SharingInvitationRowViewModel, Task> accept,
        Func<SharingInvitationRowViewModel, Task> decline)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        ArgumentNullException.ThrowIfNull(accept);
        ArgumentNullException.ThrowIfNull(decline);

        _invitation = invitation;
        // Expiry is checked once against the supplied time and is not re-evaluated as time passes.
        _isExpired = invitation.IsExpiredAt(now);
        _accept = accept;
        _decline = decline;

        // Accept needs both CanAnswer and a live invitation, but Decline needs only CanAnswer, so
        // an expired invitation can still be dismissed; its labels then switch to the Dismiss
        // texts.
        AcceptCommand = new AsyncRelayCommand(() => _accept(this), () => CanAnswer && !IsExpired);
        DeclineCommand = new AsyncRelayCommand(() => _decline(this), () => CanAnswer);
    }

    public Guid Id => _invitation.Id;
    public string ConnectionName => _invitation.Name;
    public string OwnerName => DevicePairingText.NameOrUnnamed(_invitation.OwnerName);
    public string FromText => SharingText.FromDeviceFor(OwnerName);
    public string ProviderText => ConnectionFieldCatalog.DisplayNameFor(_invitation.ProviderType);
    public SharingPermissions Permissions => _invitation.Permissions;
    public string AccessText => SharingText.AccessSummaryFor(SharingText.AccessDescriptionFor(_invitation.Permissions));

    /// <summary>
    /// The stored ticks are read as UTC (offset zero), converted to local time and formatted with
    /// "g", the current culture's short date plus short time.
    /// </summary>
    public string ExpiryText => IsExpired
        ? SharingText.ExpiredResultText
        : SharingText.ExpiresOnFor(
            new DateTimeOffset(_invitation.ExpiresAtUtcTicks, TimeSpan.Zero).ToLocalTime().ToString(
                "g", System.Globalization.CultureInfo.CurrentCulture));

    public bool IsExpired => _isExpired;
    public string AcceptText => SharingText.AcceptText;
    public string DeclineText => IsExpired ? SharingText.DismissText : SharingText.DeclineText;
    public string AcceptName => SharingText.AcceptNameFor(ConnectionName, OwnerName);
    public string DeclineName => IsExpired
        ? SharingText.DismissNameFor(ConnectionName, OwnerName)
        : SharingText.DeclineNameFor(ConnectionName, OwnerName);

    public IAsyncRelayCommand AcceptCommand { get; }
    public IAsyncRelayCommand DeclineCommand { get; }
    public bool CanAnswer => !IsBusy && !IsAnswered;
    /// <summary>
    /// Changing IsAnswered or IsBusy also raises CanAnswer and re-queries both commands, so bound
    /// buttons enable or disable at once.
    /// </summary>
    public bool IsAnswered { get => _isAnswered; private set { if (SetProperty(ref _isAnswered, value)) { OnPropertyChanged(nameof(CanAnswer)); NotifyCommands(); } } }
    public string? ResultText { get => _resultText; private set { if (SetProperty(ref _resultText, value)) { OnPropertyChanged(nameof(HasResult)); } } }
    public bool HasResult => ResultText is not null;
    public bool HasFailed { get => _hasFailed; private set => SetProperty(ref _hasFailed, value); }
    /// <summary>
    /// The setter is internal because the commands do not mark the row busy; the owner sets it, and
    /// Finish clears it.
    /// </summary>
    public bool IsBusy { get => _isBusy; internal set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(CanAnswer)); NotifyCommands(); } } }

    internal void Update(SharedConnectionReference invitation, DateTimeOffset now)
    {
        _invitation = invitation;
        _isExpired = invitation.IsExpiredAt(now);
        // An empty property name reports every property as changed, since nearly all texts derive
        // from the invitation and the expiry flag.
        OnPropertyChanged(string.Empty);
        NotifyCommands();
    }

    internal void ShowResult(string text, bool failed)
    {
        ResultText = text;
        HasFailed = failed;
    }

    internal void Finish(SharingInvitationResult result)
    {
        // Busy is cleared for every result, so a result that does not set IsAnswered leaves the
        // row answerable again.
        IsBusy = false;
        switch (result)
        {
            case SharingInvitationResult.Accepted:
                ShowResult(SharingText.AcceptedResultText, false);
                IsAnswered = true;
                break;
            case SharingInvitationResult.Declined:
                ShowResult(SharingText.DeclinedResultText, false);
                IsAnswered = true;
                break;
            // Revoked and NotWaiting show as failures but are still final, so the row is marked
            // answered.
            case SharingInvitationResult.Revoked:
                ShowResult(SharingText.RevokedResultText, failed: true);
                IsAnswered = true;
                break;
            case SharingInvitationResult.NotWaiting:
                ShowResult(SharingText.NotWaitingResultText, failed: true);
                IsAnswered = true;
                break;
            // An Expired answer is not final: it marks the invitation expired, which disables
            // Accept and turns Decline into Dismiss.
            case SharingInvitationResult.Expired:
                _isExpired = true;
                OnPropertyChanged(string.Empty);
                NotifyCommands();
                ShowResult(SharingText.ExpiredResultText, failed: true);
                break;
            // OfferChanged, OwnerUnavailable and any unlisted result only show an error and leave
            // the row open for another try.
            case SharingInvitationResult.OfferChanged:
                ShowResult(SharingText.OfferChangedResultText, failed: true);
                break;
            case SharingInvitationResult.OwnerUnavailable:
                ShowResult(SharingText.OwnerUnavailableFor(OwnerName), failed: true);
                break;
            default:
                ShowResult(SharingText.AnswerFailedText, failed: true);
                break;
        }
    }

    private void NotifyCommands()
    {
        AcceptCommand.NotifyCanExecuteChanged();
        DeclineCommand.NotifyCanExecuteChanged();
    }
}
