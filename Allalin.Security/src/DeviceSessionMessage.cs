/*
 * Holds one session message as a flat value whose fields mean something only for its Kind. The
 * static factories fill just the fields their kind uses and leave the rest at the constructor
 * defaults. DeviceSessionProtocol.Encode reads these fields to build a record body, and TryDecode
 * builds instances through the same factories, so a decoded message has the same shape as one
 * built locally.
 */
namespace Allalin.Security;

/// <summary>One decrypted application message on an established device session.</summary>
internal readonly record struct DeviceSessionMessage
{
    /// <summary>
    /// The optional named parameters let each factory set only its own fields. Operation is empty
    /// when built here, but it is null in default(DeviceSessionMessage), which TryDecode hands out
    /// when decoding fails.
    /// </summary>
    public DeviceSessionMessage(
        DeviceSessionMessageKind Kind,
        Guid RequestId = default,
        string Operation = "",
        uint TimeoutMilliseconds = 0,
        DeviceResponseStatus Status = DeviceResponseStatus.Ok,
        ReadOnlyMemory<byte> Body = default,
        ulong PingId = 0,
        DeviceSessionCloseReason CloseReason = DeviceSessionCloseReason.Normal)
    {
        this.Kind = Kind;
        this.RequestId = RequestId;
        this.Operation = Operation;
        this.TimeoutMilliseconds = TimeoutMilliseconds;
        this.Status = Status;
        this.Body = Body;
        this.PingId = PingId;
        this.CloseReason = CloseReason;
    }

    /// <summary>
    /// Selects which other fields carry meaning: RequestId for Request, Response and Cancel, PingId
    /// for Ping and Pong, and CloseReason for Close.
    /// </summary>
    public DeviceSessionMessageKind Kind { get; init; }

    public Guid RequestId { get; init; }

    public string Operation { get; init; }

    /// <summary>The request deadline as the caller granted it; zero otherwise.</summary>
    public uint TimeoutMilliseconds { get; init; }

    /// <summary>
    /// Defaults to Ok, so messages that are not Responses also report Ok; check Kind before reading
    /// this.
    /// </summary>
    public DeviceResponseStatus Status { get; init; }

    /// <summary>
    /// Decoded messages slice this from the plaintext without copying it. Record equality compares
    /// the memory reference, offset and length, not the bytes.
    /// </summary>
    public ReadOnlyMemory<byte> Body { get; init; }

    public ulong PingId { get; init; }

    public DeviceSessionCloseReason CloseReason { get; init; }

    /// <summary>
    /// Checks nothing. Encode writes an out-of-range timeout or an invalid operation as given, and
    /// TryDecode on the other side then rejects the record.
    /// </summary>
    public static DeviceSessionMessage Request(Guid requestId, string operation, uint timeoutMilliseconds, ReadOnlyMemory<byte> body) =>
        new(DeviceSessionMessageKind.Request, requestId, operation, timeoutMilliseconds, Body: body);

    public static DeviceSessionMessage Response(Guid requestId, DeviceResponseStatus status, ReadOnlyMemory<byte> body = default) =>
        new(DeviceSessionMessageKind.Response, requestId, Status: status, Body: body);

    public static DeviceSessionMessage Cancel(Guid requestId) =>
        new(DeviceSessionMessageKind.Cancel, requestId);

    public static DeviceSessionMessage Ping(ulong pingId) =>
        new(DeviceSessionMessageKind.Ping, PingId: pingId);

    public static DeviceSessionMessage Pong(ulong pingId) =>
        new(DeviceSessionMessageKind.Pong, PingId: pingId);

    public static DeviceSessionMessage Close(DeviceSessionCloseReason reason) =>
        new(DeviceSessionMessageKind.Close, CloseReason: reason);

    /// <summary>
    /// Yields all eight fields in constructor order for positional deconstruction.
    /// </summary>
    public void Deconstruct(
        out DeviceSessionMessageKind Kind,
        out Guid RequestId,
        out string Operation,
        out uint TimeoutMilliseconds,
        out DeviceResponseStatus Status,
        out ReadOnlyMemory<byte> Body,
        out ulong PingId,
        out DeviceSessionCloseReason CloseReason)
    {
        Kind = this.Kind;
        RequestId = this.RequestId;
        Operation = this.Operation;
        TimeoutMilliseconds = this.TimeoutMilliseconds;
        Status = this.Status;
        Body = this.Body;
        PingId = this.PingId;
        CloseReason = this.CloseReason;
    }
}
