using System.Text;
using Allalin.Data;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>What an export writes: how many connections, and the file's bytes.</summary>
public sealed record ConnectionExportDocument(int ConnectionCount, byte[] Content);

/// <summary>
/// Builds the connections file: every stored connection with its workspace and the settings
/// <see cref="ConnectionExportFormat"/> lets through, read from the vault.
/// </summary>
public sealed class ConnectionExporter
{
    private readonly ConnectionRepository _connections;
    private readonly ICredentialStore _credentials;
    private readonly TimeProvider _time;

    public ConnectionExporter(ConnectionRepository connections, ICredentialStore credentials, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(credentials);
        _connections = connections;
        _credentials = credentials;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The time the file is dated with.</summary>
    public DateTimeOffset Now => _time.GetUtcNow();

    /// <exception cref="CredentialVaultUnavailableException">The settings could not be read from the vault.</exception>
    /// <exception cref="ConnectionExportRefusedException">A value the vault keeps back would have reached the file.</exception>
    public async Task<ConnectionExportDocument> BuildAsync(CancellationToken cancellationToken = default)
    {
        var exported = new List<ExportedConnection>();
        var withheld = new HashSet<string>(StringComparer.Ordinal);

        foreach (var summary in await _connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false))
        {
            var stored = await _credentials.GetAsync(summary.Id, cancellationToken).ConfigureAwait(false)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
            var form = ConnectionFieldCatalog.TryFormFor(summary.ProviderType);
            var settings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in stored)
            {
                if (form?.Find(key) is { } field && ConnectionExportFormat.MayBeExported(field))
                {
                    settings[key] = value;
                }
                else if (value.Length > 0)
                {
                    withheld.Add(value);
                }
            }

            exported.Add(new ExportedConnection(summary.Name ?? string.Empty, summary.WorkspaceName, summary.ProviderType,
                summary.RootPath, summary.MountAsDrive, settings));
        }

        // A kept-back value typed into a field that is written - a password pasted as a name - stops the export.
        if (exported.Any(connection => withheld.Contains(connection.Name) || withheld.Contains(connection.RootPath)
                || connection.Settings.Values.Any(withheld.Contains)))
        {
            throw new ConnectionExportRefusedException();
        }

        return new ConnectionExportDocument(exported.Count, ConnectionExportFormat.Serialize(exported, Now));
    }
}
