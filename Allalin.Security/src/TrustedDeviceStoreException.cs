namespace Allalin.Security;

using System;

/// <summary>
/// Describes a trusted-device store failure with a stable, secret-free public contract.
/// </summary>
/// <remarks>
/// One type for both outcomes, told apart by <see cref="System.Exception.Message"/>.
/// </remarks>
public sealed class TrustedDeviceStoreException : Exception
{
    /// <summary>
    /// What is reported when the stored set of paired devices is unreadable.
    /// </summary>
    public const string DamagedMessage =
        "Allalin found its list of paired devices in the credential vault but could not read it. It has been " +
        "left as it is, and no device is trusted until it can be read.";

    /// <summary>What <see cref="TrustedDeviceStore.MaximumDevices"/> being reached means, to a person.</summary>
    public const string FullMessage =
        "Allalin cannot pair with any more devices. Remove a paired device you no longer use and try again.";

    /// <summary>Initializes a new trusted-device store exception.</summary>
    public TrustedDeviceStoreException(string message) : base(message)
    {
    }

    /// <summary>Initializes a new trusted-device store exception.</summary>
    public TrustedDeviceStoreException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
