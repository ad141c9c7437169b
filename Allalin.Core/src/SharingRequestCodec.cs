/*
 * Maps wire operation names to sharing operations and converts between a request and a binary
 * body. The body is a version byte, a 16-byte big-endian connection id, a flags byte, an optional
 * 16-byte target id, and then the payload. TryDecode checks every field before it builds a
 * request. Encode writes the same layout, so its output decodes back to the same request and
 * payload.
 */
using System.Buffers.Binary;

namespace Allalin.Core;

public static class SharingRequestCodec
{
    /// <summary>
    /// Several wire names share one operation, so access is checked per operation rather than per
    /// name. Lookup is case-sensitive because of the Ordinal comparer.
    /// </summary>
    private static readonly Dictionary<string, SharingOperation> Operations =
        new(StringComparer.Ordinal)
        {
            ["storage.browse"] = SharingOperation.Browse,
            ["storage.browse.next"] = SharingOperation.Browse,
            ["storage.details"] = SharingOperation.Browse,
            ["storage.close"] = SharingOperation.Browse,
            ["storage.download"] = SharingOperation.Download,
            ["storage.download.read"] = SharingOperation.Download,
            ["storage.upload"] = SharingOperation.Upload,
            ["storage.upload.write"] = SharingOperation.Upload,
            ["storage.upload.complete"] = SharingOperation.Upload,
            ["storage.create-folder"] = SharingOperation.CreateFolder,
            ["storage.rename"] = SharingOperation.Rename,
            ["storage.move"] = SharingOperation.Move,
            ["storage.copy"] = SharingOperation.Copy,
            ["storage.delete"] = SharingOperation.Delete
        };

    public const string ListConnectionsOperation = "storage.connections";
    public const byte FormatVersion = 1;

    private const int GuidBytes = 16;
    /// <summary>
    /// Version byte, connection id and flags byte make 18 bytes; with a target id the header grows
    /// to 34 bytes.
    /// </summary>
    private const int FixedHeaderBytes = 1 + GuidBytes + 1;
    private const byte ReplacesExistingFlag = 1;
    private const byte CreatesFoldersFlag = 1 << 1;
    private const byte HasTargetFlag = 1 << 2;
    /// <summary>
    /// Mask of the three defined flag bits, value 7, used to reject bodies that set any other bit.
    /// </summary>
    private const byte KnownFlags = ReplacesExistingFlag | CreatesFoldersFlag | HasTargetFlag;

    public static IReadOnlyCollection<string> OperationNames => Operations.Keys;

    public static SharingOperation? OperationFor(string? operationName) =>
        operationName != null && Operations.TryGetValue(operationName, out var operation) ? operation : null;

    public static bool TryDecode(
        string? operationName,
        ReadOnlyMemory<byte> body,
        out SharingAccessRequest? request,
        out ReadOnlyMemory<byte> payload)
    {
        request = null;
        payload = ReadOnlyMemory<byte>.Empty;
        var operation = OperationFor(operationName);
        if (operation == null || body.Length < FixedHeaderBytes)
            return false;

        ReadOnlySpan<byte> source = body.Span;
        // The flags byte sits at offset 17, right after the connection id at offsets 1 to 16. The
        // 18-byte minimum checked above makes this read in range.
        byte flags = source[17];
        // A flags byte of 0x08 fails: ~7 keeps every bit above bit 2, so ~7 & 0x08 is 0x08, not
        // zero.
        if (source[0] != FormatVersion || (~KnownFlags & flags) != 0)
            return false;

        bool hasTarget = (flags & HasTargetFlag) != 0;
        int requestBytes = FixedHeaderBytes + (hasTarget ? GuidBytes : 0);
        if (body.Length < requestBytes)
            return false;

        var connectionId = ReadGuid(source[1..]);
        Guid? targetId = hasTarget ? ReadGuid(source[FixedHeaderBytes..]) : null;
        var replaces = (flags & ReplacesExistingFlag) != 0;
        var createsFolders = (flags & CreatesFoldersFlag) != 0;
        // With no target, targetId is null, so it compares unequal to both Guid.Empty and
        // connectionId and passes. A target equal to the source is refused. Each flag must also be
        // allowed for the decoded operation.
        if (connectionId == Guid.Empty || targetId == Guid.Empty || targetId == connectionId ||
            (hasTarget && !SharingAccessRequest.CanTargetAnotherConnection(operation.Value)) ||
            (replaces && !SharingAccessRequest.CanReplace(operation.Value)) ||
            (createsFolders && !SharingAccessRequest.CanCreateFolders(operation.Value)))
            return false;

        request = new SharingAccessRequest(operation.Value, connectionId, targetId, replaces, createsFolders);
        // Slicing ReadOnlyMemory shares the caller's buffer; the payload is a view past the
        // header, not a copy.
        payload = body[requestBytes..];
        return true;
    }

    /// <summary>
    /// The body <see cref="TryDecode"/> reads back as <paramref name="request"/> followed by
    /// <paramref name="payload"/>.
    /// </summary>
    public static byte[] Encode(SharingAccessRequest request, ReadOnlySpan<byte> payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        var hasTarget = request.TargetConnectionId is not null;
        var headerBytes = FixedHeaderBytes + (hasTarget ? GuidBytes : 0);
        var body = new byte[headerBytes + payload.Length];
        body[0] = FormatVersion;
        WriteGuid(body.AsSpan(1), request.ConnectionId);
        // Builds the flags byte in the same bit positions TryDecode tests.
        body[17] = (byte)((request.ReplacesExisting ? ReplacesExistingFlag : 0)
            | (request.CreatesFolders ? CreatesFoldersFlag : 0)
            | (hasTarget ? HasTargetFlag : 0));
        if (request.TargetConnectionId is { } target)
            WriteGuid(body.AsSpan(FixedHeaderBytes), target);
        payload.CopyTo(body.AsSpan(headerBytes));
        return body;
    }

    /// <summary>
    /// Encode sizes the array so both the connection id and the target id fit. Nonetheless, a short
    /// destination or a partial write throws here rather than leaving a bad header.
    /// </summary>
    private static void WriteGuid(Span<byte> destination, Guid value)
    {
        if (!value.TryWriteBytes(destination, bigEndian: true, out var written) || written != GuidBytes)
            throw new InvalidOperationException("A Connection id could not be written.");
    }

    /// <summary>
    /// Big-endian on both sides keeps encode and decode byte-for-byte symmetric.
    /// </summary>
    private static Guid ReadGuid(ReadOnlySpan<byte> source) => new(source[..GuidBytes], bigEndian: true);
}
