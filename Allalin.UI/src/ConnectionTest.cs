namespace Allalin.UI;

using System.Threading;
using System.Threading.Tasks;

using Allalin.Core;

/// <summary>
/// Proves a Connection's information is good, without committing anything.
/// </summary>
/// <remarks>
/// <para>
/// The editor holds candidate information it has not saved, so a test works
/// from what the operator has typed rather than from anything stored.
/// </para>
/// <para>
/// An implementation returns an outcome rather than throwing, because a Connection
/// the operator has not signed in to yet is half finished rather than
/// misfiled, and saying so is not an error.
/// </para>
/// </remarks>
public abstract class ConnectionTest
{
    /// <summary>
    /// Tests <paramref name="details"/> without saving anything.
    /// </summary>
    /// <param name="details">What the operator has typed so far; it need not
    /// be a Connection they have saved, or may ever save.</param>
    /// <param name="cancellationToken">Stops the test.</param>
    public abstract Task<ConnectionTestResult> TestAsync(
        NewConnectionDetails details,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The outcome of testing whether a provider can be reached.
/// </summary>
public sealed class ConnectionTestResult
{
    /// <summary>
    /// Instances only come from the three factories, which keep Reason tied to the Failed outcome.
    /// </summary>
    private ConnectionTestResult(ConnectionTestOutcome outcome, ErrorReason? reason, string message)
    {
        Outcome = outcome;
        Reason = reason;
        Message = message;
    }

    /// <summary>How the test ended.</summary>
    public ConnectionTestOutcome Outcome { get; }

    /// <summary>
    /// Why the provider could not be reached, if it could not; otherwise <see langword="null"/>.
    /// </summary>
    public ErrorReason? Reason { get; }

    /// <summary>What to show the operator: what worked, or what needs doing next.</summary>
    public string Message { get; }

    /// <summary><see langword="true"/> only when <see cref="Outcome"/> is <see cref="ConnectionTestOutcome.Connected"/>.</summary>
    public bool Succeeded => Outcome is ConnectionTestOutcome.Connected;

    /// <summary>A test that reached the provider.</summary>
    public static ConnectionTestResult Connected(string message)
    {
        // Every outcome carries a non-blank message, because Message is always shown to the
        // operator.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new ConnectionTestResult(ConnectionTestOutcome.Connected, reason: null, message);
    }

    /// <summary>A test that could not reach the provider, and why.</summary>
    public static ConnectionTestResult Failed(ErrorReason reason, string message)
    {
        // The reason is required here and is null for every other outcome, so Reason being
        // non-null means the test failed.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new ConnectionTestResult(ConnectionTestOutcome.Failed, reason, message);
    }

    /// <summary>A provider that can be connected to, but has no way yet to say so ahead of time.</summary>
    public static ConnectionTestResult NotSupported(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // This outcome is neither success nor failure: Succeeded stays false, but Reason is null.
        return new ConnectionTestResult(ConnectionTestOutcome.NotSupported, reason: null, message);
    }

    /// <summary>
    /// How the outcome reads in a log line.
    /// </summary>
    public override string ToString()
        => Reason is { } reason ? $"{Outcome} ({reason}): {Message}" : $"{Outcome}: {Message}";
}
