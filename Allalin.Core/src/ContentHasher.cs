using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Allalin.Core;

/// <summary>
/// Computes several <see cref="ContentChecksum"/> values of one stream in a single pass over
/// its bytes.
/// </summary>
/// <remarks>
/// <para>
/// Bytes go in with <see cref="Append(ReadOnlySpan{byte})"/> in the order they are read;
/// <see cref="Finish"/> completes every digest. Disposing without finishing abandons them.
/// </para>
/// <para>
/// The count of bytes hashed is kept because a caller handed a stream can
/// trust neither that the stream was rewound nor that it ended.
/// </para>
/// <para>
/// One instance per file.
/// </para>
/// </remarks>
public sealed class ContentHasher : IDisposable
{
    private readonly IncrementalHash? _md5;
    private readonly IncrementalHash? _sha1;
    private readonly IncrementalHash? _sha256;
    /// <summary>
    /// Dropbox needs two SHA-256 states: one over the current 4 MiB block, one over the finished
    /// block hashes.
    /// </summary>
    private readonly IncrementalHash? _dropboxBlock;
    private readonly IncrementalHash? _dropboxOverall;
    private readonly bool _crc32C;
    private readonly bool _crc32;

    private uint _crc32CValue;
    private uint _crc32Value;
    /// <summary>
    /// Bytes in the current Dropbox block. It stays below BlockBytes between calls because a full
    /// block is flushed at once.
    /// </summary>
    private long _dropboxBlockFilled;
    /// <summary>
    /// Set by both Finish and Dispose, so Append or Finish after either throws
    /// ObjectDisposedException.
    /// </summary>
    private bool _finished;

    /// <summary>Creates a hasher for each of <paramref name="algorithms"/>; duplicates are computed once.</summary>
    public ContentHasher(IEnumerable<ChecksumAlgorithm> algorithms)
    {
        ArgumentNullException.ThrowIfNull(algorithms);

        // Distinct keeps a repeated algorithm from creating a second hasher over the first.
        foreach (var algorithm in algorithms.Distinct())
        {
            switch (algorithm)
            {
                case ChecksumAlgorithm.Md5:
                    _md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
                    break;
                case ChecksumAlgorithm.Sha1:
                    _sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
                    break;
                case ChecksumAlgorithm.Sha256:
                    _sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    break;
                case ChecksumAlgorithm.Crc32C:
                    _crc32C = true;
                    break;
                case ChecksumAlgorithm.Crc32:
                    _crc32 = true;
                    break;
                case ChecksumAlgorithm.DropboxContentHash:
                    _dropboxBlock = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    _dropboxOverall = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    break;
                default:
                    // The enum's zero value and undefined numbers land here and throw.
                    throw new ArgumentOutOfRangeException(nameof(algorithms), algorithm, "Not a checksum algorithm.");
            }
        }
    }

    /// <summary>How many bytes have been appended.</summary>
    public long BytesHashed { get; private set; }

    /// <summary>Whether any digest is being computed at all.</summary>
    public bool IsEmpty => _md5 is null && _sha1 is null && _sha256 is null
        && _dropboxOverall is null && !_crc32C && !_crc32;

    /// <summary>Appends the next bytes of the stream.</summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(_finished, this);

        // An empty span changes nothing, not even BytesHashed.
        if (data.IsEmpty)
        {
            return;
        }

        _md5?.AppendData(data);
        _sha1?.AppendData(data);
        _sha256?.AppendData(data);

        if (_crc32C)
        {
            _crc32CValue = Crc32C.Append(_crc32CValue, data);
        }

        if (_crc32)
        {
            _crc32Value = Crc32Ieee.Append(_crc32Value, data);
        }

        if (_dropboxBlock is not null)
        {
            AppendDropbox(data);
        }

