using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>Creates or edits an SSH tunnel: which kind, where it listens, what it reaches, and the SSH server that carries it.</summary>
public sealed partial class TunnelEditorViewModel : ViewModelBase
{
    private readonly Func<TunnelEditorViewModel, SshTunnelDraft, bool, Task<string?>> _save;
    private readonly Action _cancel;
    private readonly Func<SshTunnelDraft, string?> _conflict;
    private readonly Func<string, int, bool> _isLocalPortFree;
    private readonly Func<Task>? _addHost;

    private bool _triedToSave;
    private Guid? _preferredConnectionId;

    /// <param name="editing">The tunnel being edited, or <see langword="null"/> to add a new one.</param>
    /// <param name="save">Saves a valid draft. Returns a message to show, or <see langword="null"/> when the tunnel was saved.</param>
    /// <param name="cancel">Closes the editor without saving.</param>
    /// <param name="conflict">Names the other active tunnel that already uses the draft&apos;s listening port on this computer, if any.</param>
    /// <param name="isLocalPortFree">Whether a local port is free right now.</param>
    /// <param name="addHost">Opens the host picker so a new SSH host can be added to tunnel through.</param>
    /// <param name="isDuplicate">Whether the editor starts a copy of <paramref name="editing"/> rather than changing it.</param>
    public TunnelEditorViewModel(
        SshTunnel? editing,
        Func<TunnelEditorViewModel, SshTunnelDraft, bool, Task<string?>> save,
        Action cancel,
        Func<SshTunnelDraft, string?> conflict,
        Func<string, int, bool>? isLocalPortFree = null,
        Func<Task>? addHost = null,
        bool isDuplicate = false)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(cancel);
        ArgumentNullException.ThrowIfNull(conflict);

        // A duplicate starts with no Editing tunnel, so it counts as new: the title reads Add, and
        // WarningFor never treats the copy's port as the copy's own.
        Editing = isDuplicate ? null : editing;
        _save = save;
        _cancel = cancel;
        _conflict = conflict;
        // Without a probe, every local port is treated as free, and no "in use" warning ever
        // appears.
        _isLocalPortFree = isLocalPortFree ?? ((_, _) => true);
        _addHost = addHost;

