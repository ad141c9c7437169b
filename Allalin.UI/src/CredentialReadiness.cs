namespace Allalin.UI;

using System.Threading;
using System.Threading.Tasks;

using Allalin.Security;

/// <summary>
/// Whether anything behind the app is ready to hand credentials over - and what
/// to wait on when it is not.
/// </summary>
/// <remarks>
/// <para>
/// A program with no vault is ready forever, so every caller can be written as
/// if credentials always arrive. In the app, a caller whose credentials are
/// locked waits for the unlock rather than erroring out.
/// </para>
/// </remarks>
public sealed class CredentialReadiness : IDisposable
{
    /// <summary>A readiness that never waits - for programs without a vault.</summary>
    public static CredentialReadiness AlwaysReady { get; } = new((EncryptedFileCredentialStore?)null);

    private readonly EncryptedFileCredentialStore? _store;
    private readonly object _sync = new();
    /// <summary>
    /// Continuations run asynchronously so that waiters do not resume inside Settle while it holds
    /// the lock.
    /// </summary>
    private TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _disposed;

    /// <summary>Watches the vault's encrypted-file store.</summary>
    public CredentialReadiness(CredentialVault vault)
        : this((vault ?? throw new ArgumentNullException(nameof(vault))).EncryptedFileStore)
    {
    }

    /// <summary>Watches the store the readiness should reflect; null is
    /// "nothing to wait for".</summary>
    public CredentialReadiness(EncryptedFileCredentialStore? store)
    {
        _store = store;
        if (_store is null)
        {
            // With no store there is nothing to wait for, so the task completes at once and no
            // events are ever raised.
            _ready.TrySetResult();
            return;
        }

        _store.StateChanged += OnStateChanged;
        // Settled at construction so that a store that is already locked starts with a pending
        // task.
        Settle();
    }

    /// <summary>Fired when readiness returns after having been withheld.</summary>
    public event EventHandler? BecameReady;

    /// <summary>Fired when readiness is withdrawn - the store locked while it
    /// was ready, not on every change.</summary>
    public event EventHandler? BecameLocked;

    /// <summary>Whether credentials can be read right now.</summary>
    public bool IsReady => _store is not { IsLocked: true };

    /// <summary>
    /// Resolves when the store unlocks, immediately when it already has. Each
    /// lock takes a fresh resolution, so a caller waiting across
    /// lock/unlock/lock does not wake for a ready it never saw.
    /// </summary>
    public Task WaitUntilReadyAsync(CancellationToken cancellationToken = default)
    {
        Task waitFor;
        lock (_sync)
        {
            // Readiness is checked under the lock, so a waiter cannot pick up a task that Settle
            // is about to replace.
            if (IsReady)
            {
                return Task.CompletedTask;
            }

            waitFor = _ready.Task;
        }

        // The wait runs outside the lock; cancellation ends only this caller's wait.
        return waitFor.WaitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        if (_store is not null)
        {
            _store.StateChanged -= OnStateChanged;
        }
    }

    private void OnStateChanged(object? sender, EventArgs args)
    {
        Settle();
    }

    private void Settle()
    {
        var becameReady = false;
        var becameLocked = false;
        lock (_sync)
        {
            if (IsReady)
            {
                // TrySetResult returns true only on the transition, so repeated unlocked
                // notifications raise BecameReady once.
                becameReady = _ready.TrySetResult();
            }
            else if (_ready.Task.IsCompleted)
            {
                // Withdrawn: later waiters must wait for the next unlock, not
                // observe the previous one.
                _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                becameLocked = true;
            }
        }

        // Events are raised outside the lock, so a handler can call back into this class without
        // deadlocking.
        if (becameReady)
        {
            Raise(BecameReady);
        }

        if (becameLocked)
        {
            Raise(BecameLocked);
        }
    }

    private void Raise(EventHandler? handler)
    {
        try
        {
            handler?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // A subscriber must not stop the readiness from settling.
        }
    }
}