        BytesHashed += data.Length;
    }

    /// <summary>Appends a read of bytes that do not live in one span.</summary>
    public void Append(ReadOnlySequence<byte> data)
    {
        foreach (var segment in data)
        {
            Append(segment.Span);
        }
    }

    /// <summary>
    /// Reads a stream to its end (or <paramref name="count"/> bytes, when one is given) and
    /// appends what it reads.
    /// </summary>
    public async Task AppendAsync(Stream source, long? count, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(256 * 1024);
        try
        {
            var left = count;

            // With no count this reads to the end. A count of 0 reads nothing, and a positive
            // count reads exactly that many bytes.
            while (left is null or not 0)
            {
                // Never asks for more than is left, so no byte past count is consumed. With count
                // 300 KiB and a 256 KiB buffer, the reads are 256 KiB and then 44 KiB.
                var want = (int)Math.Min(buffer.Length, left ?? buffer.Length);
                var read = await source.ReadAsync(buffer.AsMemory(0, want), cancellationToken).ConfigureAwait(false);

                if (read == 0)
                {
                    if (left is null)
                    {
                        break;
                    }

                    // A count the stream cannot supply throws. Bytes read before the end have
                    // already been appended.
                    throw new EndOfStreamException("The file ended before the bytes to check were read.");
                }

                Append(buffer.AsSpan(0, read));
                left -= read;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>Completes every digest there is to compute, in a fixed order.</summary>
    /// <returns>What was computed.</returns>
    public IReadOnlyList<ContentChecksum> Finish()
    {
        ObjectDisposedException.ThrowIf(_finished, this);
        // Set first, because GetHashAndReset leaves each hash empty; a second Finish would
        // otherwise return digests of nothing.
        _finished = true;

        // Results come in a fixed order: MD5, SHA-1, SHA-256, CRC32C, CRC32, Dropbox.
        var computed = new List<ContentChecksum>();

        if (_md5 is not null)
        {
            computed.Add(ContentChecksum.FromBytes(ChecksumAlgorithm.Md5, _md5.GetHashAndReset()));
        }

        if (_sha1 is not null)
        {
            computed.Add(ContentChecksum.FromBytes(ChecksumAlgorithm.Sha1, _sha1.GetHashAndReset()));
        }

        if (_sha256 is not null)
        {
            computed.Add(ContentChecksum.FromBytes(ChecksumAlgorithm.Sha256, _sha256.GetHashAndReset()));
        }

        if (_crc32C)
        {
            computed.Add(ContentChecksum.FromCrc(ChecksumAlgorithm.Crc32C, _crc32CValue));
        }

        if (_crc32)
        {
            computed.Add(ContentChecksum.FromCrc(ChecksumAlgorithm.Crc32, _crc32Value));
        }

        if (_dropboxBlock is not null && _dropboxOverall is not null)
        {
            // An empty file has no blocks, and Dropbox's definition digests none of them.
            if (_dropboxBlockFilled > 0)
            {
                // Flushes a final partial block. An 8 MiB file was fully flushed by AppendDropbox
                // and gives two block hashes; 9 MiB gives three.
                _dropboxOverall.AppendData(_dropboxBlock.GetHashAndReset());
            }

            computed.Add(ContentChecksum.FromBytes(ChecksumAlgorithm.DropboxContentHash, _dropboxOverall.GetHashAndReset()));
        }

        return computed;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _finished = true;

        _md5?.Dispose();
        _sha1?.Dispose();
        _sha256?.Dispose();
        _dropboxBlock?.Dispose();
        _dropboxOverall?.Dispose();
    }

    // Dropbox's rule: cut the content into 4 MiB blocks from the start, hash each with SHA-256,
    // then SHA-256 the concatenated block hashes.
    private void AppendDropbox(ReadOnlySpan<byte> data)
    {
        while (!data.IsEmpty)
        {
            // Takes what fits in the current block. With 10 bytes of room and 25 bytes given, 10
            // close the block and 15 start the next.
            var take = (int)Math.Min(DropboxContentHash.BlockBytes - _dropboxBlockFilled, data.Length);
            _dropboxBlock!.AppendData(data[..take]);
            _dropboxBlockFilled += take;
            data = data[take..];

            // Exactly full: the block's hash joins the overall hash and a new block starts at 0.
            if (_dropboxBlockFilled == DropboxContentHash.BlockBytes)
            {
                _dropboxOverall!.AppendData(_dropboxBlock.GetHashAndReset());
                _dropboxBlockFilled = 0;
            }
        }
    }
}
