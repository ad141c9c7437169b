using System;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// A <see cref="ProviderException"/> raised for FTP failures, carrying the shared
/// <see cref="ErrorReason"/> and <see cref="ProviderException.Scope"/>.
/// </summary>
public sealed class FtpProviderException : ProviderException
{
    /// <summary>Wraps the given failure with FTP's context.</summary>
    public FtpProviderException(
        ErrorReason reason,
        string message,
        Exception? innerException = null,
        FailureScope scope = FailureScope.Provider
    )
        : base(reason, message, innerException, scope)
    {
    }
}
