namespace Allalin.Core;

/// <summary>Why the owner ended a paired device's session on a shared Connection.</summary>
public enum SharedConnectionSessionEnd
{
    /// <summary>The same device opened a new session in its place.</summary>
    Replaced,

    /// <summary>The device's access was taken away.</summary>
    Revoked,

    /// <summary>The session went unused for too long.</summary>
    Expired,

    /// <summary>This device is shutting down.</summary>
    ShuttingDown,
}
