namespace Allalin.UI;

/// <summary>
/// A named background service's state, as the Home page's health card reads it.
/// </summary>
/// <param name="Name">The service's stable display name.</param>
/// <param name="State">Its current state.</param>
/// <param name="Problem">The most recent problem message — only for
/// <see cref="ApplicationServiceState.Problem"/>; null otherwise.</param>
/// <param name="Since">When this state began.</param>
public sealed record ApplicationServiceStatus(
    string Name,
    ApplicationServiceState State,
    string? Problem,
    DateTimeOffset Since)
{
    /// <summary>True when the card's "all systems healthy" summary counts this service.</summary>
    public bool IsHealthy => State == ApplicationServiceState.Running;
}

/// <summary>
/// The app's background services and how healthy they are — the live data behind
/// the Home page's system-health card. Each service reports its own state under a
/// stable name; only <see cref="ApplicationServiceState.Running"/> counts as healthy.
/// </summary>
public sealed class ApplicationServiceHealth
{
    /// <summary>Well-known service names — short, user-facing, stable across releases.</summary>
    public const string ApplicationLogs = "Application logs";
    public const string ActivityLog = "Activity log";
    public const string TransferEngine = "Transfer engine";
    public const string SyncScheduler = "Sync scheduler";
    public const string DriveMounts = "Drive mounts";
    public const string UpdateCheck = "Update check";
    public const string DeviceIdentity = "Device identity";
    public const string DevicePairing = "Device pairing";
    public const string LanDiscovery = "LAN discovery";
    public const string CredentialVault = "Credential vault";

    private readonly TimeProvider _time;
    private readonly object _sync = new();
    /// <summary>
    /// Ordinal keys: "LAN discovery" and "Lan discovery" would be two separate services.
    /// </summary>
    private readonly Dictionary<string, ApplicationServiceStatus> _services =
        new(StringComparer.Ordinal);

    /// <param name="timeProvider">
    /// Override for testability; production uses <see cref="TimeProvider.System"/>.
    /// </param>
    public ApplicationServiceHealth(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Raised whenever a service's status changes — including the first time a
    /// service is reported. Repeat reports that leave state and problem
    /// unchanged do not raise it. Handlers run on whichever thread called
    /// <see cref="Report"/>, not necessarily the UI thread.
    /// </summary>
    public event EventHandler<ApplicationServiceStatus>? Changed;

    /// <summary>All services, ordered by name — a stable display order.</summary>
    public IReadOnlyList<ApplicationServiceStatus> Services
    {
        get
        {
            lock (_sync)
            {
                // A copy is returned, so callers can enumerate it while Report keeps writing to
                // the dictionary.
                List<ApplicationServiceStatus> snapshot = [];
                snapshot.AddRange(_services.Values.OrderBy(s => s.Name, StringComparer.Ordinal));
                return snapshot.AsReadOnly();
            }
        }
    }

    /// <summary>How many services are currently <see cref="ApplicationServiceState.Running"/>.</summary>
    public int Healthy
    {
        get
        {
            lock (_sync)
            {
                return _services.Values.Count(s => s.IsHealthy);
            }
        }
    }

    /// <summary>How many services have been reported at all.</summary>
    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _services.Count;
            }
        }
    }

    /// <summary>
    /// Reports a service's state. Raises <see cref="Changed"/> only when the
    /// state or problem message actually differs from what is already on
    /// record — an unchanged repeat report stays silent.
    /// </summary>
    public void Report(string name, ApplicationServiceState state, string? problem = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        ApplicationServiceStatus updated;
        lock (_sync)
        {
            // Comparing the state and problem suppresses duplicates, so Since keeps the time of
            // the first report in a run of identical ones and does not move forward on every
            // heartbeat.
            if (_services.TryGetValue(name, out ApplicationServiceStatus? existing)
                && existing.State == state
                && existing.Problem == problem)
            {
                return;
            }

            updated = new ApplicationServiceStatus(name, state, problem, _time.GetUtcNow());
            _services[name] = updated;
        }
        // Raised outside the lock, so handlers run without _sync held and can read Services or
        // Healthy.
        Changed?.Invoke(this, updated);
    }
}
