using Microsoft.Extensions.Logging;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Which of some paths on a connection may already hold something, asked with one listing per folder
/// rather than one request per path. A folder that cannot be listed counts as holding all of them,
/// because an overwrite nobody was asked about is what the question exists to prevent.
/// </summary>
internal sealed class RemoteExistenceCheck
{
    private readonly ICloudProvider _provider;
    private readonly Guid _connectionId;
    private readonly ILogger _logger;

    public RemoteExistenceCheck(ICloudProvider provider, Guid connectionId, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(logger);
        _provider = provider;
        _connectionId = connectionId;
        _logger = logger;
    }

    /// <summary>The paths of <paramref name="paths"/>, as given, that may already be there.</summary>
    /// <param name="folder">Where the paths are going, for the log.</param>
    public async Task<IReadOnlySet<string>> WhichMightBeThereAsync(
        IReadOnlyList<string> paths,
        string folder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(paths);

        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in paths.GroupBy(path => ParentOf(Normalize(path)), StringComparer.Ordinal))
        {
            HashSet<string> listed;
            try
            {
                listed = new HashSet<string>(StringComparer.Ordinal);
                await foreach (var item in _provider.ListAsync(group.Key, cancellationToken).ConfigureAwait(false))
                {
                    listed.Add(Normalize(item.Path));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException
                                                  or ProviderException { Reason: ErrorReason.NotFound })
            {
                // A folder that is not there holds nothing yet.
                continue;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "Allalin could not tell what {Folder} of connection {ConnectionId} already holds, so everything going into {Destination} is treated as though it is there",
                    group.Key,
                    _connectionId,
                    folder);
                found.UnionWith(group);
                continue;
            }

            found.UnionWith(group.Where(path => listed.Contains(Normalize(path))));
        }

        return found;
    }

    private static string Normalize(string path) => path.Trim().Trim('/');

    private static string ParentOf(string path)
    {
        var divider = path.LastIndexOf('/');
        return divider < 0 ? string.Empty : path[..divider];
    }
}
