/*
 * Bundles optional references to application services and preference objects for the log view. Any
 * of them may be left null, so each consumer has to check before using one.
 */
namespace Allalin.UI;

using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.UI.Drives;
using Allalin.UI.Localization;

/// <summary>Optional UI state feeds.</summary>
public sealed class ApplicationLogFeeds {
    /// <summary>
    /// Init-only accessors fix which feeds are present once the object has been created.
    /// </summary>
    public TransferEngine? Transfers { get; init; }
    public SyncSession? Sync { get; init; }
    public ActiveContext? ActiveContext { get; init; }
    public SshConnectionService? Ssh { get; init; }
    public SshTunnelManager? Tunnels { get; init; }
    public ActivityLog? Activity { get; init; }
    public ApplicationServiceHealth? Health { get; init; }
    public StylePreference? Style { get; init; }
    public AppearancePreference? Appearance { get; init; }
    public LanguagePreference? Language { get; init; }
    public TerminalPreferences? Terminal { get; init; }
    public TelemetryPreference? Telemetry { get; init; }
    public TransferBandwidth? Bandwidth { get; init; }
    public SyncSchedule? SyncSchedule { get; init; }
    public VaultIdleLock? VaultIdleLock { get; init; }
    public CredentialReadiness? Credentials { get; init; }
    public KnownHostsFile? KnownHosts { get; init; }
    public TrustedDeviceStore? TrustedDevices { get; init; }
    public UpdateAvailability? Updates { get; init; }
    public DriveMounts? Drives { get; init; }
    public LanDiscovery? Lan { get; init; }
}
