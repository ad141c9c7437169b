namespace Allalin.Core;

/// <summary>
/// A credential file the user pointed at is not there or not readable, so the adapter
/// cannot build its service account identity.
/// </summary>
public sealed class CredentialFileException : ArgumentException
{
    /// <summary>
    /// Derives from ArgumentException, so handlers catching ArgumentException catch this too. A
    /// blank message or path throws instead of constructing.
    /// </summary>
    public CredentialFileException(string message, string path)
        : base(message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        Path = path;
    }

    /// <summary>The configured path that could not be read.</summary>
    public string Path { get; }
}
