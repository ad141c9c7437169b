using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One SSH tunnel: its route, host, lifecycle status, and live traffic.
/// </summary>
public sealed class TunnelCardViewModel : ViewModelBase
{
    /// <summary>
    /// Used only for uptime and the sample interval.
    /// </summary>
    private readonly TimeProvider _clock;
    /// <summary>
    /// The previous counter reading, which is meaningful only while _lastSampleAt has a value.
    /// </summary>
    private long _lastBytes;
    private DateTimeOffset? _lastSampleAt;

    public TunnelCardViewModel(
        SshTunnel tunnel, string? hostLabel, SshTunnelStatus status, ITunnelCardActions actions,
        TimeProvider? clock = null)
    {
        // hostLabel may be null. The tunnel, status and actions must be present because the
        // getters and commands use them directly.
        ArgumentNullException.ThrowIfNull(tunnel);
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(actions);

        Tunnel = tunnel;
        HostLabel = hostLabel;
        Status = status;
        // Uptime and rate intervals both read this clock, so an injected TimeProvider sets both of
        // them.
        _clock = clock ?? TimeProvider.System;

        // The toggle checks CanStart when it runs, not when the command is built, so it follows
        // the Status that Update put in place last.
        ToggleCommand = new AsyncRelayCommand(() => Status.CanStart ? actions.StartAsync(this) : actions.StopAsync(this));
        StartCommand = new AsyncRelayCommand(() => actions.StartAsync(this));
        StopCommand = new AsyncRelayCommand(() => actions.StopAsync(this));
        EditCommand = new RelayCommand(() => actions.Edit(this));
        ShowLogCommand = new RelayCommand(() => actions.ShowLog(this));
        DuplicateCommand = new RelayCommand(() => actions.Duplicate(this));
        DeleteCommand = new AsyncRelayCommand(() => actions.DeleteAsync(this));
    }

    public static string StartText => Localization.Localized.Of("Start tunnel");

    public static string StopText => Localization.Localized.Of("Stop tunnel");

    public static string RetryText => Localization.Localized.Of("Retry");

    public static string LogText => Localization.Localized.Of("Show log");

    public static string EditText => Localization.Localized.Of("Edit tunnel");

    public static string MoreText => Localization.Localized.Of("More actions");

    public static string DuplicateText => Localization.Localized.Of("Duplicate");

    public static string DeleteText => Localization.Localized.Of("Delete tunnel");

    public SshTunnel Tunnel { get; private set; }

    public SshTunnelStatus Status { get; private set; }

    public Guid Id => Tunnel.Id;

    public string Name => Tunnel.Name;

    public string? HostLabel { get; private set; }

    /// <summary>The running client's "server" value — <c>null</c> while nothing runs.</summary>
    public string? Server => Status.Server;

    public bool HasServer => Status.Server is not null;

    public string ServerText => Localization.Localized.Format("SSH: {0}", Status.Server ?? string.Empty);

    public SshTunnelKind Kind => Tunnel.Kind;

    /// <summary>Single letter shown in the kind disc: <c>L</c>, <c>R</c>, or <c>D</c>.</summary>
    public string KindLetter => KindLetterFor(Tunnel.Kind);

    public string KindText => KindTextFor(Tunnel.Kind);

    public bool IsLocal => Tunnel.Kind == SshTunnelKind.Local;

    public bool IsRemote => Tunnel.Kind == SshTunnelKind.Remote;

    public bool IsDynamic => Tunnel.Kind == SshTunnelKind.Dynamic;

    /// <summary>Where the tunnel listens: <c>127.0.0.1:8080</c>.</summary>
    public string ListeningText => $"{FormatHost(Tunnel.BindAddress)}:{Tunnel.BindPort}";

    /// <summary>Where connections are forwarded to: <c>127.0.0.1:5432</c>.</summary>
    public string DestinationText => Tunnel.Kind == SshTunnelKind.Dynamic
        ? Localization.Localized.Of("SOCKS5 proxy")
        : $"{FormatHost(Tunnel.DestinationHost ?? string.Empty)}:{Tunnel.DestinationPort}";

    /// <summary>The small grey route line under the name.</summary>
    public string RouteCaption => Tunnel.Kind switch
    {
        SshTunnelKind.Local => Localization.Localized.Format("Local forward to port {0}", Tunnel.DestinationPort ?? 0),
        SshTunnelKind.Remote => Localization.Localized.Of("Reverse bind on the server"),
        _ => Localization.Localized.Of("SOCKS5 proxy daemon")
    };

