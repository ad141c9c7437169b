namespace Allalin.Core;

/// <summary>
/// One connection as another Allalin installation may be offered it: the durable half of exposing a connection.
/// </summary>
/// <remarks>
/// <para>
/// A brokered connection is the only way a relay's credentials meet a served device. <see cref="ConnectionId"/> is
/// the installation's own connection ID for the connection (<c>allalin.md</c> peer connection tracking), <strong>not</strong> the
/// provider's resource ID — the provider stays behind an address, named but never identified, exactly as
/// <c>allalin.md</c> requires. <see cref="Name"/> is the operator's label for the entry point being offered, which need not
/// match the connection's own name.
/// </para>
/// <para>
/// The connection itself stays in the connection store and is resolved at the moment someone connects, so credential
/// rotation and latest refresh tokens apply without touching this registration — exactly what
/// <c>allalin.md</c> asks for. What is stored here is therefore only identity and policy.
/// </para>
/// </remarks>
public sealed record BrokeredConnection(
    Guid ConnectionId,
    string Name,
    ProviderType ProviderType,
    SharingPermissions Permissions = SharingPermissions.None);
