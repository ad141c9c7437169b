using System.Runtime.CompilerServices;

namespace Allalin.Core;

/// <summary>
/// Browses and transfers on the Connections a paired device shares with this one, by asking that
/// device's <see cref="ConnectionBroker"/> over the link to it.
/// </summary>
public sealed class SharedConnectionClient
{
    private readonly Func<string, ReadOnlyMemory<byte>, CancellationToken, Task<byte[]>> _send;
    private readonly Func<Exception, SharedConnectionHealth?> _healthShownBy;

    /// <param name="send">Sends one request to the owner's device and returns its reply.</param>
    /// <param name="healthShownBy">The health a failed send shows, or null when it says nothing about it.</param>
    public SharedConnectionClient(
        Func<string, ReadOnlyMemory<byte>, CancellationToken, Task<byte[]>> send,
        Func<Exception, SharedConnectionHealth?> healthShownBy)
    {
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(healthShownBy);
        _send = send;
        _healthShownBy = healthShownBy;
    }

    /// <summary>How the owner's device answered the last call that said something about it.</summary>
    public SharedConnectionHealth Health { get; private set; } = SharedConnectionHealth.Healthy;

    /// <summary>Raised when <see cref="Health"/> changes, naming the Connection the call was for.</summary>
    public event EventHandler<SharedConnectionHealthChange>? HealthChanged;

    /// <summary>The Connections the owner shares with this device, each with the access it gives.</summary>
    public async Task<IReadOnlyList<BrokeredConnection>> ListConnectionsAsync(CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync(Guid.Empty, ConnectionBrokerProtocol.ListConnections, ReadOnlyMemory<byte>.Empty,
            cancellationToken).ConfigureAwait(false);
        var reader = Read(reply);
        var count = reader.ReadInt32();
        var connections = new List<BrokeredConnection>(Math.Min(count, 1024));
        for (var index = 0; index < count; index++)
        {
            connections.Add(new BrokeredConnection(
                reader.ReadGuid(),
                reader.ReadString(),
                (ProviderType)reader.ReadInt32(),
                (SharingPermissions)reader.ReadInt32()));
        }

        reader.EnsureEnd();
        return connections;
    }

