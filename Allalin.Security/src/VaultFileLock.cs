namespace Allalin.Security;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// An exclusive lock on a credential vault file, held for as long as a decision about it is being made.
/// </summary>
/// <remarks>
/// <para>
/// The lock is a separate file beside the vault, opened with <see cref="FileShare.None"/>. Two running copies
/// of the application that both check the vault and then write it would otherwise both act on what they saw,
/// and the later write would decide the file.
/// </para>
/// <para>
/// It is meant to be held briefly. It is a best-effort protection, not a security boundary: anyone who can open
/// the vault file can ignore the lock altogether.
/// </para>
/// </remarks>
public sealed class VaultFileLock : IDisposable
{
    /// <summary>
    /// How long an instance waits for another to finish before giving up: thirty seconds.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The first pause between two tries, doubling up to <see cref="LongestPause"/>. A file lock offers no
    /// async wait, so it has to be polled for.
    /// </summary>
    private static readonly TimeSpan FirstPause = TimeSpan.FromMilliseconds(5);

    /// <summary>The longest pause between two tries.</summary>
    private static readonly TimeSpan LongestPause = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// What the lock file is called: the vault's own name with this appended, next to it.
    /// </summary>
    public const string LockSuffix = ".lock";

    /// <summary>
    /// What is reported when another instance still holds the lock.
    /// </summary>
    public const string BusyMessage =
        "Another copy of Allalin is still writing its credential file, so this one could not open it. Try again " +
        "in a moment.";

    /// <summary>
    /// What is reported when the lock file or its directory could not be created or opened.
    /// </summary>
    public const string UnusableMessage =
        "Allalin could not lock its credential file. Check that it can write to its application data folder.";

    /// <summary>
    /// The open, exclusive handle. <c>null</c> only after <see cref="Dispose"/>.
    /// </summary>
    private FileStream? _stream;

    /// <summary>
    /// Private: only Acquire and AcquireAsync create instances, and only with a stream they have
    /// already opened.
    /// </summary>
    private VaultFileLock(FileStream stream) => _stream = stream;

    /// <summary>
    /// The exact path <see cref="Acquire"/> locks for <paramref name="path"/>: its full path with
    /// <see cref="LockSuffix"/> appended.
    /// </summary>
    public static string LockPathFor(string path) => Path.GetFullPath(path) + LockSuffix;

    /// <summary>
    /// Waits, up to <paramref name="timeout"/> or <see cref="DefaultTimeout"/>, to become the only instance
    /// working on <paramref name="path"/>'s credential file.
    /// </summary>
    /// <param name="path">The credential file whose vault is being decided.</param>
    /// <exception cref="ArgumentException"><paramref name="path"/> is <see langword="null"/>, empty or whitespace.</exception>
    /// <exception cref="CredentialVaultUnavailableException">
    /// Another instance still held the lock when the wait ran out, or the file could not be locked at all.
    /// </exception>
    public static VaultFileLock Acquire(string path, TimeSpan? timeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The directory is made once, before waiting. A failure there throws UnusableMessage at
        // once rather than being waited out.
        var lockPath = PrepareLockPath(path);
        // The deadline is wall-clock UTC. A zero timeout still makes one attempt, because the open
        // is tried before the deadline check.
        var giveUpAt = DateTime.UtcNow + (timeout ?? DefaultTimeout);
        var pause = FirstPause;
        while (true)
        {
            // Tried before any pause, so an uncontended lock is taken with no delay.
            if (TryOpen(lockPath, out var stream))
            {
                return new VaultFileLock(stream);
            }

            // Checked only after a failed try, so the last attempt can land up to one pause past
            // the deadline.
            if (DateTime.UtcNow >= giveUpAt)
            {
                throw new CredentialVaultUnavailableException(BusyMessage);
            }

            // Blocks the calling thread. AcquireAsync is the non-blocking form.
            Thread.Sleep(pause);
            // The pauses run 5, 10, 20, 40, 80, then 100 ms from there on.
            pause = Next(pause);
        }
    }