    /// <summary>The route spoken as one sentence, for accessibility: "Local, from 127.0.0.1:8080 to 127.0.0.1:5432".</summary>
    public string RouteName => Localization.Localized.Format("{0}, from {1} to {2}", KindText, ListeningText, DestinationText);

    public bool IsActive => Status.State == SshTunnelState.Active;

    public bool IsStopped => Status.State == SshTunnelState.Stopped;

    public bool IsFailed => Status.State == SshTunnelState.Failed;

    public bool IsBusy => Status.IsBusy;

    public bool IsReconnecting => Status.State == SshTunnelState.Reconnecting;

    public bool CanStart => Status.CanStart;

    /// <summary>
    /// A tunnel that is already stopping cannot be stopped again. Every other state that cannot
    /// start can be stopped.
    /// </summary>
    public bool CanStop => !Status.CanStart && Status.State != SshTunnelState.Stopping;

    public bool IsPortConflict => Status.IsPortConflict;

    /// <summary>
    /// The LED's adjacent label: "Active 2h 14m", "Reconnecting", "Port 8080 bind conflict".
    /// </summary>
    public string StatusText => Status.State switch
    {
        SshTunnelState.Active => Localization.Localized.Format("Active {0}", UptimeText(_clock.GetUtcNow() - (Status.ActiveSince ?? Status.Since))),
        SshTunnelState.Starting => Localization.Localized.Of("Starting"),
        SshTunnelState.Reconnecting => Localization.Localized.Of("Reconnecting"),
        SshTunnelState.Stopping => Localization.Localized.Of("Stopping"),
        SshTunnelState.Failed when Status.IsPortConflict => Localization.Localized.Format("Port {0} bind conflict", Tunnel.BindPort),
        SshTunnelState.Failed => Localization.Localized.Of("Failed"),
        _ => Localization.Localized.Of("Stopped")
    };

    /// <summary>
    /// The status's own explanation, shown verbatim while the tunnel is stopped,
    /// reconnecting or failed.
    /// </summary>
    public string? StatusMessage => Status.State is SshTunnelState.Stopped or SshTunnelState.Reconnecting
        or SshTunnelState.Failed
        ? Status.Message
        : null;

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    /// <summary>Failed → "Retry"; an idle tunnel → "Start"; anything else → "Stop".</summary>
    public string ToggleText => Status.State == SshTunnelState.Failed ? RetryText
        : Status.CanStart ? StartText
        : StopText;

    /// <summary>Bytes per second through the forwarder — 0 outside an active tunnel.</summary>
    public double BytesPerSecond { get; private set; }

    public long BytesTransferred { get; private set; }

    public int ActiveConnections { get; private set; }

    /// <summary>
    /// The active-only traffic line: "2.1 KB/s · 2 connections" — singular when it is one.
    /// Empty while the tunnel is not active.
    /// </summary>
    public string TrafficText
    {
        get
        {
            // Traffic text appears only while the tunnel is active. Update also zeroes the rate
            // outside that state.
            if (!IsActive)
            {
                return string.Empty;
            }

            // RateText clamps negative values to zero and truncates the rate to whole bytes before
            // formatting.
            var rate = RateText(BytesPerSecond);
            return ActiveConnections == 1
                ? Localization.Localized.Format("{0} · 1 connection", rate)
                : Localization.Localized.Format("{0} · {1} connections", rate, ActiveConnections);
        }
    }

    /// <summary>Everything this tunnel has moved, e.g. "14.2 MB forwarded".</summary>
    public string TotalText => Localization.Localized.Format("{0} forwarded", StorageItemViewModel.FormatSize(BytesTransferred));

    /// <summary>Name, route and state, spoken as one sentence.</summary>
    public string AccessibleName => Localization.Localized.Format("{0}, {1}, {2}, {3}", Name, KindText, StatusText, RouteName);

    public ICommand ToggleCommand { get; }

    public ICommand StartCommand { get; }

    public ICommand StopCommand { get; }

    public ICommand EditCommand { get; }

    public ICommand ShowLogCommand { get; }

    public ICommand DuplicateCommand { get; }

    public ICommand DeleteCommand { get; }

    /// <summary>The single letter each kind shows — <c>L</c>, <c>R</c>, or <c>D</c>.</summary>
    public static string KindLetterFor(SshTunnelKind kind) => kind switch
    {
        SshTunnelKind.Local => "L",
        SshTunnelKind.Remote => "R",
        _ => "D"
    };

    public static string KindTextFor(SshTunnelKind kind) => kind switch
    {
        SshTunnelKind.Local => Localization.Localized.Of("Local"),
        SshTunnelKind.Remote => Localization.Localized.Of("Remote"),
        _ => Localization.Localized.Of("Dynamic")
    };

