using System.IO;
using Allalin.Core;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// Draws a conflict's two previews: the file on this computer, and the copy at the connection.
///
/// <para>
/// The local copy is a path, so it is read the ordinary way
/// (<see cref="File.ReadAllBytesAsync(string,CancellationToken)"/>) when it is a picture.
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// The remote copy is not fetched. Its preview always says so, and the details of the two
/// copies are left to compare instead.
/// </para>
/// </remarks>
public sealed class LocalFileConflictPreviewSource : ConflictPreviewSource
{
    /// <summary>
    /// The largest file whose bytes this will read for a preview: <c>4 MiB</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The limit is a byte count rather than decoded dimensions deliberately: the question is
    /// what this allocates to fill the preview in, and the file's size is what it costs.
    /// </para>
    /// </remarks>
    public const long DefaultMaximumPreviewBytes = 4L * 1024 * 1024;

    private readonly long _maximumPreviewBytes;

    /// <summary>What a preview shows when the file is not an image at all.</summary>
    public static string NotAnImageText => Allalin.UI.Localization.Localized.Of("There is no preview for this kind of file.");

    /// <summary>What a preview shows when the file has no recorded location to read.</summary>
    public static string NoLocalPathText => Allalin.UI.Localization.Localized.Of("Allalin does not know where this file sits on this computer.");

    /// <summary>What a preview shows when there is no file at the recorded location.</summary>
    public static string NotOnThisComputerText => Allalin.UI.Localization.Localized.Of("There is no copy of this file on this computer.");

    /// <summary>What a preview shows when the file is larger than the preview size limit.</summary>
    public static string TooLargeText => Allalin.UI.Localization.Localized.Of("This file is too large to preview.");

    /// <summary>What a preview shows when the file under the path is empty.</summary>
    public static string EmptyText => Allalin.UI.Localization.Localized.Of("This file is empty.");

    /// <summary>What a preview shows when the file could not be read.</summary>
    public static string UnreadableText => Allalin.UI.Localization.Localized.Of("Allalin could not read this file to preview it.");

    /// <summary>What the remote preview says, since the remote copy is not fetched.</summary>
    public static string RemoteNotFetchableText => Allalin.UI.Localization.Localized.Of(
        "Allalin cannot fetch a preview from the remote storage yet, so compare the details above instead.");

    /// <summary>
    /// Creates a source with optional <paramref name="maximumPreviewBytes"/> limit.
    ///
    /// <para>
    /// The seam exists so a test can exercise the over-limit path without manufacturing a four
    /// megabyte picture to prove the limit turns one away.
    /// </para>
    /// </summary>
    public LocalFileConflictPreviewSource(long maximumPreviewBytes = DefaultMaximumPreviewBytes)
    {
        if (maximumPreviewBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumPreviewBytes), maximumPreviewBytes, "A preview size limit must be greater than zero.");
        }

        _maximumPreviewBytes = maximumPreviewBytes;
    }

    /// <inheritdoc />
    public override async Task<ConflictPreview> ForLocalAsync(
        ConflictDetails conflict, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conflict);
        cancellationToken.ThrowIfCancellationRequested();

        // Only the name decides whether a file is an image. Files that are not images are never
        // opened.
        if (StorageIcons.CategoryFor(StorageItemKind.File, conflict.Name) != StorageIconCategory.Image)
        {
            return ConflictPreview.None(NotAnImageText);
        }

        if (conflict.LocalPath is null)
        {
            return ConflictPreview.None(NoLocalPathText);
        }

        try
        {
            var info = new FileInfo(conflict.LocalPath);
            // The size is checked before reading so that a file over the limit is never loaded. A
            // 5 MiB file against the default 4 MiB limit is turned away here.
            if (!info.Exists)
            {
                return ConflictPreview.None(NotOnThisComputerText);
            }

            if (info.Length == 0)
            {
                return ConflictPreview.None(EmptyText);
            }

            if (info.Length > _maximumPreviewBytes)
            {
                return ConflictPreview.None(TooLargeText);
            }

            // The file can change between the size check and this read, so the bytes read are not
            // strictly held to the limit.
            return ConflictPreview.Image(await File.ReadAllBytesAsync(conflict.LocalPath, cancellationToken));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ignored) when (
            ignored is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The card's own blank says nothing is there to show; the details still compare
            // the two copies.
            return ConflictPreview.None(UnreadableText);
        }
    }

    /// <inheritdoc />
    public override Task<ConflictPreview> ForRemoteAsync(
        ConflictDetails conflict, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conflict);
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(ConflictPreview.None(RemoteNotFetchableText));
    }
}
