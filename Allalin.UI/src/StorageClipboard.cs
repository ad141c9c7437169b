namespace Allalin.UI;

/// <summary>
/// The Storage Items a user holds to paste somewhere else — the clipboard Copy and Cut leave the
/// selection on.
///
/// Cut and Copy are the same gesture and differ only in what the destination does. Copy uploads
/// the source and leaves it; Cut uploads it and then removes it. This class stores which of the
/// two was asked for; the pasting screen decides what that means for its Connection.
///
/// Process-wide rather than one of the Connection's screens, because the items are sources in one
/// Connection and destinations in another — owning them on either side would make the destination
/// Connection's clipboard actions reach into the source Connection's screen.
/// </summary>
public sealed class StorageClipboard
{
	public event EventHandler? Changed;
	private readonly object _sync = new();
	private ClipboardIntent _intent;
	private StorageItemDragPayload? _items;

	public ClipboardIntent Intent { get { lock (_sync) { return _intent; } } }

	/// <summary>The held items — the drag that produced them, so the pasting screen needs no new vocabulary.</summary>
	public StorageItemDragPayload? Items { get { lock (_sync) { return _items; } } }

	public bool HoldsItems => Items is not null;

	/// <summary>Replaces whatever was held — one clipboard, like an operating system's.</summary>
	public void Copy(StorageItemDragPayload items) => Hold(ClipboardIntent.Copy, items);

	/// <summary>Replaces whatever was held, and Paste removes the source when its upload ends.</summary>
	public void Cut(StorageItemDragPayload items) => Hold(ClipboardIntent.Cut, items);

	/// <summary>Forgets the held items after their Cut has emptied the source Connection.</summary>
	public void Clear()
	{
		lock (_sync)
		{
			// Already empty, so no Changed is raised for a change that did not happen.
			if (_items is null && _intent == ClipboardIntent.Unknown)
			{
				return;
			}

			_items = null;
			_intent = ClipboardIntent.Unknown;
		}

		// Raised outside the lock so a handler that reads Items or Intent cannot deadlock against
		// it.
		Announce();
	}

	private void Hold(ClipboardIntent intent, StorageItemDragPayload items)
	{
		// Holding nothing is spelled Clear, not Copy or Cut with null.
		ArgumentNullException.ThrowIfNull(items);
		lock (_sync)
		{
			// Intent and items are written under one lock, so a reader never sees a Cut intent
			// paired with the previous Copy's items.
			_intent = intent;
			_items = items;
		}

		Announce();
	}

	// A failing handler must not break the clipboard action that announced the change.
	private void Announce()
	{
		try
		{
			Changed?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception)
		{
			// A handler's failure is not the clipboard's, not even for a window already gone.
		}
	}
}
