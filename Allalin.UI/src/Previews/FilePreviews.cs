using System.Diagnostics;
using System.IO;
using System.Text;
using Allalin.Core;

namespace Allalin.UI.Previews;

/// <summary>
/// Reads a cloud file and turns it into something previewable.
/// </summary>
public static class FilePreviews
{
    /// <summary>
    /// Registered in the static constructor so the code pages exist before any reader can run.
    /// </summary>
    static FilePreviews()
    {
        // Legacy single-byte encodings are not registered on .NET, and a .doc saves
        // several strings, a property name among them, as `Windows-1252` text with no
        // Unicode version to fall back to. The provider is process-wide and idempotent.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Gets whether a preview of this kind has a document panel to show.</summary>
    /// <param name="kind">The preview's kind.</param>
    /// <returns>Whether the preview is of a file's document rather than of the file itself.</returns>
    public static bool IsDocumentPreview(FilePreviewKind kind) => kind is not (FilePreviewKind.None or FilePreviewKind.Image or FilePreviewKind.Unsupported);

    /// <summary>
    /// Downloads what a preview needs from a file and reads it into a
    /// <see cref="FilePreviewRead"/>: no more than the preview limit, not the whole file.
    /// </summary>
    /// <param name="provider">The provider the file lives in.</param>
    /// <param name="item">The file to preview.</param>
    /// <param name="knownSize">
    /// The size from a listing, or <see langword="null"/> when it is not known. A known
    /// size lets an empty or too-large file be answered without a download.
    /// </param>
    /// <param name="cancellationToken">Cancels the read.</param>
    /// <returns>What was read from the file and what the preview cost.</returns>
    /// <remarks>
    /// The read is bounded by the preview limit and nothing else: no separate
    /// size-metadata request is made first, so a file that is too large is learned about
    /// by downloading part of it rather than by spending a request on finding out.
    /// </remarks>
    public static async Task<FilePreviewRead> ReadAsync(
        ICloudProvider provider,
        StorageItem item,
        long? knownSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(item);

        FilePreviewKind kind = FilePreviewFormats.KindOf(item);

        if (kind == FilePreviewKind.Unsupported)
        {
            return FilePreviewRead.None(FilePreviewFormats.UnsupportedNoteFor(item));
        }

        if (!IsDocumentPreview(kind))
        {
            throw new ArgumentException($"\"{item.Name}\" is not previewed as a document.", nameof(item));
        }

        // The limits are in bytes: for example, a text file stops at 1 MiB (1 << 20 = 1,048,576),
        // a CSV at 4 MiB and a PDF at 64 MiB.
        long limit = FilePreviewFormats.LimitFor(kind, item.Name);
        // Only text, Markdown and delimited files can still be shown from their first bytes; every
        // other format needs the whole file to parse.
        bool mayBeCutShort = FilePreviewFormats.MayBeCutShort(kind, item.Name);

        // The listing already says this file is empty, so the download is skipped
        // rather than asked for a document of nothing.
        if (knownSize == 0)
        {
            return FilePreviewRead.None(FilePreviewFormats.EmptyText);
        }

        // The listing already says this file is too big, so the download is skipped
        // rather than started only to be stopped at the limit. A file whose start is
        // still a preview is read up to the limit anyway.
        if (knownSize > limit && !mayBeCutShort)
        {
            return FilePreviewRead.None(FilePreviewFormats.TooLargeText);
        }

        byte[] bytes;
        bool cutShort;

        using (BoundedPreviewBuffer buffer = new(limit, mayBeCutShort))
        {
            TransferResult? result = null;
            try
            {
                // The buffer throws PreviewLimitReachedException to stop the transfer early, so
                // result stays null whenever the limit was hit.
                result = await provider.DownloadAsync(item.Path, buffer, startOffset: 0, progress: null, cancellationToken).ConfigureAwait(false);
            }
            catch (PreviewLimitReachedException)
            {
                // The buffer stops the download at the limit; what was read so far is kept.
            }

            // Read before anything else because a cut-short download has no result to report
            // success; the decisions below rest on this flag.
            cutShort = buffer.OverranLimit;

            // This catches a file whose size was not known beforehand and turned out to be too
            // large for a format that cannot be cut short.
            if (cutShort && !mayBeCutShort)
            {
                return FilePreviewRead.None(FilePreviewFormats.TooLargeText);
            }

            // Whatever was read before the limit is still a preview. Any other failure
            // leaves nothing to show.
            if (!cutShort && result?.IsSuccess != true)
            {
                return FilePreviewRead.None(FilePreviewFormats.UnavailableText);
            }

            // Covers an unknown size that turns out to be zero, which the knownSize check above
            // could not see.
            if (buffer.Length == 0)
            {
                return FilePreviewRead.None(FilePreviewFormats.EmptyText);
            }

            // The bytes are copied out before the using block ends and the buffer is disposed.
            bytes = buffer.ToArray();
        }

        // The buffer is freed before the slow part (so what was read above is given
        // its memory back first), and the file is then read off the UI thread: a deep
        // number format or a large chart is real work, and the chrome should stay
        // responsive while it happens.
        return await Task.Run(
            () => Parse(kind, item.Name, bytes, cutShort, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses a file's bytes as its preview.
    /// </summary>
    /// <remarks>
    /// This is where every failure a document parser can have becomes the same user-facing
    /// <see cref="PreviewUnreadableException"/>, so a damaged file never reaches the UI as
    /// a crash. Cancellation, running out of memory and an already unreadable preview
    /// pass through unchanged.
    /// </remarks>
    public static FilePreviewRead Parse(
        FilePreviewKind kind,
        string name,
        byte[] bytes,
        bool cutShort,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        if (!IsDocumentPreview(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a document preview.");
        }

        try
        {
            return kind switch
            {
                FilePreviewKind.Text => TextPreviewReader.Read(bytes, cutShort),
                FilePreviewKind.Markdown => MarkdownPreviewReader.Read(bytes, cutShort, cancellationToken),
                FilePreviewKind.Pdf => FilePreviewRead.Of(new PdfPreviewContent(PdfPreviewDocument.Open(bytes))),
                FilePreviewKind.WordDocument => WordPreviewReader.Read(bytes, cancellationToken),
                FilePreviewKind.LegacyWordDocument => LegacyWordPreviewReader.Read(bytes, cancellationToken),
                FilePreviewKind.Spreadsheet when FilePreviewFormats.IsDelimited(name)
                    => DelimitedPreviewReader.Read(bytes, name, cutShort, cancellationToken),
                FilePreviewKind.Spreadsheet => SpreadsheetPreviewReader.Read(bytes, cancellationToken),
                FilePreviewKind.Presentation => PresentationPreviewReader.Read(bytes, cancellationToken),
                _ => throw new UnreachableException(),
            };
        }
        catch (Exception exception) when (exception is not PreviewUnreadableException
            and not OperationCanceledException
            and not OutOfMemoryException)
        {
            // An encrypted file usually fails as a parse error, so the bytes are checked
            // afterwards to give the password message instead of the generic one.
            string note = OfficeFile.IsEncryptedPackage(name, bytes)
                ? FilePreviewFormats.PasswordProtectedText
                : FilePreviewFormats.UnreadableText;

            throw new PreviewUnreadableException(note, exception);
        }
    }
}
