using Allalin.Core;

namespace Allalin.Providers;

/// <summary>One part of a session upload: its 1-based number and its byte range in the source.</summary>
internal sealed record UploadPart(int Number, long Offset, long Length);

/// <summary>How a session upload is cut into parts, and how the parts are sent.</summary>
internal static class UploadSessionParts
{
    /// <summary>
    /// The part size for <paramref name="length"/> bytes: <paramref name="preferred"/>, grown until
    /// the parts fit in <paramref name="maximumParts"/>, and kept within the storage's bounds.
    /// </summary>
    public static long ChoosePartSize(long length, long preferred, long minimum, long maximum, int maximumParts)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        var size = Math.Clamp(preferred, minimum, maximum);
        // The smallest size that fits the length in the most parts allowed, rounded up.
        var needed = (length + maximumParts - 1) / maximumParts;
        return Math.Clamp(Math.Max(size, needed), minimum, maximum);
    }

    /// <summary>The parts of <paramref name="length"/> bytes at <paramref name="partSize"/> each; the last may be shorter.</summary>
    public static IReadOnlyList<UploadPart> Plan(long length, long partSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(partSize);
        var parts = new List<UploadPart>();
        for (long offset = 0; offset < length; offset += partSize)
        {
            parts.Add(new UploadPart(parts.Count + 1, offset, Math.Min(partSize, length - offset)));
        }

        // An empty source is still one (empty) part, so a session always has something to commit.
        if (parts.Count == 0)
        {
            parts.Add(new UploadPart(1, 0, 0));
        }

        return parts;
    }

    /// <summary>The bytes of one part, read into memory, as the SDKs take a part they can rewind.</summary>
    public static async Task<MemoryStream> ReadPartAsync(ResumableUploadSource source, UploadPart part, CancellationToken cancellationToken)
    {
        var stream = await source.OpenRangeAsync(part.Offset, part.Length, cancellationToken).ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        {
            var buffer = new MemoryStream(checked((int)part.Length));
            await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            buffer.Position = 0;
            return buffer;
        }
    }

    /// <summary>Sends <paramref name="parts"/>, at most <paramref name="maximumParallel"/> at once; the first failure ends the run.</summary>
    public static Task RunAsync(
        IEnumerable<UploadPart> parts,
        int maximumParallel,
        Func<UploadPart, CancellationToken, Task> send,
        CancellationToken cancellationToken) =>
        Parallel.ForEachAsync(
            parts,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maximumParallel), CancellationToken = cancellationToken },
            async (part, token) => await send(part, token).ConfigureAwait(false));
}

/// <summary>
/// The progress of a session upload whose parts go up side by side: the bytes of finished parts,
/// plus what each part in flight has sent so far.
/// </summary>
internal sealed class PartProgress
{
    private readonly CumulativeProgressReporter _reporter;
    private readonly Dictionary<int, long> _inFlight = [];
    private readonly object _sync = new();
    private long _stored;

    /// <param name="reporter">Where the running total goes.</param>
    /// <param name="alreadyStored">The bytes the storage already held before this attempt.</param>
    public PartProgress(CumulativeProgressReporter reporter, long alreadyStored)
    {
        _reporter = reporter;
        _stored = alreadyStored;
    }

    /// <summary>Reports what is stored before any part is sent.</summary>
    public void Start() => _reporter.Report(StoredBytes());

    /// <summary>Part <paramref name="number"/> has sent <paramref name="bytesInPart"/> of its bytes.</summary>
    public void Sent(int number, long bytesInPart)
    {
        long total;
        lock (_sync)
        {
            _inFlight[number] = bytesInPart;
            total = _stored + _inFlight.Values.Sum();
        }

        _reporter.Report(total);
    }

    /// <summary>Part <paramref name="number"/> is stored, all <paramref name="length"/> bytes of it.</summary>
    public void Finished(int number, long length)
    {
        long total;
        lock (_sync)
        {
            _inFlight.Remove(number);
            _stored += length;
            total = _stored + _inFlight.Values.Sum();
        }

        _reporter.Report(total);
    }

    /// <summary>Part <paramref name="number"/> failed; what it sent no longer counts.</summary>
    public void Abandoned(int number)
    {
        lock (_sync)
        {
            _inFlight.Remove(number);
        }
    }

    /// <summary>The bytes of the parts the storage holds.</summary>
    public long StoredBytes()
    {
        lock (_sync)
        {
            return _stored;
        }
    }
}

/// <summary>An SDK's byte count for one part, handed on to <see cref="PartProgress"/>.</summary>
internal sealed class PartBytesProgress(PartProgress progress, int number) : IProgress<long>
{
    public void Report(long value) => progress.Sent(number, value);
}

/// <summary>An SDK's running byte count, handed on to a <see cref="CumulativeProgressReporter"/>.</summary>
internal sealed class ByteCountProgress(CumulativeProgressReporter reporter) : IProgress<long>
{
    public void Report(long value) => reporter.Report(value);
}
