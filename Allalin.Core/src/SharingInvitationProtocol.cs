using System.IO;

namespace Allalin.Core;

/// <summary>
/// How the owner's invitations and their answers travel between the two devices.
/// </summary>
public static class SharingInvitationProtocol
{
    /// <summary>The names of the sharing operations.</summary>
    public static IReadOnlyList<string> OperationNames { get; } = [Invite, Withdraw, Respond];

    /// <summary><see cref="OperationNames"/>'s offer: the owner asking their Mounter to mount.</summary>
    public const string Invite = "sharing.invite";

    /// <summary><see cref="OperationNames"/>'s retraction of an offer.</summary>
    public const string Withdraw = "sharing.withdraw";

    /// <summary><see cref="OperationNames"/>'s answer the owner hears back.</summary>
    public const string Respond = "sharing.respond";

    /// <summary>The body format this release sends, for a workspace-less invitation and for every one of the other operations.</summary>
    public const byte FormatVersion = 1;

    /// <summary>
    /// The body format a Workspace-scoped invitation is sent in: it adds the Workspace's id and name
    /// after the fields of <see cref="FormatVersion"/>.
    /// </summary>
    public const byte WorkspaceInvitationFormatVersion = 2;
    /// <summary>
    /// Counted in UTF-16 chars of the string, not encoded bytes.
    /// </summary>
    public const int MaximumNameLength = 256;

    /// <summary>
    /// How long an invitation waits to be answered before it is treated as expired.
    /// </summary>
    public static readonly TimeSpan InvitationLifetime = TimeSpan.FromDays(7);

    /// <summary>Whether <paramref name="operationName"/> is one of the sharing operations.</summary>
    public static bool IsInvitationOperation(string operationName)
        => operationName is Invite or Withdraw or Respond;

    /// <summary>Encodes a sharing <paramref name="invitation"/>'s body: what a device is asked to mount and what it may do when it does.</summary>
    public static byte[] EncodeInvitation(SharingInvitationMessage invitation)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        if (!IsValid(invitation)) throw new ArgumentException("The invitation is not one a paired device would accept.", nameof(invitation));

        var writer = new BrokerWriter(status: null);
        // The format byte says whether the Workspace id and name follow, so a Connection outside
        // any Workspace is still sent in format 1.
        writer.WriteByte(invitation.IsPartOfAWorkspace ? WorkspaceInvitationFormatVersion : FormatVersion);
        writer.WriteGuid(invitation.ConnectionId);
        writer.WriteString(invitation.ConnectionName);
        writer.WriteInt32((int)invitation.ProviderType);
        writer.WriteInt32((int)invitation.Permissions);
        if (invitation.IsPartOfAWorkspace)
        {
            // IsValid above guarantees the Workspace name is present whenever the id is, which
            // these null-forgiving reads rely on.
            writer.WriteGuid(invitation.WorkspaceId!.Value);
            writer.WriteString(invitation.WorkspaceName!);
        }