    /// <summary>
    /// Waits, cooperatively and without blocking a thread, to become the only instance working on
    /// <paramref name="path"/>'s credential file.
    /// </summary>
    /// <remarks>
    /// The backoff, the timeout and the failures are otherwise identical to <see cref="Acquire"/>.
    /// </remarks>
    /// <param name="path">The credential file whose vault is being decided.</param>
    /// <exception cref="ArgumentException"><paramref name="path"/> is <see langword="null"/>, empty or whitespace.</exception>
    /// <exception cref="CredentialVaultUnavailableException">
    /// Another instance still held the lock when the wait ran out, or the file could not be locked at all.
    /// </exception>
    /// <exception cref="OperationCanceledException">The caller cancelled before the wait ran out.</exception>
    public static async Task<VaultFileLock> AcquireAsync(
        string path, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var lockPath = PrepareLockPath(path);
        var giveUpAt = DateTime.UtcNow + (timeout ?? DefaultTimeout);
        var pause = FirstPause;
        while (true)
        {
            // Cancellation is checked before every attempt, not only during the delay.
            cancellationToken.ThrowIfCancellationRequested();
            if (TryOpen(lockPath, out var stream))
            {
                return new VaultFileLock(stream);
            }

            if (DateTime.UtcNow >= giveUpAt)
            {
                throw new CredentialVaultUnavailableException(BusyMessage);
            }

            // Task.Delay throws OperationCanceledException if the token fires during the pause.
            await Task.Delay(pause, cancellationToken).ConfigureAwait(false);
            pause = Next(pause);
        }
    }

    /// <summary>Releases the lock. Safe to call more than once.</summary>
    public void Dispose() => Interlocked.Exchange(ref _stream, null)?.Dispose();

    /// <summary>
    /// Where <see cref="LockPathFor"/> points, with its directory created if it does not exist yet.
    /// </summary>
    private static string PrepareLockPath(string path)
    {
        var lockPath = LockPathFor(path);
        // Taken from the full path, so it is null or empty only for a root. In that case there is
        // nothing to create.
        var directory = Path.GetDirectoryName(lockPath);
        try
        {
            if (!string.IsNullOrEmpty(directory))
            {
                // Does nothing if the directory already exists.
                Directory.CreateDirectory(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new CredentialVaultUnavailableException(UnusableMessage, exception);
        }

        return lockPath;
    }

    /// <summary>
    /// Takes the lock on <paramref name="lockPath"/> if nobody holds it, handing back a stream opened with
    /// <see cref="FileShare.None"/>.
    /// </summary>
    /// <remarks>
    /// Outside Windows, an access refusal is real and is thrown rather than waited out; anything else that
    /// stops the open is treated as another holder.
    /// </remarks>
    private static bool TryOpen(string lockPath, out FileStream stream)
    {
        // Owner-only, as the lock is filesystem state on a multi-user machine.
        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
        };
        // UnixCreateMode takes effect only when the lock file is created. An existing lock file
        // keeps its permissions.
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        try
        {
            stream = new FileStream(lockPath, options);

            return true;
        }
        catch (UnauthorizedAccessException exception) when (!OperatingSystem.IsWindows())
        {
            // Outside Windows this means the file's permissions forbid access, which waiting
            // cannot change. It fails immediately.
            throw new CredentialVaultUnavailableException(UnusableMessage, exception);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // Held by someone else. Wait for them; the deadline turns this into the answer.
            stream = null!;

            // On Windows, an access refusal also lands here, so it is waited out and reported as
            // BusyMessage at the deadline.
            return false;
        }
    }

    /// <summary>Double the pause, up to <see cref="LongestPause"/>.</summary>
    private static TimeSpan Next(TimeSpan pause) => pause * 2 < LongestPause ? pause * 2 : LongestPause;
}
