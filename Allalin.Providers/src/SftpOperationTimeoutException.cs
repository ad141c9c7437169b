namespace Allalin.Providers;

/// <summary>
/// An SFTP call outlasted the provider's operation timeout and was abandoned,
/// instead of holding the caller until the transport failed on its own.
/// </summary>
/// <remarks>
/// Being a <see cref="TimeoutException"/>, it is classified by
/// <see cref="SftpErrorMapping.ToErrorReason"/> as
/// <see cref="Allalin.Core.ErrorReason.NetworkFailure"/>.
/// </remarks>
public sealed class SftpOperationTimeoutException : TimeoutException
{
	/// <summary>
	/// The message is fixed at construction from the wait's description and the formatted limit.
	/// </summary>
	public SftpOperationTimeoutException(string waitingFor, TimeSpan timeout)
		: base($"The SFTP server did not answer while {waitingFor} for {SftpTimeouts.Describe(timeout)}.")
	{
		// Kept as properties, so callers can read what timed out and for how long without parsing
		// the message.
		WaitingFor = waitingFor;
		Timeout = timeout;
	}

	/// <summary>What the provider was waiting for, as the message has it.</summary>
	public string WaitingFor { get; }

	/// <summary>The limit that fired.</summary>
	public TimeSpan Timeout { get; }
}

/// <summary>How long the SFTP provider waits on the server for each kind of call.</summary>
public static class SftpTimeouts
{
    /// <summary>Connecting and signing in.</summary>
    public static readonly TimeSpan Connect = TimeSpan.FromSeconds(30);

    /// <summary>One request: a listing page, a file's details, a rename, a delete, a folder.</summary>
    public static readonly TimeSpan Operation = TimeSpan.FromSeconds(60);

    /// <summary>A limit in words, as the timeout's message names it: "45 seconds", "2 minutes".</summary>
    public static string Describe(TimeSpan timeout) =>
        timeout.TotalSeconds < 120
            ? $"{Math.Max(1, (int)Math.Ceiling(timeout.TotalSeconds))} seconds"
            : $"{(int)Math.Ceiling(timeout.TotalMinutes)} minutes";
}