    /// <summary>A rate, same decimal formatting as transfer progress: "2.1 KB/s".</summary>
    public static string RateText(double bytesPerSecond)
        => Localization.Localized.Format("{0}/s", StorageItemViewModel.FormatSize((long)Math.Max(0, bytesPerSecond)));

    /// <summary>
    /// Compact uptime — days + hours, then hours + minutes, then whole minutes, then seconds.
    /// </summary>
    public static string UptimeText(TimeSpan uptime)
    {
        // A start time later than the clock, for example from clock skew, shows as 0s instead of a
        // negative uptime.
        if (uptime < TimeSpan.Zero)
        {
            uptime = TimeSpan.Zero;
        }

        // Each unit is truncated, never rounded: 26.5 h shows "1d 2h", 90.9 min shows "1h 30m" and
        // 59.9 s shows "59s".
        return uptime.TotalDays >= 1
            ? Localization.Localized.Format("{0}d {1}h", (int)uptime.TotalDays, uptime.Hours)
            : uptime.TotalHours >= 1
                ? Localization.Localized.Format("{0}h {1}m", (int)uptime.TotalHours, uptime.Minutes)
                : uptime.TotalMinutes >= 1
                    ? Localization.Localized.Format("{0}m", (int)uptime.TotalMinutes)
                    : Localization.Localized.Format("{0}s", (int)uptime.TotalSeconds);
    }

    /// <summary>Reconciles the card with a fresh read (refresh timer, navigation return).</summary>
    public void Update(SshTunnel tunnel, string? hostLabel, SshTunnelStatus status)
    {
        ArgumentNullException.ThrowIfNull(tunnel);
        ArgumentNullException.ThrowIfNull(status);

        Tunnel = tunnel;
        HostLabel = hostLabel;
        // Leaving the active state clears the rate, the connection count and the sample baseline.
        // A later restart then begins a fresh baseline instead of dividing the bytes by the whole
        // stopped interval.
        if (status.State != SshTunnelState.Active)
        {
            // A stopped tunnel forwarded nothing — keep the last rate out of the LED's text.
            BytesPerSecond = 0;
            ActiveConnections = 0;
            _lastSampleAt = null;
        }

        // Status is replaced only after the traffic figures are reset, and before the text refresh
        // that reads both.
        Status = status;

        // Every derived text getter reads Tunnel, Status and the traffic fields, so one refresh
        // covers them all.
        RefreshLocalizedText();
    }

    /// <summary>Folds a daemon counter sample into the card, converting the counter to a rate.</summary>
    public void Sample(SshTunnelTraffic traffic)
    {
        ArgumentNullException.ThrowIfNull(traffic);

        var now = _clock.GetUtcNow();
        // A rate is computed only when there is a previous sample, the counter has not gone
        // backwards and time has moved forward. The first sample after creation or after a
        // non-active update only sets the baseline. A counter that drops, for example after a
        // daemon restart, leaves the old rate in place instead of producing a negative figure, and
        // a zero or negative interval never divides.
        if (_lastSampleAt is { } at && traffic.BytesTransferred >= _lastBytes && now > at)
        {
            // Example: 4,200 new bytes over 2 s measures 2,100 B/s. With a previous rate of 1,000
            // the damped result is 1,550 B/s, and a previous rate of 0 takes the measurement as
            // is.
            var measured = (traffic.BytesTransferred - _lastBytes) / (now - at).TotalSeconds;

            // Damped 50 %, so the figure does not jitter between samples.
            BytesPerSecond = BytesPerSecond <= 0 ? measured : BytesPerSecond * 0.5 + measured * 0.5;
            // Rates under one byte per second are shown as idle, so a trickle does not keep a
            // near-zero rate alive through repeated halving.
            if (BytesPerSecond < 1)
            {
                BytesPerSecond = 0;
            }
        }

        // The baseline moves on every sample, including ones that produced no rate, so the next
        // interval is measured from this reading.
        _lastSampleAt = now;
        _lastBytes = traffic.BytesTransferred;
        // The total always follows the daemon counter, even when it went down, while the rate
        // above ignores that drop.
        BytesTransferred = traffic.BytesTransferred;
        ActiveConnections = traffic.ActiveConnections;

        RefreshLocalizedText();
    }

    /// <summary>A bare IPv6 host gets brackets so the listening line reads unambiguously.</summary>
    private static string FormatHost(string host)
        => host.Contains(':') ? $"[{host}]" : host;
}
