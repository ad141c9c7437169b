using Allalin.Core;
using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// What the Properties dialog (StorageAction.Properties) shows about one Storage Item — Explorer's properties and one
/// Finder's get-info: its name, what it is, where it lives, and how big / how many / when it
/// last changed.
///
/// An app-level model, like the confirmation dialog's — not provider vocabulary. Kept away from
/// Views/ so the read model is testable without an Avalonia window; the dialog is the only consumer.
/// </summary>
public sealed class StorageItemProperties
{
	/// <summary>Shown for any value the provider did not state.</summary>
	public static string UnknownText { get { return Allalin.UI.Localization.Localized.Of("Unknown"); } }

	/// <summary>The label a property's own row owns. Stable rather than parallel.</summary>
	public static string NameLabel { get { return Allalin.UI.Localization.Localized.Of("Name"); } }

	/// <summary>Tied to the emitted property rows so the row stays synchronized.</summary>
	public static string KindLabel { get { return Allalin.UI.Localization.Localized.Of("Kind"); } }

	/// <summary>Must stay synchronized with the property dialog row label, not interchangeable.</summary>
	public static string PathLabel { get { return Allalin.UI.Localization.Localized.Of("Path"); } }

	/// <summary>Connected to the screen heading's label.</summary>
	public static string ConnectionLabel { get { return Allalin.UI.Localization.Localized.Of("Connection"); } }

	/// <summary>Must stay synchronized with the transfer-progress column and the file-panel grid column, not interchangeable.</summary>
	public static string SizeLabel { get { return Allalin.UI.Localization.Localized.Of("Size"); } }

	/// <summary>A contents count — one level, not recursive.</summary>
	public static string ContainsLabel { get { return Allalin.UI.Localization.Localized.Of("Contains"); } }

	/// <summary>Must stay synchronized with the file-panel grid column's own header, not interchangeable.</summary>
	public static string ModifiedLabel { get { return Allalin.UI.Localization.Localized.Of("Modified"); } }

	/// <summary>The newest modification time among the folder's direct contents.</summary>
	public static string NewestChangeLabel { get { return Allalin.UI.Localization.Localized.Of("Newest change inside"); } }

	/// <summary>What most listings have never reported — labelled honestly rather than guessed at.</summary>
	public static string CreatedLabel { get { return Allalin.UI.Localization.Localized.Of("Created"); } }

	/// <summary>What the provider named as the item's content type.</summary>
	public static string ContentTypeLabel { get { return Allalin.UI.Localization.Localized.Of("Content type"); } }

	/// <summary>The kind shown for a file.</summary>
	public static string FileKindText { get { return Allalin.UI.Localization.Localized.Of("File"); } }

	/// <summary>The kind shown for a folder.</summary>
	public static string FolderKindText { get { return Allalin.UI.Localization.Localized.Of("Folder"); } }

	/// <summary>What the panel says when the provider no longer answers a targeted read — the details come from the folder listing.</summary>
	public static string ProviderUnreachableNote { get { return Allalin.UI.Localization.Localized.Of("Allalin could not ask the provider for the latest details, so these come from the folder listing."); } }

	/// <summary>What the panel says when the targeted read found nothing — the item was renamed or deleted after this folder was listed.</summary>
	public static string GoneNote { get { return Allalin.UI.Localization.Localized.Of("The provider no longer has this item, so these details come from the folder listing and may be out of date."); } }

	/// <summary>What the panel says when the provider refused to look inside the folder.</summary>
	public static string FolderNotLookedIntoNote { get { return Allalin.UI.Localization.Localized.Of("Allalin could not look inside this folder, so its size and contents are not known."); } }

	private StorageItemProperties(string name, bool isFolder, IReadOnlyList<StorageItemProperty> rows, string? note)
	{
		Name = name;
		IsFolder = isFolder;
		Rows = rows;
		Note = note;
	}

	/// <summary>The Storage Item's own name — the dialog's window title names it.</summary>
	public string Name { get; }

	/// <summary>Whether the Storage Item is a folder — the one-level contents walk in the dialog is asked only of these.</summary>
	public bool IsFolder { get; }

	/// <summary>"{0} Properties" with the item's own name — the dialog's window title.</summary>
	public string Title { get { return Allalin.UI.Localization.Localized.Format("{0} Properties", Name); } }

	/// <summary>
	/// The rows the dialog shows, in display order: name, kind, path, connection, then for a
	/// folder its size ("At least …" while the walk is partial), contents count and newest change
	/// inside; for a file its size, modification time and — when the provider stated them — its
	/// creation time and content type.
	/// </summary>
	public IReadOnlyList<StorageItemProperty> Rows { get; }

	/// <summary>
	/// The dialog's explanatory line, or <see langword="null"/> when there is none — shown so
	/// values from an older listing aren't mistaken for fresh ones.
	/// </summary>
	public string? Note { get; }

