using System;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// A <see cref="ProviderException"/> raised for cloud-drive failures, carrying the shared
/// <see cref="ErrorReason"/> and <see cref="ProviderException.Scope"/>.
/// </summary>
public sealed class CloudDriveProviderException : ProviderException
{
    /// <summary>Wraps the given failure with the cloud drive's context.</summary>
    public CloudDriveProviderException(
        ErrorReason reason,
        string message,
        Exception? innerException = null,
        FailureScope scope = FailureScope.Provider
    )
        : base(reason, message, innerException, scope)
    {
    }
}
