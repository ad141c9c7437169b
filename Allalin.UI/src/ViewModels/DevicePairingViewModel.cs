using CommunityToolkit.Mvvm.Input;
using Allalin.Security;

namespace Allalin.UI.ViewModels;

/// <summary>One dialog's decision about a pairing request.</summary>
public sealed partial class DevicePairingViewModel : ViewModelBase
{
    /// <summary>Creates a dialog for the given request.</summary>
    /// <param name="request">The request to decide on.</param>
    public DevicePairingViewModel(DevicePairingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Request = request;
    }

    /// <summary>The request the user is deciding on.</summary>
    public DevicePairingRequest Request { get; }

    /// <summary>Whether someone else asked, which is what Approve and Decline then mean.</summary>
    public bool IsIncoming => Request.Direction == DevicePairingDirection.Incoming;

    /// <summary>The dialog's opening words.</summary>
    public string Title => IsIncoming ? DevicePairingText.IncomingTitle : DevicePairingText.OutgoingTitle;

    /// <summary>The words behind the title.</summary>
    public string Explanation => IsIncoming
        ? DevicePairingText.IncomingExplanationFor(Request.PeerName)
        : DevicePairingText.OutgoingExplanationFor(Request.PeerName);

    /// <summary>The reader's name for the other device, read-only.</summary>
    public string DeviceLabel => DevicePairingText.DeviceLabel;

    /// <summary>The other device's name, with a reader's name for one it never gave.</summary>
    public string DeviceName => DevicePairingText.NameOrUnnamed(Request.PeerName);

    /// <summary>The label the other device's fingerprint is shown under.</summary>
    public string FingerprintLabel => DevicePairingText.FingerprintLabel;

    /// <summary>The other device's fingerprint, the same one-way text at both ends.</summary>
    public string Fingerprint => Request.PeerFingerprint;

    /// <summary>The label the spoken confirmation is shown under.</summary>
    public string CodeLabel => DevicePairingText.CodeLabel;

    /// <summary>The confirmation, which the two ends derive the same way.</summary>
    public string Code => Request.VerificationCode;

    /// <summary>Whether the keys being confirmed here were already trusted, which the dialog then warns about.</summary>
    public bool ReplacesTrustedKeys => Request.ReplacesTrustedKeys;

    /// <summary>The warning shown when <see cref="ReplacesTrustedKeys"/> is set.</summary>
    public string Warning => DevicePairingText.ReplacesTrustedKeysWarning;

    /// <summary>The button that confirms a match.</summary>
    public string ApproveText => DevicePairingText.ApproveText;

    /// <summary>The button that refuses one.</summary>
    public string DeclineText => DevicePairingText.DeclineText;

    /// <summary>Whether the user confirmed a match, read after the dialog closes.</summary>
    public bool IsApproved { get; private set; }

    /// <summary>Whether the user has answered, which is what asks for the dialog to close.</summary>
    public bool IsDecided { get; private set; }

    /// <summary>Raised when the user decides, so the dialog knows to close.</summary>
    public event EventHandler? Decided;

    [RelayCommand]
    private void Approve() => Decide(approved: true);

    [RelayCommand]
    private void Decline() => Decide(approved: false);

    private void Decide(bool approved)
    {
        // Only the first answer counts: a later Approve or Decline cannot flip the result or raise
        // Decided a second time.
        if (IsDecided)
        {
            return;
        }

        // Set before Decided is raised, so a handler that closes the dialog already reads the
        // final answer.
        IsApproved = approved;
        IsDecided = true;
        // Raised once at most; a handler attached after the decision is never called, so callers
        // should also check IsDecided.
        Decided?.Invoke(this, EventArgs.Empty);
    }
}
