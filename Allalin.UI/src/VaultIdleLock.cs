namespace Allalin.UI;

using System.Globalization;
using Allalin.Data;
using Allalin.Security;
using Microsoft.Extensions.Logging;

/// <summary>
/// Locks the credential vault after a chosen time without key or pointer input, and
/// remembers that time in the state store.
/// </summary>
/// <remarks>
/// Only a vault with a master password can be locked; for any other vault the countdown
/// does nothing.
/// </remarks>
public sealed class VaultIdleLock : IDisposable
{
    /// <summary>The state key the lock-after period is stored under, in whole minutes.</summary>
    public const string LockAfterKey = "settings.security.lockAfterMinutes";

    /// <summary>The stored value for a vault that never locks on its own.</summary>
    public const string NeverValue = "never";

    /// <summary>The lock-after periods Settings offers; null is never.</summary>
    public static IReadOnlyList<TimeSpan?> Choices { get; } =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromMinutes(60),
        TimeSpan.FromMinutes(240),
        null,
    ];

    /// <summary>The period in force until one is chosen or loaded.</summary>
    public static readonly TimeSpan DefaultLockAfter = TimeSpan.FromMinutes(15);

    private readonly CredentialVault _vault;
    private readonly UiStateStore _uiState;
    private readonly ILogger<VaultIdleLock> _logger;
    private readonly Timer _timer;
    private long _lastActivityTicks = Environment.TickCount64;
    private TimeSpan? _lockAfter = DefaultLockAfter;

    public VaultIdleLock(CredentialVault vault, UiStateStore uiState, ILogger<VaultIdleLock> logger)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(uiState);
        ArgumentNullException.ThrowIfNull(logger);

        _vault = vault;
        _uiState = uiState;
        _logger = logger;
        _timer = new Timer(_ => _ = LockIfIdleAsync(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>Raised, off the UI thread, when the vault was locked because nobody used Allalin.</summary>
    public event EventHandler? LockedForInactivity;

    /// <summary>How long Allalin may go unused before the vault locks; null is never.</summary>
    public TimeSpan? LockAfter => _lockAfter;

    /// <summary>Notes that someone used Allalin just now, which starts the countdown again.</summary>
    public void RecordActivity() => Interlocked.Exchange(ref _lastActivityTicks, Environment.TickCount64);

    /// <summary>Reads the period chosen last time; a missing or unreadable value keeps the default.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _uiState.LoadAsync(LockAfterKey, cancellationToken).ConfigureAwait(false);
        if (stored.TryGetValue(LockAfterKey, out var value) && TryParse(value, out var lockAfter))
        {
            _lockAfter = lockAfter;
        }
    }

    /// <summary>
    /// Applies <paramref name="lockAfter"/> at once and remembers it; false when it could not be
    /// remembered for the next launch.
    /// </summary>
    public async Task<bool> SetAsync(TimeSpan? lockAfter, CancellationToken cancellationToken = default)
    {
        _lockAfter = lockAfter;
        RecordActivity();
        try
        {
            await _uiState.SetAsync(LockAfterKey, Format(lockAfter), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The credential lock timeout could not be stored");
            return false;
        }
    }

    /// <summary>Locks the vault now; false when it has no master password to lock with.</summary>
    public async Task<bool> LockNowAsync(CancellationToken cancellationToken = default)
    {
        if (_vault.EncryptedFileStore is not { IsProtectedByMasterPassword: true, IsLocked: false } store)
        {
            return false;
        }

        return await store.LockAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => _timer.Dispose();

    private async Task LockIfIdleAsync()
    {
        if (_lockAfter is not { } lockAfter
            || Environment.TickCount64 - Interlocked.Read(ref _lastActivityTicks) < (long)lockAfter.TotalMilliseconds)
        {
            return;
        }

        try
        {
            if (await LockNowAsync().ConfigureAwait(false))
            {
                _logger.LogInformation("Credentials locked after {Minutes} minutes without activity", (long)lockAfter.TotalMinutes);
                LockedForInactivity?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The credentials could not be locked after a period without activity");
        }
    }

    private static string Format(TimeSpan? lockAfter) => lockAfter is { } after
        ? ((long)after.TotalMinutes).ToString(CultureInfo.InvariantCulture)
        : NeverValue;

    private static bool TryParse(string value, out TimeSpan? lockAfter)
    {
        lockAfter = null;
        if (value == NeverValue)
        {
            return true;
        }

        if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) && minutes > 0)
        {
            lockAfter = TimeSpan.FromMinutes(minutes);
            return true;
        }

        return false;
    }
}
