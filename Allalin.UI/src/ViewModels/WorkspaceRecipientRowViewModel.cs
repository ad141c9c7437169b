using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One device this workspace has been shared with, and what it may see.
/// The person chooses that device's default access for the whole workspace,
/// then this device's own connections; a connection with no choice of its own
/// takes the device's. Each recipient is saved on its own, so one person's
/// refusal cannot stop the rest.
/// </summary>
public sealed class WorkspaceRecipientRowViewModel : ViewModelBase
{
    private readonly Func<WorkspaceRecipientRowViewModel, Task> _save;
    private readonly Func<WorkspaceRecipientRowViewModel, Task> _remove;

    private string? _resultText;
    private bool _hasFailed;
    private bool _isBusy;

    /// <param name="workspaceId">The workspace being shared, fixed on every grant.</param>
    /// <param name="recipient">The device as it stood when we opened.</param>
    /// <param name="connections">This device's connections.</param>
    /// <param name="save">Commits this recipient.</param>
    /// <param name="remove">Takes this device off the member list.</param>
    public WorkspaceRecipientRowViewModel(
        Guid workspaceId,
        WorkspaceRecipient recipient,
        IReadOnlyList<ConnectionSummary> connections,
        Func<WorkspaceRecipientRowViewModel, Task> save,
        Func<WorkspaceRecipientRowViewModel, Task> remove)
    {
        // Checked before anything reads them, since the default row and the connection rows are
        // built from both.
        ArgumentNullException.ThrowIfNull(recipient);
        ArgumentNullException.ThrowIfNull(connections);

        Recipient = recipient;
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _remove = remove ?? throw new ArgumentNullException(nameof(remove));

        // The default row is built before the connection rows, so its name is fixed from the
        // device name shown at opening.
        DefaultAccess = SharingScopeRowViewModel.ForWorkspaceDefault(
            workspaceId,
            WorkspaceSharingText.DefaultAccessFor(Name),
            recipient.DefaultGrant.Role,
            recipient.DefaultGrant.Permissions);

        foreach (var connection in connections)
        {
            // A device with no grant of its own for this connection gets no role and no
            // permissions here, so the row starts unshared rather than copying the device default.
            var grant = recipient.ConnectionGrants.GetValueOrDefault(connection.Id);
            var row = SharingScopeRowViewModel.ForWorkspaceConnection(
                connection.Id,
                WorkspaceSharingViewModel.LabelOf(connection),
                grant?.Role,
                grant?.Permissions ?? SharingPermissions.None);
            row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(SharedCountText));
            Connections.Add(row);
        }

        // Both commands pass this row to the owner's callback, so the owner decides how the
        // recipient is saved or removed and when IsBusy is set.
        SaveCommand = new AsyncRelayCommand(() => _save(this), () => !IsBusy);
        RemoveCommand = new AsyncRelayCommand(() => _remove(this), () => !IsBusy);
        // Share all gives every connection full access; Share none clears every choice by passing
        // no role.
        ShareAllCommand = new RelayCommand(
            () => WorkspaceSharingViewModel.SetAll(Connections, SharingRole.ReadWrite));
        ShareNoneCommand = new RelayCommand(
            () => WorkspaceSharingViewModel.SetAll(Connections, null));
    }

    /// <summary>The device as the manifest described it when we opened.</summary>
    public WorkspaceRecipient Recipient { get; }

    /// <summary>
    /// The device's default access for this whole workspace, written once. A connection with no
    /// choice of its own takes it; a connection may still be shared more narrowly or not at all.
    /// </summary>
    public SharingScopeRowViewModel DefaultAccess { get; }

    /// <summary>
    /// This device's connections, each with its own choice. A connection turned off is not
    /// shared; one turned on takes this device's default access.
    /// </summary>
    public ObservableCollection<SharingScopeRowViewModel> Connections { get; } = new();

    // This device's name, or a plain fallback while it is still unnamed.
    public string Name => DevicePairingText.NameOrUnnamed(Recipient.Device.Name);

    // Counted whenever it is read: any change on a connection row raises this text again.
    public string SharedCountText => WorkspaceSharingText.SharedCountFor(
        Connections.Count(row => row.IsShared),
        Connections.Count);

    public string ConnectionsHeading => WorkspaceSharingText.ConnectionsHeading;
    public string ConnectionsName => WorkspaceSharingText.ConnectionsNameFor(Name);

    public string AllConnectionsText => WorkspaceSharingText.AllConnectionsText;
    public string NoConnectionsButtonText => WorkspaceSharingText.NoConnectionsButtonText;
    public string AllConnectionsName => WorkspaceSharingText.AllConnectionsNameFor(Name);
    public string NoConnectionsName => WorkspaceSharingText.NoConnectionsNameFor(Name);

    public string SaveText => SharingText.SaveText;
    public string RemoveText => WorkspaceSharingText.RemoveText;
    public string SaveName => SharingText.SaveNameFor(Name);
    public string RemoveName => WorkspaceSharingText.RemoveNameFor(Name);

    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand RemoveCommand { get; }
    public IRelayCommand ShareAllCommand { get; }
    public IRelayCommand ShareNoneCommand { get; }

    // What happened: "Saved." beside Save, "Removed." beside Remove, a refusal to whichever
    // failed. It is what this attempt turned out to be.
    public string? ResultText
    {
        get => _resultText;
        private set
        {
            if (SetProperty(ref _resultText, value)) OnPropertyChanged(nameof(HasResult));
        }
    }

    public bool HasResult => ResultText is not null;

    public bool HasFailed
    {
        get => _hasFailed;
        private set => SetProperty(ref _hasFailed, value);
    }

    // Saving turns Save off until the publish has finished, so a second press cannot issue a
    // second command while the first is still in flight.
    public bool IsBusy
    {
        get => _isBusy;
        internal set
        {
            // Only a real change re-queries the commands, so Save and Remove turn off and on
            // together.
            if (SetProperty(ref _isBusy, value))
            {
                SaveCommand.NotifyCanExecuteChanged();
                RemoveCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Text and failure flag are set together so a refusal never shows with the colour of a
    /// success.
    /// </summary>
    internal void ShowResult(string text, bool failed)
    {
        ResultText = text;
        HasFailed = failed;
    }
}
