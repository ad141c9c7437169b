namespace Allalin.Providers;

/// <summary>
/// An SFTP call outlasted the provider's operation timeout and was abandoned,
/// instead of holding the caller until the transport failed on its own.
/// </summary>
/// <remarks>
/// Being a <see cref="TimeoutException"/>, it is classified by
/// <see cref="SftpErrorMapping.ToErrorReason"/> as
/// <see cref="Allalin.Core.ErrorReason.TransientFailure"/>.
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
