namespace Allalin.Security;

/// <summary>
/// A native secret store (Windows Credential Manager, macOS Keychain) reported a fault.
/// </summary>
/// <remarks>
/// <see cref="StatusCode"/> is the raw platform status code: the Win32 <c>LastError</c>
/// for Windows, the <c>OSStatus</c> for macOS. <see cref="Exception.Message"/> is a plain sentence that
/// can safely be shown to a user; it never contains secret material.
/// </remarks>
public sealed class NativeSecretStoreException : Exception
{
    /// <summary>
    /// A status code of 0 means no platform code was supplied.
    /// </summary>
    public NativeSecretStoreException(
        string message,
        int statusCode = 0,
        Exception? innerException = null)
        : base(message, innerException) => StatusCode = statusCode;

    public int StatusCode { get; }
}
