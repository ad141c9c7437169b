using Allalin.Core;
using Allalin.UI.Previews;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// How a selected Storage Item's preview is fetched, capped, and phrased.
///
/// Kept away from Views/ so the rules and their limit are testable without an Avalonia window.
/// </summary>
public static class StorageItemPreview
{
	/// <summary>
	/// The largest image ever fetched for a preview. An image over the limit (known from a listing
	/// or only once its bytes arrive) is not previewed, and the user is told it is too large.
	/// </summary>
	public const long MaximumPreviewBytes = 8 * 1024 * 1024;

	/// <summary>
	/// Extensions are matched without a leading dot and in any letter case.
	/// </summary>
	private static readonly HashSet<string> PreviewableExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		"png", "jpg", "jpeg", "gif", "bmp", "webp", "ico",
	};

	/// <summary>The exact text every place shows while the only answer is fetching.</summary>
	public static string LoadingText { get { return Allalin.UI.Localization.Localized.Of("Loading a preview..."); } }

	/// <summary>The exact text every place shows for an image too large to preview.</summary>
	public static string TooLargeText { get { return Allalin.UI.Localization.Localized.Of("This image is too large to preview."); } }

	/// <summary>The image has no bytes at all — nothing to preview, and not an error.</summary>
	public static string EmptyText { get { return Allalin.UI.Localization.Localized.Of("This image is empty, so there is nothing to preview."); } }

	/// <summary>What every place shows when the image could not be fetched.</summary>
	public static string UnavailableText { get { return Allalin.UI.Localization.Localized.Of("Allalin could not fetch a preview of this image."); } }

	/// <summary>
	/// A file from the Selected Storage grid that the visited Storage Item panel may fetch as a
	/// picture: a file whose extension names an image format. A file without an extension is
	/// never fetched.
	/// </summary>
	public static bool IsPreviewable(StorageItem item)
	{
		// Folders are never previews, whatever their name says.
		ArgumentNullException.ThrowIfNull(item);
		if (item.Kind != StorageItemKind.File)
		{
			return false;
		}

		var extension = StorageIcons.ExtensionOf(item.Name);
		return extension is not null && PreviewableExtensions.Contains(extension);
	}

	/// <summary>
	/// Fetches one image's bytes, stopping the copy the moment it is clear the image won't fit
	/// instead of buffering it whole: a capped stream refuses anything past the limit.
	///
	/// <paramref name="knownSize"/> (a listing said so) skips the fetch outright for an image that
	/// is over the limit or empty. Otherwise the buffer and the provider's own outcome are the
	/// answer: an overrun buffer is "too large", a failed or missing result is "could not fetch".
	/// Cancellation still propagates.
	/// </summary>
	public static async Task<PreviewRead> ReadAsync(ICloudProvider provider, string path, long? knownSize, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(provider);
		ArgumentException.ThrowIfNullOrWhiteSpace(path);

		// Known size over 8 MiB, so the download is never started.
		if (knownSize is > MaximumPreviewBytes)
		{
			return PreviewRead.None(TooLargeText);
		}

		// A listing of zero bytes needs no fetch; an unknown size still falls through to the
		// download.
		if (knownSize is 0)
		{
			return PreviewRead.None(EmptyText);
		}

		// The buffer holds at most MaximumPreviewBytes; going past that marks it overrun instead
		// of growing.
		using var buffer = new BoundedPreviewBuffer(MaximumPreviewBytes, keepWhatFits: false);
		TransferResult? result = null;
		try
		{
			// A provider that lets the buffer's refusal escape surfaces it as this exception;
			// the buffer itself still knows it overran.
			result = await provider.DownloadAsync(path, buffer, 0L, null, cancellationToken).ConfigureAwait(true);
		}
		catch (PreviewLimitReachedException)
		{
			// The buffer's refusal, not an unreachable source.
		}

		// Checked before the result, because an overrun may leave result null or failed, and that
		// must read "too large" rather than "could not fetch".
		if (buffer.OverranLimit)
		{
			return PreviewRead.None(TooLargeText);
		}

		// Null here means the provider threw the limit exception without overrunning, or returned
		// nothing.
		if (result is null || !result.IsSuccess)
		{
			return PreviewRead.None(UnavailableText);
		}

		// An unknown size that turns out to be zero bytes reads as empty, the same as a known
		// zero.
		return buffer.Length == 0 ? PreviewRead.None(EmptyText) : PreviewRead.Image(buffer.ToArray());
	}

	/// <summary>
	/// The outcome of a fetch. When no image is available <paramref name="Note"/> carries what
	/// every place shows instead.
	/// </summary>
	public sealed record PreviewRead(byte[]? Bytes, string? Note)
	{
		public static PreviewRead Image(byte[] bytes) => new(bytes, null);

		public static PreviewRead None(string note) => new(null, note);
	}
}
