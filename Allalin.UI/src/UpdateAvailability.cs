using Microsoft.Extensions.Logging;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// What update check has been heard from this launch, and which version this build has been asked not to
/// announce again.
/// </summary>
/// <remarks>
/// <para>
/// The check's result is kept here rather than asked for again every time the banner needs it.
/// </para>
/// <para>
/// The dismissal is one remembered <see cref="AppVersion">version</see>: dismissing 2.4.2 says nothing
/// about 2.4.3, so the next newer version is announced again. It is remembered across launches by
/// <see cref="StoredUpdateDismissal"/>.
/// </para>
/// </remarks>
public sealed class UpdateAvailability
{
    private readonly UpdateCheck _check;
    private readonly StoredUpdateDismissal _dismissal;
    private readonly ILogger<UpdateAvailability> _logger;
    private readonly object _sync = new();
    private UpdateCheckResult? _latest;
    private AppVersion? _dismissedVersion;
    /// <summary>
    /// The chain of checks. Each new check awaits this one first, so checks run one after another
    /// and never write _latest at the same time.
    /// </summary>
    private Task _checks = Task.CompletedTask;

    public UpdateAvailability(
        UpdateCheck check,
        StoredUpdateDismissal dismissal,
        ILogger<UpdateAvailability> logger)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(dismissal);
        ArgumentNullException.ThrowIfNull(logger);
        _check = check;
        _dismissal = dismissal;
        _logger = logger;
    }

    /// <summary>
    /// Raised on the thread that asked - a check continued where it ends, a dismissal where it is made -
    /// once the picture it draws has changed: a listener that moves anything onto the UI thread does so
    /// itself.
    /// </summary>
    public event EventHandler<UpdateCheckResult>? Changed;

    /// <summary>
    /// The last answer the check gave this launch, or none while it has not been made / could not be made.
    /// </summary>
    public UpdateCheckResult? Latest
    {
        get { lock (_sync) return _latest; }
    }

    /// <summary>
    /// The version this build has been asked not to announce again, if any.
    /// </summary>
    public AppVersion? DismissedVersion
    {
        get { lock (_sync) return _dismissedVersion; }
    }

    /// <summary>
    /// Whether the check found an available version that this build has not been asked to stop announcing.
    /// </summary>
    public bool ShouldAnnounce
    {
        get
        {
            lock (_sync)
            {
                // Only an UpdateAvailable result with a version can announce. UpToDate and
                // CouldNotCheck never do.
                if (_latest is not { IsUpdateAvailable: true, Available: { } available })
                {
                    return false;
                }

                var dismissed = _dismissedVersion;
                // Exact version match only. Dismissing 2.4.2 leaves 2.4.3 announced.
                return dismissed is null || dismissed != available;
            }
        }
    }

    /// <summary>
    /// The checks currently in flight, for a test to wait out.
    /// </summary>
    internal Task ChecksInFlight
    {
        get { lock (_sync) return _checks; }
    }

    /// <summary>
    /// Makes a check in the background, after any earlier one has finished.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            // Started with no token, so this background check cannot be cancelled.
            _checks = CheckAfterAsync(_checks, CancellationToken.None);
        }
    }

    /// <summary>
    /// Makes a check after any earlier one and returns the task that finishes with it.
    /// </summary>
    public Task CheckAsync(CancellationToken cancellationToken = default)
    {
        Task checks;
        lock (_sync)
        {
            _checks = CheckAfterAsync(_checks, cancellationToken);
            checks = _checks;
        }

        return checks;
    }

    /// <summary>
    /// Remembers that this build has been asked not to mention the version the currently held answer names
    /// again, announces the change, and saves the dismissal across launches. Does nothing when no version
    /// is available.
    /// </summary>
    public async Task DismissAsync(CancellationToken cancellationToken = default)
    {
        // Read through Latest, under the lock, so a check finishing at the same moment is seen
        // whole or not at all.
        var available = Latest?.Available;
        if (available is not { } version)
        {
            return;
        }

        lock (_sync)
        {
            _dismissedVersion = version;
        }

        // Announced before saving, so the banner reflects the dismissal at once. A failed save
        // reaches the caller after the in-memory dismissal has already taken effect.
        Announce();

        await _dismissal.SaveAsync(version, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the earlier check, whatever it ran into, then reads the remembered dismissal, makes the
    /// check, records both and announces the result. A cancelled check is dropped quietly; any other
    /// failure is logged.
    /// </summary>
    private async Task CheckAfterAsync(Task previous, CancellationToken cancellationToken)
    {
        try
        {
            // Awaited only for ordering. The previous check's failure belongs to that check, not
            // to this one.
            await previous.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Whatever the last one ran into, this one is still to be made.
        }

        try
        {
            var dismissed = await _dismissal.LoadAsync(cancellationToken).ConfigureAwait(false);
            var result = await _check.CheckAsync(cancellationToken).ConfigureAwait(false);
            // The loaded dismissal and the new result are stored together under one lock, so
            // readers never see one without the other from this check.
            lock (_sync)
            {
                _dismissedVersion = dismissed;
                _latest = result;
            }

            if (result.IsUpdateAvailable)
            {
                _logger.LogInformation(
                    "Update check: {AvailableVersion} is available, and this build is {CurrentVersion}",
                    result.Available, result.Current);
            }
            else
            {
                _logger.LogDebug("Update check: {Message}", result.Message);
            }

            Announce();
        }
        catch (OperationCanceledException)
        {
            // The check was cancelled; nothing is announced.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The update check could not be made this launch");
        }
    }

    private void Announce()
    {
        // Both callers reach this only after _latest has been set to a result, which is why the
        // null-forgiving operator is used on it.
        var latest = Latest;

        try
        {
            Changed?.Invoke(this, latest!);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Something following the update check threw while being told about it");
        }
    }
}
