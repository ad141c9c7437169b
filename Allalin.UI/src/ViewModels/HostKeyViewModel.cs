using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Providers;

namespace Allalin.UI.ViewModels;

// The question a person answers when a server shows a key Allalin has not stored, or one it has stored differently.
public sealed partial class HostKeyViewModel : ViewModelBase
{
    // What the host presents now, and for a changed key what the service already knows.
    public HostKeyViewModel(SshHostKeyCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);
        // A known matching key needs no answer, so only the Unknown and Changed statuses are
        // accepted.
        if(check.Status is not (SshHostKeyStatus.New or SshHostKeyStatus.Changed))
        {
            throw new ArgumentException("Only a new or changed host key can be put to a person.", nameof(check));
        }

        Check = check;
    }

    public SshHostKeyCheck Check { get; }
    public bool IsChanged => Check.Status == SshHostKeyStatus.Changed;
    /// <summary>
    /// Holds whenever the status is not Changed, which the constructor limits to Unknown.
    /// </summary>
    public bool IsNew => !IsChanged;

    public string Title => IsChanged ? SshHostKeyText.ChangedTitle : SshHostKeyText.NewTitle;
    public string Explanation => IsChanged ? SshHostKeyText.ChangedExplanation : SshHostKeyText.NewExplanation;
    /// <summary>
    /// Shows the advice for a changed key whether the key is new or changed.
    /// </summary>
    public string Advice => SshHostKeyText.ChangedAdvice;
    public string HostLabel => SshHostKeyText.HostLabel;
    public string KeyTypeLabel => SshHostKeyText.KeyTypeLabel;
    public string FingerprintLabel => SshHostKeyText.FingerprintLabel;
    public string TrustedFingerprintsLabel => SshHostKeyText.TrustedFingerprintsLabel;

    public string Host => Check.Presented.HostPattern;
    public string KeyType => Check.Presented.Algorithm;
    public string Fingerprint => Check.Presented.Fingerprint;

    // The fingerprints already trusted for this address, which for a changed key is what the service remembers
    public IReadOnlyList<string> TrustedFingerprints =>
        Check.Known.Select(known => known.Algorithm + "  " + known.Fingerprint).ToList();

    public string TrustText => SshHostKeyText.TrustText;
    public string ReplaceText => SshHostKeyText.ReplaceText;
    public string RefuseText => SshHostKeyText.RefuseText;
    public string ConfirmReplaceText => SshHostKeyText.ConfirmReplaceText;

    public HostKeyDecision Decision { get; private set; }
    public bool IsDecided { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReplaceCommand))]
    public partial bool HasConfirmedReplacement { get; set; }

    public bool CanTrust => IsNew && !IsDecided;
    public bool CanReplace => IsChanged && HasConfirmedReplacement && !IsDecided;

    [RelayCommand(CanExecute = nameof(CanTrust))]
    private void Trust()
    {
        // The check is repeated because a command can run without CanExecute being checked first,
        // e.g. when invoked from code.
        if(CanTrust)
        {
            Decide(HostKeyDecision.Trust);
        }
    }

    [RelayCommand(CanExecute = nameof(CanReplace))]
    private void Replace()
    {
        if(CanReplace)
        {
            Decide(HostKeyDecision.Replace);
        }
    }

    /// <summary>
    /// Refuse has no CanExecute so it stays available for both new and changed keys until an answer
    /// is given.
    /// </summary>
    [RelayCommand]
    private void Refuse()
    {
        // Only the first answer counts; later calls leave Decision unchanged and raise nothing.
        if(!IsDecided)
        {
            Decide(HostKeyDecision.Refuse);
        }
    }

    private void Decide(HostKeyDecision decision)
    {
        Decision = decision;
        IsDecided = true;
        // Both commands are re-evaluated so their buttons disable once an answer is given.
        TrustCommand.NotifyCanExecuteChanged();
        ReplaceCommand.NotifyCanExecuteChanged();
        // Raised after Decision and IsDecided are set, so handlers read the final answer.
        Decided?.Invoke(this, EventArgs.Empty);
    }

    // Raised once a person has answered, so the dialog can take the answer without holding a second reference.
    public event EventHandler? Decided;
}
