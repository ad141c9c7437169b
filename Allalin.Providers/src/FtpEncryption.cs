namespace Allalin.Providers;

/// <summary>FTP transport encryption modes.</summary>
public enum FtpEncryption
{
    /// <summary>
    /// Values start at 1, so a zero default is not a valid mode.
    /// </summary>
    None = 1,
    Explicit = 2,
    Implicit = 3,
}
