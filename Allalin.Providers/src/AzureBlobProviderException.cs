using System;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// A <see cref="ProviderException"/> raised for Azure Blob Storage failures, carrying the shared
/// <see cref="ErrorReason"/> and <see cref="ProviderException.Scope"/>.
/// </summary>
public sealed class AzureBlobProviderException : ProviderException
{
    /// <summary>Wraps the given failure with Azure Blob Storage's context.</summary>
    public AzureBlobProviderException(
        ErrorReason reason,
        string message,
        Exception? innerException = null,
        FailureScope scope = FailureScope.Provider
    )
        : base(reason, message, innerException, scope)
    {
    }
}
