namespace Allalin.Providers;

/// <summary>Classifies the common SSH forwarding bind failures without exposing server text contracts.</summary>
public enum SshForwardFailure
{
    /// <summary>
    /// Unknown is the default value and covers failures that fit no other category.
    /// </summary>
    Unknown,
    PortInUse,
    PermissionDenied,
    AddressUnavailable,
    ServerRefused,
    SessionEnded,
}

/// <summary>Trusted SSH host-key categories produced by the provider verifier interface.</summary>
public enum SshHostKeyStatus
{
    /// <summary>
    /// Unchecked is the default value, so an unset status never reads as Trusted.
    /// </summary>
    Unchecked,
    Trusted,
    New,
    Changed,
}
