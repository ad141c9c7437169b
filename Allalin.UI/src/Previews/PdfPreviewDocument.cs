using System.Runtime.InteropServices;
using SkiaSharp;

namespace Allalin.UI.Previews;

/// <summary>
/// An open PDF, rendered one page at a time through PDFium.
/// </summary>
/// <remarks>
/// Pages are rendered on request, one at a time and off the UI thread, and handed back as PNG.
/// </remarks>
public sealed class PdfPreviewDocument : IDisposable
{
    /// <summary>A page renders at most this many pixels, so one poster cannot take memory with it.</summary>
    public const long MaximumPagePixels = 24L * 1024 * 1024;

    // 96 pixels per inch over 72 points per inch, before zoom.
    private const double PixelsPerPoint = 4.0 / 3.0;

    /// <summary>
    /// Guards PDFium initialisation and every call into it, for all documents in the process.
    /// </summary>
    private static readonly object PdfiumGate = new();
    private static bool _initialized;

    /// <summary>
    /// Unmanaged copy of the file bytes; PDFium reads from it for as long as the document is open,
    /// so it is freed only after closing.
    /// </summary>
    private nint _memory;

    // No handle type of its own: Pdfium's FPDF_DOCUMENT/FPDF_PAGE are both void*.
    private nint _document;

    private PdfPreviewDocument(nint memory, nint document, IReadOnlyList<PdfPageSize> pageSizes)
    {
        _memory = memory;
        _document = document;
        PageSizes = pageSizes;
    }

    public int PageCount => PageSizes.Count;

    /// <summary>The page sizes in points, in document order, fallback size for a broken entry.</summary>
    public IReadOnlyList<PdfPageSize> PageSizes { get; }

    public bool IsDisposed
    {
        get
        {
            lock (PdfiumGate)
            {
                return _document == 0;
            }
        }
    }

    /// <summary>Opens a PDF from a copy of its bytes.</summary>
    public static PdfPreviewDocument Open(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The bytes are copied into unmanaged memory so the garbage collector cannot move them
        // under PDFium.
        var memory = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, memory, bytes.Length);

        // PDFium is one process-wide host instance and not thread-safe; sizes are read under the
        // same lock as rendering so a second document elsewhere cannot interleave a call.
        lock (PdfiumGate)
        {
            if (!_initialized)
            {
                Pdfium.FPDF_InitLibrary();
                _initialized = true;
            }

            // A password of 0 means no password is tried.
            var document = Pdfium.FPDF_LoadMemDocument64(memory, (nuint)bytes.Length, password: 0);
            if (document == 0)
            {
                var error = Pdfium.FPDF_GetLastError().Value;
                // Memory is freed on each failure path because no instance exists yet to own it.
                Marshal.FreeHGlobal(memory);

                // FPDF_ERR_PASSWORD: the document needs a password.
                throw new PreviewUnreadableException(error == 4 ? FilePreviewFormats.PasswordProtectedText : FilePreviewFormats.UnreadableText);
            }

            var count = Pdfium.FPDF_GetPageCount(document);
            if (count <= 0)
            {
                Pdfium.FPDF_CloseDocument(document);
                Marshal.FreeHGlobal(memory);
                throw new PreviewUnreadableException(FilePreviewFormats.EmptyText);
            }

            var sizes = new PdfPageSize[count];
            for (var index = 0; index < count; index++)
            {
                sizes[index] = Pdfium.FPDF_GetPageSizeByIndexF(document, index, out var size) != 0 && size.Width > 0 && size.Height > 0
                    ? new PdfPageSize(size.Width, size.Height)
                    : new PdfPageSize(612, 792);
            }

            return new PdfPreviewDocument(memory, document, sizes);
        }
    }

    /// <summary>Renders a page off the UI thread.</summary>
    public Task<PdfPageImage> RenderPageAsync(int pageIndex, double zoom, CancellationToken cancellationToken = default) =>
        Task.Run(() => RenderPage(pageIndex, zoom, cancellationToken), cancellationToken);

    public PdfPageImage RenderPage(int pageIndex, double zoom, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, PageCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(zoom);

        SKImage image;
        double width, height;
        lock (PdfiumGate)
        {
            // Checked under the lock so a concurrent Dispose cannot close the document mid-render.
            ObjectDisposedException.ThrowIf(_document == 0, this);
            cancellationToken.ThrowIfCancellationRequested();

            var page = Pdfium.FPDF_LoadPage(_document, pageIndex);
            if (page == 0)
            {
                throw new PreviewUnreadableException(FilePreviewFormats.UnreadableText);
            }

            try
            {
                width = Pdfium.FPDF_GetPageWidthF(page);
                height = Pdfium.FPDF_GetPageHeightF(page);
                // The bitmap size comes from the page as loaded, not the cached size list.
                var (pixelWidth, pixelHeight) = PixelSize(width, height, zoom);
                var bitmap = Pdfium.FPDFBitmap_Create(pixelWidth, pixelHeight, alpha: 0);
                if (bitmap == 0)
                {
                    throw new OutOfMemoryException("PDFium could not allocate a page bitmap.");
                }

                try
                {
                    // Filled white first, so a transparent page reads as paper.
                    Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, pixelWidth, pixelHeight, new CULong(uint.MaxValue));
                    Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, pixelWidth, pixelHeight, rotate: 0, Pdfium.RenderAnnotations);

                    // The pixels are copied out so the PDFium bitmap can be destroyed before
                    // leaving the lock.
                    image = SKImage.FromPixelCopy(
                        new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Opaque),
                        Pdfium.FPDFBitmap_GetBuffer(bitmap),
                        Pdfium.FPDFBitmap_GetStride(bitmap));
                }
                finally
                {
                    Pdfium.FPDFBitmap_Destroy(bitmap);
                }
            }
            finally
            {
                Pdfium.FPDF_ClosePage(page);
            }
        }

        // PNG encoding runs outside the lock so it does not hold up other documents.
        using (image)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var png = image.Encode(SKEncodedImageFormat.Png, quality: 100);
            return new PdfPageImage(png.ToArray(), image.Width, image.Height, width, height);
        }
    }

    internal static (int Width, int Height) PixelSize(double pageWidth, double pageHeight, double zoom)
    {
        // At zoom 1 a 612 x 792 point page is 816 x 1056 pixels.
        var pixelsPerPoint = zoom * PixelsPerPoint;
        var width = Math.Max(1d, pageWidth * pixelsPerPoint);
        var height = Math.Max(1d, pageHeight * pixelsPerPoint);

        var area = width * height;
        if (area > MaximumPagePixels)
        {
            // Both sides are scaled by the square root, keeping the aspect ratio and landing the
            // area on the cap.
            var scale = Math.Sqrt(MaximumPagePixels / area);
            width *= scale;
            height *= scale;
        }

        // Each side is at least 1 pixel, even for a zero or tiny page.
        return ((int)Math.Max(1d, Math.Round(width)), (int)Math.Max(1d, Math.Round(height)));
    }

    public void Dispose()
    {
        // The document is closed before its memory is freed; zeroing both makes a second Dispose
        // do nothing.
        lock (PdfiumGate)
        {
            if (_document != 0)
            {
                Pdfium.FPDF_CloseDocument(_document);
                _document = 0;
            }

            if (_memory != 0)
            {
                Marshal.FreeHGlobal(_memory);
                _memory = 0;
            }
        }
    }
}
