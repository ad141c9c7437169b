namespace Allalin.UI;

/// <summary>
/// The Storage Items one drag carries out of one Connection — also what the clipboard holds.
/// </summary>
public sealed class StorageItemDragPayload
{
	/// <summary>
	/// 0 until taken, then 1; an int so it can be read and written with Volatile across threads.
	/// </summary>
	private int _takenByAllalin;

	private StorageItemDragPayload(Guid connectionId, IReadOnlyList<DraggedStorageItem> items, ActiveConnection? source)
	{
		ConnectionId = connectionId;
		Items = items;
		Source = source;
	}

	/// <summary>The Connection every item belongs to.</summary>
	public Guid ConnectionId { get; }

	/// <summary>The dragged items, never empty and never holding a null.</summary>
	public IReadOnlyList<DraggedStorageItem> Items { get; }

	/// <summary>The open Connection the drag started from, when it is known.</summary>
	public ActiveConnection? Source { get; }

	/// <summary>Whether a Allalin screen has already taken the items.</summary>
	public bool WasTakenByAllalin => Volatile.Read(ref _takenByAllalin) == 1;

	public static StorageItemDragPayload Create(Guid connectionId, IEnumerable<DraggedStorageItem> items, ActiveConnection? source = null)
	{
		ArgumentNullException.ThrowIfNull(items);
		if (connectionId == Guid.Empty)
		{
			throw new ArgumentException("A dragged item belongs to a Connection.", nameof(connectionId));
		}

		// A source from another Connection would send a Cut's removal to the wrong place.
		if (source is not null && source.ConnectionId != connectionId)
		{
			throw new ArgumentException("The Connection a drag says it came from must be the one its items belong to.", nameof(source));
		}

		// Nulls are dropped rather than refused, and the list is copied so later changes to the
		// caller's sequence don't reach the payload.
		var carried = items.Where(item => item is not null).ToArray();
		// Checked after the nulls are dropped, so a sequence of only nulls is refused too.
		if (carried.Length == 0)
		{
			throw new ArgumentException("A drag carries at least one item.", nameof(items));
		}

		return new StorageItemDragPayload(connectionId, carried, source);
	}

	/// <summary>
	/// One-way: nothing sets the flag back to 0.
	/// </summary>
	public void MarkTakenByAllalin() => Volatile.Write(ref _takenByAllalin, 1);

	public override string ToString() => $"StorageItemDragPayload {{ ConnectionId = {ConnectionId}, Items = {Items.Count} }}";
}