    /// <summary>The items in one folder of a shared Connection, page by page as the owner sends them.</summary>
    public async IAsyncEnumerable<StorageItem> ListAsync(
        Guid connectionId,
        string path,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var request = new SharingAccessRequest(SharingOperation.Browse, connectionId);
        var page = await SendAsync(connectionId, ConnectionBrokerProtocol.Browse,
            Body(request, writer => writer.WriteString(path)), cancellationToken).ConfigureAwait(false);
        while (true)
        {
            var (handle, items) = ReadPage(page);
            var pageRead = false;
            try
            {
                foreach (var item in items)
                    yield return item;
                pageRead = true;
            }
            finally
            {
                // A listing left before its end is closed on the owner's device rather than left to idle out.
                if (!pageRead && handle != Guid.Empty)
                    await CloseQuietlyAsync(request, handle).ConfigureAwait(false);
            }

            if (handle == Guid.Empty)
                yield break;

            page = await SendAsync(connectionId, ConnectionBrokerProtocol.BrowseNext,
                Body(request, writer => writer.WriteGuid(handle)), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Writes a shared file from <paramref name="offset"/> on into <paramref name="destination"/>; returns the bytes written.</summary>
    public async Task<long> DownloadAsync(
        Guid connectionId,
        string path,
        Stream destination,
        long offset = 0,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        var request = new SharingAccessRequest(SharingOperation.Download, connectionId);
        var opened = Read(await SendAsync(connectionId, ConnectionBrokerProtocol.Download,
            Body(request, writer =>
            {
                writer.WriteString(path);
                writer.WriteInt64(offset);
            }), cancellationToken).ConfigureAwait(false));
        var handle = opened.ReadGuid();
        opened.EnsureEnd();

        long written = 0;
        var finished = false;
        try
        {
            while (!finished)
            {
                var reply = await SendAsync(connectionId, ConnectionBrokerProtocol.DownloadRead,
                    Body(request, writer =>
                    {
                        writer.WriteGuid(handle);
                        writer.WriteInt32(ConnectionBrokerProtocol.MaximumChunkBytes);
                    }), cancellationToken).ConfigureAwait(false);
                var chunk = ReadChunk(reply, out finished);
                await destination.WriteAsync(chunk, cancellationToken).ConfigureAwait(false);
                written += chunk.Length;
                progress?.Report(new TransferProgress(offset + written, null));
            }
        }
        finally
        {
            // A download given up midway is closed on the owner's device; a finished one closed itself.
            if (!finished)
                await CloseQuietlyAsync(request, handle).ConfigureAwait(false);
        }

        return written;
    }

    /// <summary>Uploads <paramref name="length"/> bytes of <paramref name="source"/> to a shared Connection; returns the bytes the owner stored.</summary>
    public async Task<long> UploadAsync(
        Guid connectionId,
        Stream source,
        string path,
        long length,
        bool replaceExisting = false,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        var request = new SharingAccessRequest(SharingOperation.Upload, connectionId, replacesExisting: replaceExisting);
        var opened = Read(await SendAsync(connectionId, ConnectionBrokerProtocol.Upload,
            Body(request, writer =>
            {
                writer.WriteString(path);
                writer.WriteInt64(length);
            }), cancellationToken).ConfigureAwait(false));
        var handle = opened.ReadGuid();
        opened.EnsureEnd();

        var completed = false;
        try
        {
            var buffer = new byte[ConnectionBrokerProtocol.MaximumChunkBytes];
            long sent = 0;
            while (sent < length)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - sent)),
                    cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;

                Read(await SendAsync(connectionId, ConnectionBrokerProtocol.UploadWrite,
                    Body(request, writer =>
                    {
                        writer.WriteGuid(handle);
                        writer.WriteRaw(buffer.AsSpan(0, read));
                    }), cancellationToken).ConfigureAwait(false)).EnsureEnd();
                sent += read;
                progress?.Report(new TransferProgress(sent, length));
            }

            completed = true;
            var stored = Read(await SendAsync(connectionId, ConnectionBrokerProtocol.UploadComplete,
                Body(request, writer => writer.WriteGuid(handle)), cancellationToken).ConfigureAwait(false));
            var bytes = stored.ReadInt64();
            stored.EnsureEnd();
            return bytes;
        }
        finally
        {
            if (!completed)
                await CloseQuietlyAsync(request, handle).ConfigureAwait(false);
        }
    }

    /// <summary>One item of a shared Connection, as the owner's storage describes it.</summary>
    public async Task<StorageItem> DetailsAsync(Guid connectionId, string path, CancellationToken cancellationToken = default)
    {
        var reader = Read(await SendAsync(connectionId, ConnectionBrokerProtocol.Details,
            Body(new SharingAccessRequest(SharingOperation.Browse, connectionId), writer => writer.WriteString(path)),
            cancellationToken).ConfigureAwait(false));
        var item = reader.ReadItem();
        reader.EnsureEnd();
        return item;
    }

    /// <summary>Makes a folder on a shared Connection.</summary>
    public Task CreateFolderAsync(Guid connectionId, string path, CancellationToken cancellationToken = default)
        => RequestAsync(new SharingAccessRequest(SharingOperation.CreateFolder, connectionId), ConnectionBrokerProtocol.CreateFolder,
            writer => writer.WriteString(path), cancellationToken);

    /// <summary>Gives an item of a shared Connection another name in the same folder.</summary>
    public Task RenameAsync(Guid connectionId, string path, string name, CancellationToken cancellationToken = default)
        => RequestAsync(new SharingAccessRequest(SharingOperation.Rename, connectionId), ConnectionBrokerProtocol.Rename,
            writer =>
            {
                writer.WriteString(path);
                writer.WriteString(name);
            }, cancellationToken);