        if (editing is not null)
        {
            Kind = editing.Kind;
            Name = isDuplicate ? Localized.Format("{0} (copy)", editing.Name) : editing.Name;
            BindAddress = editing.BindAddress;
            // A duplicate's listening port starts empty, so the copy cannot be saved onto the port
            // the original already listens on.
            BindPortText = isDuplicate ? string.Empty : editing.BindPort.ToString(CultureInfo.InvariantCulture);
            DestinationHost = editing.DestinationHost ?? string.Empty;
            DestinationPortText = editing.DestinationPort?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            AutoReconnect = editing.AutoReconnect;
            // Hosts is still empty at this point, so the host id is kept until SetHosts can pick
            // the matching choice.
            _preferredConnectionId = editing.ConnectionId;
        }
    }

    /// <summary>The tunnel being edited, or <see langword="null"/> when a new one is being added.</summary>
    public SshTunnel? Editing { get; }

    /// <summary>Whether this editor creates a tunnel rather than changing one.</summary>
    public bool IsNew => Editing is null;

    /// <summary>The form&apos;s heading.</summary>
    public string Title => IsNew ? Localized.Of("Add SSH Tunnel") : Localized.Of("Edit SSH Tunnel");

    /// <summary>How to close the editor without creating or saving anything.</summary>
    public static string DismissHint => Localized.Of("Esc to dismiss");

    /// <summary>The label above the three forwarding kinds.</summary>
    public static string ForwardingTypeLabel => Localized.Of("Forwarding Type");

    /// <summary>The Local forwarding kind.</summary>
    public static string LocalText => Localized.Of("Local");

    /// <summary>The Remote forwarding kind.</summary>
    public static string RemoteText => Localized.Of("Remote");

    /// <summary>The Dynamic forwarding kind.</summary>
    public static string DynamicText => Localized.Of("Dynamic");

    /// <summary>The label above the diagram of where the traffic goes.</summary>
    public static string TrafficFlowLabel => Localized.Of("Traffic flow model");

    /// <summary>The label above the SSH word on the diagram&apos;s middle line.</summary>
    public static string EncapsulationText => Localized.Of("TCP encapsulation");

    /// <summary>The label above the tunnel name.</summary>
    public static string NameLabel => Localized.Of("Tunnel Name");

    /// <summary>The name&apos;s example text.</summary>
    public static string NamePlaceholder => Localized.Of("For example: Dev web server");

    /// <summary>The label above the SSH host list.</summary>
    public static string HostLabel => Localized.Of("SSH Host / Gateway");

    /// <summary>The button that starts adding a new SSH host.</summary>
    public static string NewHostText => Localized.Of("New Host");

    /// <summary>What adding a new SSH host means, on its button.</summary>
    public static string NewHostHint => Localized.Of("Add a new SSH connection to tunnel through");

    /// <summary>The note shown where the host list is empty.</summary>
    public static string NoHostsText => Localized.Of("There is no SSH connection yet. Add one with New Host to tunnel through it.");

    /// <summary>The box to turn on when the tunnel should return when the network does.</summary>
    public static string AutoReconnectText => Localized.Of("Auto-reconnect on network interruption");

    /// <summary>The footer button that closes without saving.</summary>
    public static string CancelText => Localized.Of("Cancel");

    /// <summary>The footer button that saves without starting.</summary>
    public static string SaveText => Localized.Of("Save");

    /// <summary>The footer button that saves and starts the tunnel.</summary>
    public string SaveAndStartText => Localized.Of("Save & Start Tunnel");

    /// <summary>The SSH hosts the tunnel can run through, including hosts still being set up.</summary>
    public ObservableCollection<TunnelHostChoice> Hosts { get; } = new();

    /// <summary>Whether there is an SSH host to run the tunnel through.</summary>
    public bool HasHosts => Hosts.Count > 0;

    /// <summary>Whether the host picker can be opened from here.</summary>
    public bool CanAddHost => _addHost is not null;

    /// <summary>What the tunnel does with traffic.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLocal), nameof(IsRemote), nameof(IsDynamic))]
    [NotifyPropertyChangedFor(nameof(ShowsDestination), nameof(KindDescription), nameof(BindAddressLabel), nameof(BindPortLabel), nameof(DestinationHostLabel), nameof(DestinationPortLabel), nameof(BindAddressHint))]
    [NotifyPropertyChangedFor(nameof(FlowSourceTitle), nameof(FlowSourceDetail), nameof(FlowTargetTitle), nameof(FlowTargetDetail), nameof(FlowPointsBack))]
    private SshTunnelKind _kind;

    /// <summary>The tunnel&apos;s name.</summary>
    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>The SSH host the tunnel goes through, as this dialog sees it right now.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FlowBastionDetail))]
    private TunnelHostChoice? _selectedHost;

    /// <summary>The address the tunnel listens on, or reaches on the server for remote tunnels.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSourceDetail), nameof(FlowTargetDetail))]
    private string _bindAddress = "127.0.0.1";

    /// <summary>The port the tunnel listens on, as typed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSourceDetail), nameof(FlowTargetDetail))]
    private string _bindPortText = string.Empty;

    /// <summary>The host traffic is forwarded to. Empty for a Dynamic tunnel.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSourceDetail), nameof(FlowTargetDetail))]
    private string _destinationHost = string.Empty;

    /// <summary>The port traffic is forwarded to, as typed. Empty for a Dynamic tunnel.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSourceDetail), nameof(FlowTargetDetail))]
    private string _destinationPortText = string.Empty;

    /// <summary>Whether this tunnel should return when the network does.</summary>
    [ObservableProperty]
    private bool _autoReconnect = true;

    /// <summary>The problem with the name the user last submitted, or <see langword="null"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNameError))]
    private string? _nameError;

    /// <summary>The problem with the host the user last submitted, or <see langword="null"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHostError))]
    private string? _hostError;

    /// <summary>The problem with the listening address the user last submitted, or <see langword="null"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBindAddressError))]
    private string? _bindAddressError;

    /// <summary>The problem with the listening port the user last submitted, or <see langword="null"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBindPortError))]
    private string? _bindPortError;

    /// <summary>The problem with the destination host the user last submitted, or <see langword="null"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDestinationHostError))]
    private string? _destinationHostError;

    /// <summary>The problem with the destination port the user last submitted, or <see langword="null"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDestinationPortError))]
    private string? _destinationPortError;

    /// <summary>A valid but worth-knowing concern, or <see langword="null"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarning))]
    private string? _warning;

    /// <summary>Why the tunnel could not be saved, or <see langword="null"/>.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSaveError))]
    private string? _saveError;

    /// <summary>Whether a save or a save-and-start is being handled.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAndStartCommand))]
    private bool _isSaving;

    /// <summary>Whether the name problem has text to show.</summary>
    public bool HasNameError => NameError is not null;

    /// <summary>Whether the host problem has text to show.</summary>
    public bool HasHostError => HostError is not null;

    /// <summary>Whether the listening address problem has text to show.</summary>
    public bool HasBindAddressError => BindAddressError is not null;

    /// <summary>Whether the listening port problem has text to show.</summary>
    public bool HasBindPortError => BindPortError is not null;

    /// <summary>Whether the destination host problem has text to show.</summary>
    public bool HasDestinationHostError => DestinationHostError is not null;

    /// <summary>Whether the destination port problem has text to show.</summary>
    public bool HasDestinationPortError => DestinationPortError is not null;

    /// <summary>Whether the concern has text to show.</summary>
    public bool HasWarning => Warning is not null;

    /// <summary>Whether the save problem has text to show.</summary>
    public bool HasSaveError => SaveError is not null;

    /// <summary>Whether the kind is Local.</summary>
    public bool IsLocal => Kind == SshTunnelKind.Local;

    /// <summary>Whether the kind is Remote.</summary>
    public bool IsRemote => Kind == SshTunnelKind.Remote;

    /// <summary>Whether the kind is Dynamic.</summary>
    public bool IsDynamic => Kind == SshTunnelKind.Dynamic;

    /// <summary>Whether this kind needs a host and port to forward to.</summary>
    public bool ShowsDestination => SshTunnelRules.NeedsDestination(Kind);

    /// <summary>One plain sentence explaining the selected kind.</summary>
    public string KindDescription => Kind switch
    {
        SshTunnelKind.Local => Localized.Of("Forward a remote service through your SSH bastion to your local workstation."),
        SshTunnelKind.Remote => Localized.Of("Expose a service this computer reaches on a port of the SSH server."),
        _ => Localized.Of("Run a SOCKS5 proxy on this computer that sends traffic out through the SSH server."),
    };

    /// <summary>The label above the listening address.</summary>
    public string BindAddressLabel => Kind == SshTunnelKind.Remote
        ? Localized.Of("Remote Bind Address")
        : Localized.Of("Bind Address");

    /// <summary>What the listening address means for the selected kind.</summary>
    public string BindAddressHint => Kind == SshTunnelKind.Remote
        ? Localized.Of("The address the SSH server listens on. 127.0.0.1 keeps the port private to the server.")
        : Localized.Of("The address this computer listens on. 127.0.0.1 keeps the port private to this computer.");

    /// <summary>The label above the listening port.</summary>
    public string BindPortLabel => Kind switch
    {
        SshTunnelKind.Local => Localized.Of("Local Port"),
        SshTunnelKind.Remote => Localized.Of("Remote Port"),
        _ => Localized.Of("SOCKS Port"),
    };

    /// <summary>The label above the destination host.</summary>
    public string DestinationHostLabel => Kind == SshTunnelKind.Remote
        ? Localized.Of("Local Destination Host")
        : Localized.Of("Destination Host");

    /// <summary>The label above the destination port.</summary>
    public string DestinationPortLabel => Localized.Of("Dest. Port");

    /// <summary>The diagram&apos;s source heading.</summary>
    public string FlowSourceTitle => Kind switch
    {
        SshTunnelKind.Remote => Localized.Of("Remote Client"),
        SshTunnelKind.Dynamic => Localized.Of("SOCKS Client"),
        _ => Localized.Of("Local Client"),
    };

    /// <summary>The diagram&apos;s source detail: where the traffic starts.</summary>
    public string FlowSourceDetail => PortDetail(BindPortText);

    /// <summary>The diagram&apos;s middle heading.</summary>
    public static string FlowBastionTitle => Localized.Of("SSH Bastion");

    /// <summary>The diagram&apos;s middle detail: the SSH server, marked as encrypted.</summary>
    public string FlowBastionDetail => SelectedHost?.Server is { } server
        ? Localized.Format("{0} (Encrypted)", server)
        : Localized.Of("(Encrypted)");

    /// <summary>The diagram&apos;s destination heading.</summary>
    public string FlowTargetTitle => Kind switch
    {
        SshTunnelKind.Remote => Localized.Of("Local Service"),
        SshTunnelKind.Dynamic => Localized.Of("Any Destination"),
        _ => Localized.Of("Destination"),
    };

    /// <summary>The diagram&apos;s destination detail: the service&apos;s port.</summary>
    public string FlowTargetDetail => Kind == SshTunnelKind.Dynamic
        ? Localized.Of("per request")
        : PortDetail(DestinationPortText);

    /// <summary>Whether the diagram runs toward the SSH server first, which it does for Remote tunnels.</summary>
    public bool FlowPointsBack => Kind == SshTunnelKind.Remote;

    /// <summary>Replaces the host choices and keeps the selected host when it is still there.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="hosts"/> is <see langword="null"/>.</exception>
    public void SetHosts(IReadOnlyList<TunnelHostChoice> hosts)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        // The host chosen on screen wins over the one remembered from the edited tunnel, so
        // refreshing the list does not undo the user's pick.
        Guid? keep = SelectedHost?.ConnectionId ?? _preferredConnectionId;
        Hosts.Clear();
        foreach (TunnelHostChoice host in hosts)
            Hosts.Add(host);
        // The fallback order is the kept host, then the first connected host, then the first host
        // of any state. Selection is null only when the list is empty.
        TunnelHostChoice? pick = Hosts.FirstOrDefault(host => host.ConnectionId == keep)
                                 ?? Hosts.FirstOrDefault(host => host.IsConnected)
                                 ?? Hosts.FirstOrDefault();
        SelectedHost = pick;
        // With an empty list the previous preference stays, so a later SetHosts that includes that
        // host can still select it.
        _preferredConnectionId = SelectedHost?.ConnectionId ?? keep;
        OnPropertyChanged(nameof(HasHosts));
        // Replacing the list can remove the chosen host, so errors already on screen are
        // refreshed. Before the first save attempt, nothing is shown.
        if (_triedToSave)
            Validate();
    }

    [RelayCommand]
    private void SetKind(string kind)
    {
        // A kind name that does not parse is ignored, so the current kind stays. Matching ignores
        // case, for example "remote" selects Remote.
        if (Enum.TryParse(kind, ignoreCase: true, out SshTunnelKind parsed))
            Kind = parsed;
    }

    [RelayCommand]
    private void Cancel() => _cancel();

    /// <summary>
    /// The command is disabled when no host picker callback was given.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddHost))]
    private Task AddHostAsync() => _addHost?.Invoke() ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync() => SubmitAsync(start: false);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAndStartAsync() => SubmitAsync(start: true);

    private bool CanSave() => !IsSaving;

    /// <summary>Publishes every field&apos;s problem and the advisory that belongs to a valid tunnel.</summary>
    /// <returns><see langword="null"/> when the tunnel cannot be saved.</returns>
    public SshTunnelDraft? Validate()
    {
        // This is set first so that every later edit and host refresh re-runs the checks from then
        // on.
        _triedToSave = true;
        int? bindPort = ParsePort(BindPortText);
        int? destinationPort = ParsePort(DestinationPortText);
        // An unselected host reaches the rules as Guid.Empty.
        Guid hostId = SelectedHost?.ConnectionId ?? Guid.Empty;

        // A port that does not parse reaches the rules as 0, and a missing destination port as
        // null. Each field shows only the first of its problems, in the order tested below.
        IReadOnlyList<SshTunnelProblem> problems = SshTunnelRules.Check(Name, hostId, Kind, BindAddress, bindPort ?? 0, DestinationHost, destinationPort);
        NameError = problems.Contains(SshTunnelProblem.NameMissing) ? Localized.Of("Give the tunnel a name.")
            : problems.Contains(SshTunnelProblem.NameTooLong) ? Localized.Format("A tunnel name can be at most {0} characters on one line.", 120)
            : null;
        HostError = problems.Contains(SshTunnelProblem.ConnectionMissing) ? Localized.Of("Choose the SSH host to tunnel through.") : null;
        BindAddressError = problems.Contains(SshTunnelProblem.BindAddressMissing) ? Localized.Of("Enter the address to listen on, such as 127.0.0.1.")
            : problems.Contains(SshTunnelProblem.BindAddressInvalid) ? Localized.Of("This is not an IP address or host name.")
            : null;
        // Port errors depend on the typed text: blank text asks for a number, and anything else
        // states the 1 to 65535 range.
        BindPortError = problems.Contains(SshTunnelProblem.BindPortInvalid) ? PortProblemText(BindPortText) : null;
        DestinationHostError = problems.Contains(SshTunnelProblem.DestinationHostMissing) ? Localized.Of("Enter the host to forward to.")
            : problems.Contains(SshTunnelProblem.DestinationHostInvalid) ? Localized.Of("This is not an IP address or host name.")
            : null;
        DestinationPortError = problems.Contains(SshTunnelProblem.DestinationPortInvalid) ? PortProblemText(DestinationPortText) : null;

        // A concern is shown only for a tunnel that could be saved, so it is cleared whenever a
        // field has a problem.
        if (problems.Count > 0)
        {
            Warning = null;
            return null;
        }

        // The null-forgiving operator relies on Check having reported no name problem.
        string cleanName = SshTunnelRules.CleanName(Name)!;
        // The destination is dropped when the kind does not need one, so host and port left over
        // from a previous kind are never saved with a Dynamic tunnel.
        var draft = new SshTunnelDraft(cleanName, hostId, Kind, SshTunnelRules.CleanHost(BindAddress), bindPort!.Value,
            ShowsDestination ? SshTunnelRules.CleanHost(DestinationHost) : null, ShowsDestination ? destinationPort : null, AutoReconnect);

        // The clash with another tunnel is checked only once every field passes, because the draft
        // it inspects must be complete.
        string? other = _conflict(draft);
        if (other is not null)
        {
            // A clash makes the draft unsaveable and is shown on the port field. The wording
            // depends on whether the port is on the server (Remote) or on this computer.
            BindPortError = Kind == SshTunnelKind.Remote
                ? Localized.Format("The tunnel \"{0}\" already listens on port {1} of this server.", other, draft.BindPort)
                : Localized.Format("The tunnel \"{0}\" already uses port {1} on this computer.", other, draft.BindPort);
            Warning = null;
            return null;
        }

        // Only one concern is shown at a time, the first that WarningFor finds.
        Warning = WarningFor(draft);
        return draft;
    }

    partial void OnKindChanged(SshTunnelKind value) => RevalidateIfShown();

    partial void OnNameChanged(string value) => RevalidateIfShown();

    partial void OnSelectedHostChanged(TunnelHostChoice? value) => RevalidateIfShown();

    partial void OnBindAddressChanged(string value) => RevalidateIfShown();

    partial void OnBindPortTextChanged(string value) => RevalidateIfShown();

    partial void OnDestinationHostChanged(string value) => RevalidateIfShown();

    partial void OnDestinationPortTextChanged(string value) => RevalidateIfShown();

    /// <summary>Re-checks only once the user has tried to save, so typing is never scolded.</summary>
    private void RevalidateIfShown()
    {
        // Any edit clears the message from the last save attempt, since it may no longer apply.
        SaveError = null;
        if (_triedToSave)
            Validate();
    }

    private async Task SubmitAsync(bool start)
    {
        // This guard stops a second submission while one is running, in addition to CanSave
        // disabling the commands.
        if (IsSaving)
            return;
        // Validate runs even if the last result was valid, so a clash that appeared since then is
        // still caught.
        SshTunnelDraft? draft = Validate();
        if (draft is null)
            return;
        IsSaving = true;
        SaveError = null;
        try
        {
            // The callback returns null on success, which clears the error. Any text it returns is
            // shown as the save error.
            SaveError = await _save(this, draft, start);
        }
        finally
        {
            // The busy flag is always reset, so the buttons come back even if the save callback
            // throws.
            IsSaving = false;
        }
    }

    /// <summary>The concern to show under a valid tunnel, or <see langword="null"/> when there is none.</summary>
    private string? WarningFor(SshTunnelDraft draft)
    {
        // Listening beyond loopback is reported before port availability, so that exposure is
        // never hidden behind a less serious note.
        if (!SshTunnelRules.IsLoopback(draft.BindAddress))
            return draft.Kind == SshTunnelKind.Remote
                ? Localized.Format("Listening on {0} lets other computers reach this port on the server, if the server allows it (GatewayPorts).", draft.BindAddress)
                : Localized.Format("Listening on {0} lets other computers on the network use this tunnel.", draft.BindAddress);
        // Remote tunnels listen on the server, so this computer's port state and privileges do not
        // apply to them.
        if (draft.Kind != SshTunnelKind.Remote)
        {
            SshTunnel? current = Editing;
            // When an edited tunnel keeps its own address and port, its own running listener may
            // hold that port, so it is not reported as taken. Address case is ignored, for example
            // "LOCALHOST" matches "localhost".
            bool keepsItsPort = current is not null && current.BindPort == draft.BindPort
                                && string.Equals(current.BindAddress, draft.BindAddress, StringComparison.OrdinalIgnoreCase);
            if (!keepsItsPort && !_isLocalPortFree(draft.BindAddress, draft.BindPort))
                return Localized.Format("Port {0} is in use by another program right now, so the tunnel will not start until it is free.", draft.BindPort);
            // On non-Windows systems, ports 1 to 1023 are privileged. For example, port 80 gets
            // this note but port 8080 does not.
            if (draft.BindPort < 1024 && !OperatingSystem.IsWindows())
                return Localized.Of("Ports below 1024 usually need administrator rights on this computer.");
        }
        return null;
    }

    /// <summary>
    /// After trimming, only plain digits are accepted: NumberStyles.None rejects "+80", "-1",
    /// "8,080" and inner spaces. A value beyond int range also yields null. The range check itself
    /// is left to the rules.
    /// </summary>
    private static int? ParsePort(string? text)
        => int.TryParse((text ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            ? port
            : null;

    private static string PortProblemText(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? Localized.Of("Enter a port number.")
            : Localized.Format("A port is a whole number from {0} to {1}.", 1, 65535);

    /// <summary>
    /// The diagram shows a dash until the text parses, for example ":8080" for "8080" and ":—" for
    /// "80a".
    /// </summary>
    private static string PortDetail(string portText)
        => ParsePort(portText) is { } port ? $":{port}" : ":—";
}
