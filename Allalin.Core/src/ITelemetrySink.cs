namespace Allalin.Core;

/// <summary>Where <see cref="TelemetryService"/> hands each batch of events it flushes.</summary>
public interface ITelemetrySink
{
    Task SendAsync(TelemetryEnvelope envelope, CancellationToken cancellationToken = default);
}