	/// <summary>The shown value of the row labelled <paramref name="label"/>, or <see langword="null"/> when there is no such row.</summary>
	public string? Value(string label)
	{
		foreach (var row in Rows)
		{
			if (row.Label == label)
			{
				return row.Value;
			}
		}

		return null;
	}

	/// <summary>
	/// The model for <paramref name="item"/>, placed at <paramref name="connectionName"/>.
	///
	/// <paramref name="metadata"/> is the provider's own latest word about a file; where it states
	/// no size or modification time the item's listing values are shown instead.
	///
	/// <paramref name="folderDetails"/> is a folder's walk so far; it is the only source of the
	/// size, contents and newest-change rows a folder has, which read "Unknown" without it.
	///
	/// <paramref name="note"/> explains a failed refresh or, for a folder, a partial walk.
	/// </summary>
	public static StorageItemProperties For(
		StorageItem item,
		string connectionName,
		StorageItemMetadata? metadata = null,
		FolderDetails? folderDetails = null,
		string? note = null)
	{
		ArgumentNullException.ThrowIfNull(item);

		// Anything that is not a folder is shown as a file.
		var isFolder = item.Kind == StorageItemKind.Folder;
		// The path is shown in a monospaced font; the other rows are plain text.
		var rows = new List<StorageItemProperty>
		{
			new StorageItemProperty(NameLabel, item.Name),
			new StorageItemProperty(KindLabel, isFolder ? FolderKindText : FileKindText),
			new StorageItemProperty(PathLabel, item.Path, IsMono: true),
			new StorageItemProperty(ConnectionLabel, string.IsNullOrWhiteSpace(connectionName) ? UnknownText : connectionName),
		};
		// A folder's rows come only from folderDetails; metadata is never read for folders.
		if (isFolder)
		{
			// Without a walk, size, contents and newest change all read "Unknown".
			rows.Add(new StorageItemProperty(SizeLabel, folderDetails is null ? UnknownText : FolderSizeText(folderDetails)));
			rows.Add(new StorageItemProperty(ContainsLabel, folderDetails?.CountText ?? UnknownText));
			rows.Add(new StorageItemProperty(NewestChangeLabel, TimestampOrUnknown(folderDetails?.NewestModifiedAt)));
		}
		else
		{
			// Metadata wins per field: a metadata size of null falls back to the listing size,
			// independently of its timestamp.
			rows.Add(new StorageItemProperty(SizeLabel, SizeText(metadata?.SizeInBytes ?? item.SizeInBytes)));
			rows.Add(new StorageItemProperty(ModifiedLabel, TimestampOrUnknown(metadata?.LastModifiedAt ?? item.LastModifiedAt)));
			// Created and content type are added only when stated, so a file has four to eight
			// rows and Value returns null for the missing ones.
			if (metadata?.CreatedAt is { } created)
			{
				rows.Add(new StorageItemProperty(CreatedLabel, TimestampText.Exact(created)));
			}

			// Content type — only when the provider named one.
			if (!string.IsNullOrWhiteSpace(metadata?.ContentType))
			{
				// The whitespace check above makes both null-forgiving operators hold.
				rows.Add(new StorageItemProperty(ContentTypeLabel, metadata!.ContentType!, IsMono: true));
			}
		}

		// A blank note becomes null, so the dialog shows no empty explanatory line.
		return new StorageItemProperties(item.Name, isFolder, rows, string.IsNullOrWhiteSpace(note) ? null : note);
	}

	/// <summary>
	/// Bytes as <c>StorageItemViewModel.FormatSize</c> renders them — the same formatter the file
	/// panel uses — with the exact bytes beside an approximated figure, or "Unknown" for a size
	/// the provider didn't state.
	/// </summary>
	internal static string SizeText(long? sizeInBytes)
	{
		// A negative size is treated as unstated rather than formatted.
		if (sizeInBytes is null or < 0)
		{
			return UnknownText;
		}

		var size = StorageItemViewModel.FormatSize(sizeInBytes);
		// With a rounded figure the exact count follows in brackets; a size already shown exactly
		// is not repeated.
		return StorageItemViewModel.SizeIsApproximated(sizeInBytes)
			? size + " (" + StorageItemViewModel.FormatExactSize(sizeInBytes) + ")"
			: size;
	}

	private static string FolderSizeText(FolderDetails details)
	{
		var size = SizeText(details.TotalBytes);
		// A partial walk has seen only some of the contents, so its total is a floor, shown as "At
		// least" with the formatted size.
		return details.IsPartial
			? Allalin.UI.Localization.Localized.Format("At least {0}", size)
			: size;
	}

	/// <summary>The exact timestamp, or "Unknown" when there is none.</summary>
	private static string TimestampOrUnknown(DateTimeOffset? timestamp) => timestamp is null
			? UnknownText
			: TimestampText.Exact(timestamp.Value);
}

/// <summary>One labelled row of the dialog's table.</summary>
public sealed record StorageItemProperty(string Label, string Value, bool IsMono = false);