    /// <summary>Moves an item to another place on the same shared Connection.</summary>
    public Task MoveAsync(Guid connectionId, string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
        => RequestAsync(new SharingAccessRequest(SharingOperation.Move, connectionId), ConnectionBrokerProtocol.Move,
            writer =>
            {
                writer.WriteString(sourcePath);
                writer.WriteString(destinationPath);
            }, cancellationToken);

    /// <summary>Has the owner's storage copy a file to another place on the same shared Connection.</summary>
    public Task CopyAsync(
        Guid connectionId,
        string sourcePath,
        string destinationPath,
        bool replaceExisting = false,
        CancellationToken cancellationToken = default)
        => RequestAsync(new SharingAccessRequest(SharingOperation.Copy, connectionId, replacesExisting: replaceExisting),
            ConnectionBrokerProtocol.Copy,
            writer =>
            {
                writer.WriteString(sourcePath);
                writer.WriteString(destinationPath);
            }, cancellationToken);

    /// <summary>Deletes an item of a shared Connection.</summary>
    public Task DeleteAsync(Guid connectionId, string path, CancellationToken cancellationToken = default)
        => RequestAsync(new SharingAccessRequest(SharingOperation.Delete, connectionId), ConnectionBrokerProtocol.Delete,
            writer => writer.WriteString(path), cancellationToken);

    /// <summary>Sends one request whose Ok reply carries nothing more.</summary>
    private async Task RequestAsync(
        SharingAccessRequest request, string operation, Action<BrokerWriter> write, CancellationToken cancellationToken)
        => Read(await SendAsync(request.ConnectionId, operation, Body(request, write), cancellationToken).ConfigureAwait(false))
            .EnsureEnd();

    private async Task CloseQuietlyAsync(SharingAccessRequest request, Guid handle)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _send(ConnectionBrokerProtocol.Close,
                Body(new SharingAccessRequest(SharingOperation.Browse, request.ConnectionId), writer => writer.WriteGuid(handle)),
                timeout.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The owner's device closes an idle handle on its own.
        }
    }

    /// <summary>Sends one request; a reply other than Ok is thrown as a <see cref="SharedConnectionException"/>.</summary>
    private async Task<byte[]> SendAsync(Guid connectionId, string operation, ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        byte[] reply;
        try
        {
            reply = await _send(operation, body, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            if (_healthShownBy(failure) is { } health)
                Show(connectionId, health);
            throw;
        }

        if (reply.Length == 0)
            throw new SharedConnectionException(ConnectionBrokerStatus.InvalidRequest);

        var status = (ConnectionBrokerStatus)reply[0];
        if (status != ConnectionBrokerStatus.Ok)
        {
            if (status is ConnectionBrokerStatus.Unavailable or ConnectionBrokerStatus.ShuttingDown)
                Show(connectionId, SharedConnectionHealth.Unavailable);
            throw new SharedConnectionException(status);
        }

        Show(connectionId, SharedConnectionHealth.Healthy);
        return reply;
    }

    private void Show(Guid connectionId, SharedConnectionHealth health)
    {
        if (Health == health)
            return;
        Health = health;
        HealthChanged?.Invoke(this, new SharedConnectionHealthChange(connectionId, health));
    }

    private static byte[] Body(SharingAccessRequest request, Action<BrokerWriter> write)
    {
        var writer = new BrokerWriter(status: null);
        write(writer);
        return SharingRequestCodec.Encode(request, writer.ToArray());
    }

    /// <summary>A reader past an Ok reply's status byte.</summary>
    private static BrokerReader Read(byte[] reply) => new(reply.AsSpan(1));

    private static (Guid Handle, List<StorageItem> Items) ReadPage(byte[] reply)
    {
        var reader = Read(reply);
        var handle = reader.ReadGuid();
        var count = reader.ReadInt32();
        var items = new List<StorageItem>(Math.Min(count, 1024));
        for (var index = 0; index < count; index++)
            items.Add(reader.ReadItem());
        reader.EnsureEnd();
        return (handle, items);
    }

    private static ReadOnlyMemory<byte> ReadChunk(byte[] reply, out bool end)
    {
        var reader = Read(reply);
        end = reader.ReadBool();
        return reply.AsMemory(reply.Length - reader.Remaining);
    }
}
