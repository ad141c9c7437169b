namespace Allalin.UI;

using System;
using System.IO;

/// <summary>
/// An OS-enforced single-owner lock over one file: the gate a process holds while it writes
/// a resource, so a second process that asks is refused instead of racing the first
/// (<seealso cref="FileShare.None"/>).
/// </summary>
public sealed class ExclusiveFileLock : IDisposable
{
    /// <summary>
    /// Null once disposed; the open stream is the lock itself, so closing it releases the claim.
    /// </summary>
    private FileStream? _stream;

    private ExclusiveFileLock(string path, FileStream stream)
    {
        Path = path;
        _stream = stream;
    }

    public string Path { get; }

    public bool IsHeld => _stream is not null;

    /// <summary>
    /// Claims the file for this process, or <c>null</c> when another process holds it. The
    /// file's existence is not the claim - a holder may legitimately leave one behind -
    /// so a leftover file is claimed, never mistaken for a held lock.
    /// </summary>
    public static ExclusiveFileLock? TryAcquire(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            // Creating the parent first keeps a missing folder from failing the open, which would
            // otherwise read as a lock held elsewhere.
            Directory.CreateDirectory(directory);
        }

        try
        {
            // FileShare.None is the exclusion: while this stream stays open, any other open of the
            // file fails. OpenOrCreate claims a leftover file as well as a new one.
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
            return new ExclusiveFileLock(path, stream);
        }
        catch (IOException)
        {
            // The OS refuses a second holder as an IOException: that is not-my-lock,
            // never a crash of the caller.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // A path the account cannot write is not its lock either; the caller reads it
            // the same as one another process holds.
            return null;
        }
    }

    /// <summary>
    /// Safe to call twice; afterwards IsHeld is false. The file itself is left on disk.
    /// </summary>
    public void Dispose()
    {
        _stream?.Dispose();
        _stream = null;
    }
}
