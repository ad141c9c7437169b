namespace Allalin.Providers;

/// <summary>
/// FTP's transfer tuning — the aspects of moving bytes that FTP exposes but that are not the
/// portable <see cref="ProviderCapabilities"/> vocabulary. Today that is one switch; it exists as its
/// own type so FTP capability stays here rather than on <see cref="ProviderCapabilities"/>.
/// </summary>
public sealed class FtpTransferOptions
{
    /// <summary>Default: create a missing remote directory rather than failing the transfer.</summary>
    public const bool DefaultCreateRemoteDirectories = true;

    private FtpTransferOptions(bool createRemoteDirectories)
    {
        CreateRemoteDirectories = createRemoteDirectories;
    }

    /// <summary>
    /// Whether a transfer first makes any remote directory along its destination path that does not yet
    /// exist.
    /// </summary>
    public bool CreateRemoteDirectories { get; }

    /// <summary>
    /// Creates FTP transfer options.
    /// </summary>
    /// <param name="createRemoteDirectories">Whether to make missing remote directories; null for the
    /// default true.</param>
    /// <returns>The options.</returns>
    public static FtpTransferOptions Create(bool? createRemoteDirectories = null) =>
        new(createRemoteDirectories ?? DefaultCreateRemoteDirectories);

    /// <summary>Diagnostic text.</summary>
    public override string ToString() =>
        $"{nameof(FtpTransferOptions)} {{ {nameof(CreateRemoteDirectories)} = {CreateRemoteDirectories} }}";

    /// <summary>Default transfer options, creating missing remote directories.</summary>
    public static readonly FtpTransferOptions Default = new(true);
}
