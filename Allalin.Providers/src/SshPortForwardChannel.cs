namespace Allalin.Providers;

/// <summary>A redacted, disposable tunnel whose endpoint can be used by external FTP/SFTP clients.</summary>
public interface ISshPortForwardChannel : IDisposable
{
    /// <summary>The actual local port.</summary>
    int BoundPort { get; }

    /// <summary>Raised asynchronously for listener or SSH forwarding failures without route contents.</summary>
    event EventHandler<Exception>? RequestFailed;
}

/// <summary>Deliberate fail-closed host-key policy. No implementation may silently trust unknown keys.</summary>
public interface ISshHostKeyVerifier
{
    /// <summary>
    /// Called with the key the server presents; an unknown key must not come back as trusted.
    /// </summary>
    SshHostKeyCheck Check(SshHostKey presented);
}