        return writer.ToArray();
    }

    /// <summary>Tries to read an invitation's body.</summary>
    public static bool TryDecodeInvitation(ReadOnlySpan<byte> body, out SharingInvitationMessage? invitation)
    {
        invitation = null;
        try
        {
            var reader = new BrokerReader(body);
            var format = reader.ReadByte();
            // Both formats are read; only format 2 carries the trailing Workspace fields.
            if (format is not (FormatVersion or WorkspaceInvitationFormatVersion)) return false;

            var connectionId = reader.ReadGuid();
            var name = reader.ReadString();
            // The casts accept any number; IsValid below rejects undefined providers and access
            // that is empty or not already normalized.
            var provider = (ProviderType)reader.ReadInt32();
            var permissions = (SharingPermissions)reader.ReadInt32();
            Guid? workspaceId = null;
            string? workspaceName = null;
            if (format == WorkspaceInvitationFormatVersion)
            {
                workspaceId = reader.ReadGuid();
                workspaceName = reader.ReadString();
            }
            // Trailing bytes make the body invalid rather than being ignored.
            reader.EnsureEnd();

            var message = new SharingInvitationMessage(connectionId, name, provider, permissions, workspaceId, workspaceName);
            if (!IsValid(message)) return false;

            invitation = message;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>Encodes an owner's withdrawal of <paramref name="connectionId"/>'s invitation.</summary>
    public static byte[] EncodeWithdrawal(Guid connectionId)
    {
        if (connectionId == Guid.Empty) throw new ArgumentException("A withdrawal needs a Connection.", nameof(connectionId));

        var writer = new BrokerWriter(status: null);
        writer.WriteByte(FormatVersion);
        writer.WriteGuid(connectionId);
        return writer.ToArray();
    }

    /// <summary>Tries to read a withdrawal's body, yielding the withdrawn Connection.</summary>
    public static bool TryDecodeWithdrawal(ReadOnlySpan<byte> body, out Guid connectionId)
    {
        connectionId = Guid.Empty;
        try
        {
            var reader = new BrokerReader(body);
            if (reader.ReadByte() != FormatVersion) return false;

            var value = reader.ReadGuid();
            reader.EnsureEnd();
            // An empty Connection id is refused on decode as it is on encode.
            if (value == Guid.Empty) return false;

            connectionId = value;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>Encodes an invitation's delivery receipt: whether the Mounter had already accepted it.</summary>
    /// <remarks>
    /// An empty body is read as delivery only.
    /// </remarks>
    public static byte[] EncodeInvitationReceipt(bool alreadyAccepted)
        => [FormatVersion, alreadyAccepted ? (byte)1 : (byte)0];

    /// <summary>Tries to read an invitation's delivery receipt's body.</summary>
    public static bool TryDecodeInvitationReceipt(ReadOnlySpan<byte> body, out bool alreadyAccepted)
    {
        alreadyAccepted = false;
        // An empty body still counts as a receipt of delivery, with alreadyAccepted false.
        if (body.IsEmpty) return true;
        // Exactly two bytes are expected: the format, then 0 or 1; any other value in the second
        // byte is refused.
        if (body.Length != 2 || body[0] != FormatVersion || body[1] > 1) return false;

        alreadyAccepted = body[1] == 1;
        return true;
    }

    /// <summary>Encodes a <paramref name="response"/>: which invitation it answers, whether it is accepted or declined, and the access on offer the mounter last saw on it.</summary>
    public static byte[] EncodeResponse(SharingInvitationResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (!IsValid(response)) throw new ArgumentException("The answer is not one an owner would accept.", nameof(response));

        var writer = new BrokerWriter(status: null);
        writer.WriteByte(FormatVersion);
        writer.WriteGuid(response.ConnectionId);
        writer.WriteByte((byte)response.Answer);
        writer.WriteInt32((int)response.PermissionsSeen);
        return writer.ToArray();
    }

    /// <summary>Tries to read a response's body.</summary>
    public static bool TryDecodeResponse(ReadOnlySpan<byte> body, out SharingInvitationResponse? response)
    {
        response = null;
        try
        {
            var reader = new BrokerReader(body);
            if (reader.ReadByte() != FormatVersion) return false;

            var connectionId = reader.ReadGuid();
            // The answer travels as a single byte, so its enum values must fit in one.
            var answer = (SharingInvitationAnswer)reader.ReadByte();
            var permissions = (SharingPermissions)reader.ReadInt32();
            reader.EnsureEnd();

            var reply = new SharingInvitationResponse(connectionId, answer, permissions);
            if (!IsValid(reply)) return false;

            response = reply;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>Encodes the owner's reply to a mounter's answer: its outcome and the access it concerns.</summary>
    public static byte[] EncodeResponseReply(SharingResponseReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        if (!IsValid(reply)) throw new ArgumentException("The reply is not one a paired device would accept.", nameof(reply));

        var writer = new BrokerWriter(status: null);
        writer.WriteByte(FormatVersion);
        writer.WriteByte((byte)reply.Outcome);
        writer.WriteInt32((int)reply.Permissions);
        return writer.ToArray();
    }

    /// <summary>Tries to read a response reply's body.</summary>
    public static bool TryDecodeResponseReply(ReadOnlySpan<byte> body, out SharingResponseReply? reply)
    {
        reply = null;
        try
        {
            var reader = new BrokerReader(body);
            if (reader.ReadByte() != FormatVersion) return false;

            // The outcome travels as a single byte and is only checked against the enum by
            // IsValid.
            var outcome = reader.ReadByte();
            var permissions = (SharingPermissions)reader.ReadInt32();
            reader.EnsureEnd();

            var decoded = new SharingResponseReply((SharingResponseOutcome)outcome, permissions);
            if (!IsValid(decoded)) return false;

            reply = decoded;
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    static bool IsValid(SharingInvitationResponse response)
        => response.ConnectionId != Guid.Empty
           && Enum.IsDefined(response.Answer)
           && IsOffer(response.PermissionsSeen);

    static bool IsValid(SharingResponseReply reply)
        => Enum.IsDefined(reply.Outcome)
           && (reply.Outcome is SharingResponseOutcome.Accepted or SharingResponseOutcome.OfferChanged
                   ? IsOffer(reply.Permissions)
                   : reply.Permissions == SharingPermissions.None);

    static bool IsOffer(SharingPermissions permissions)
        => permissions != SharingPermissions.None && SharingRoles.Normalize(permissions) == permissions;

    static bool IsValid(SharingInvitationMessage invitation)
        => invitation.ConnectionId != Guid.Empty
           && IsValidName(invitation.ConnectionName)
           && Enum.IsDefined(invitation.ProviderType)
           && IsOffer(invitation.Permissions)
           // The Workspace's id and name travel as a pair: a Workspace name with no Workspace is rejected.
           && (invitation.WorkspaceId is { } workspaceId
               ? workspaceId != Guid.Empty && IsValidName(invitation.WorkspaceName)
               : invitation.WorkspaceName is null);

    static bool IsValidName(string? name)
        => !string.IsNullOrWhiteSpace(name) && name.Length <= MaximumNameLength && !name.Any(char.IsControl);
}

/// <summary>An owner's invitation to one device to mount one Connection.</summary>
public sealed partial record SharingInvitationMessage(
    Guid ConnectionId,
    string ConnectionName,
    ProviderType ProviderType,
    SharingPermissions Permissions,
    Guid? WorkspaceId = null,
    string? WorkspaceName = null)
{
    /// <summary>Whether the Connection is offered as part of a Workspace, so the Workspace's id and name travel with it.</summary>
    public bool IsPartOfAWorkspace => WorkspaceId is not null;
}

/// <summary>A device's accept or decline of one invitation, sent back to its owner.</summary>
public sealed record SharingInvitationResponse(Guid ConnectionId, SharingInvitationAnswer Answer, SharingPermissions PermissionsSeen);

public readonly record struct SharingPeer(Guid DeviceId, DateTimeOffset PairedAt)
{
    public long PairedAtUtcTicks => PairedAt.UtcTicks;
}
