using Allalin.Core;

namespace Allalin.UI;

/// <summary>What carries a sealed telemetry delivery off this machine.</summary>
public interface ITelemetryTransport
{
    /// <summary>Sends one delivery; a delivery that was sent is not sent again.</summary>
    Task SendAsync(ReadOnlyMemory<byte> delivery, CancellationToken cancellationToken = default);
}

/// <summary>The transport this build has: there is no collector, so nothing leaves the machine.</summary>
public sealed class NullTelemetryTransport : ITelemetryTransport
{
    /// <summary>The one instance.</summary>
    public static NullTelemetryTransport Instance { get; } = new();

    private NullTelemetryTransport()
    {
    }

    /// <inheritdoc />
    public Task SendAsync(ReadOnlyMemory<byte> delivery, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>The sink this build has: flushed envelopes go nowhere.</summary>
public sealed class NullTelemetrySink : ITelemetrySink
{
    /// <summary>The one instance.</summary>
    public static NullTelemetrySink Instance { get; } = new();

    private NullTelemetrySink()
    {
    }

    /// <inheritdoc />
    public Task SendAsync(TelemetryEnvelope envelope, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
