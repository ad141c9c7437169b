using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// What the last shutdown left unfinished: Transfers still queued or running, and copies across
/// Connections whose download landed but whose upload was not queued.
/// </summary>
public sealed class InterruptedTransfers
{
    public InterruptedTransfers(IReadOnlyList<TransferQueueItem> transfers, IReadOnlyList<TransferQueueItem> copies)
    {
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(copies);
        Transfers = transfers;
        Copies = copies;
        All = [.. transfers.Concat(copies).Select(row => new InterruptedTransfer(row.Id, NameOf(row)))];
    }

    /// <summary>Queue rows left Queued or Active.</summary>
    public IReadOnlyList<TransferQueueItem> Transfers { get; }

    /// <summary>Landed downloads of copies across Connections that still owe their upload.</summary>
    public IReadOnlyList<TransferQueueItem> Copies { get; }

    /// <summary>Every one of them, by name, Transfers first.</summary>
    public IReadOnlyList<InterruptedTransfer> All { get; }

    public int Count => All.Count;

    public bool IsEmpty => Count == 0;

    /// <summary>The name of the file a row moves: the last part of its source path.</summary>
    private static string NameOf(TransferQueueItem row)
    {
        var path = row.SourcePath.TrimEnd('/', '\\');
        var divider = path.LastIndexOfAny(['/', '\\']);
        return divider >= 0 ? path[(divider + 1)..] : path;
    }
}

/// <summary>One interrupted Transfer, as the question about them lists it.</summary>
public sealed record InterruptedTransfer(Guid TransferId, string Name);
