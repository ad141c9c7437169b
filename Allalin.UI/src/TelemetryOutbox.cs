using Allalin.Core;
using Allalin.Data;
using Serilog;

namespace Allalin.UI;

/// <summary>
/// The deliveries sealed on this machine and not yet sent, such as the report of a crash a previous run
/// left behind: one file each in the outbox folder.
/// </summary>
/// <remarks>
/// Opening the outbox runs those deliveries in the background through the transport, each file removed
/// once sent, as soon as the stored telemetry choice has been read. While usage statistics are off nothing
/// may leave, so the waiting deliveries are removed unsent.
/// </remarks>
public sealed class TelemetryOutbox
{
    /// <summary>The outbox folder's name in the application data folder.</summary>
    public const string FolderName = "telemetry-outbox";

    private readonly StoredTelemetryPreference _preference;
    private readonly ITelemetryTransport _transport;
    private readonly TelemetrySessionContext _session;

    /// <summary>Opens the outbox; what waits in it is delivered once the stored choice has been read.</summary>
    public TelemetryOutbox(StoredTelemetryPreference preference, ITelemetryTransport transport, TelemetrySessionContext session)
        : this(preference, transport, session, Path.Combine(AppDataPaths.GetApplicationDataDirectory(), FolderName))
    {
    }

    internal TelemetryOutbox(StoredTelemetryPreference preference, ITelemetryTransport transport, TelemetrySessionContext session, string folder)
    {
        ArgumentNullException.ThrowIfNull(preference);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(session);
        _preference = preference;
        _transport = transport;
        _session = session;
        Folder = folder;
        Delivered = Task.Run(DeliverAsync);
    }

    /// <summary>Where sealed deliveries wait.</summary>
    public string Folder { get; }

    /// <summary>The run through the deliveries that opening started.</summary>
    internal Task Delivered { get; }

    private async Task DeliverAsync()
    {
        // Opened before Program restores the choice, so the outbox waits for it rather than read
        // telemetry as off.
        await _preference.Loaded.ConfigureAwait(false);
        if (!Directory.Exists(Folder))
        {
            return;
        }

        var sent = 0;
        foreach (var delivery in Directory.EnumerateFiles(Folder).Order(StringComparer.Ordinal).ToArray())
        {
            try
            {
                if (_preference.IsEnabled)
                {
                    await _transport.SendAsync(await File.ReadAllBytesAsync(delivery).ConfigureAwait(false)).ConfigureAwait(false);
                    sent++;
                }

                File.Delete(delivery);
            }
            catch (Exception exception)
            {
                // Telemetry is never worth retrying at the user's expense: a delivery that failed stays
                // for the next launch.
                Log.Warning(exception, "A telemetry delivery could not be sent");
            }
        }

        Log.Debug("Telemetry outbox: {Sent} deliveries sent in session {Session}", sent, _session.SessionId);
    }
}
