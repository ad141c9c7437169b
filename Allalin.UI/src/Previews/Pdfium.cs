/*
 * Binds the C functions of the PDFium native library that the PDF preview renders through. A
 * document is loaded from a memory buffer, its pages are counted, measured and loaded, and each
 * page is drawn into a bitmap whose buffer and stride are then read. Every document, page and
 * bitmap handle is a native pointer held as nint, and each one is released through its matching
 * close or destroy call rather than by the runtime.
 */
using System.Runtime.InteropServices;

namespace Allalin.UI.Previews;

/// <summary>The PDFium entry points the PDF preview renders through.</summary>
internal static class Pdfium
{
    /// <summary>
    /// The runtime's native library probing resolves this name, so the platform's usual file prefix
    /// and extension apply.
    /// </summary>
    private const string Library = "pdfium";

    /// <summary>
    /// A bit for the flags argument of FPDF_RenderPageBitmap that also draws the page's
    /// annotations.
    /// </summary>
    public const int RenderAnnotations = 1;
    /// <summary>
    /// The value FPDF_GetLastError reports when a document needs a password or the one given is
    /// wrong.
    /// </summary>
    public const int PasswordError = 4;

    [DllImport(Library, EntryPoint = "FPDF_InitLibrary")]
    public static extern void FPDF_InitLibrary();

    /// <summary>
    /// The data buffer must stay valid until the document is closed, and password points to a
    /// null-terminated string or is zero; a zero result means failure.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDF_LoadMemDocument64")]
    public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, nint password);

    /// <summary>
    /// CULong matches C's unsigned long, which is 32 bits on Windows and 64 bits on 64-bit Linux
    /// and macOS.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDF_GetLastError")]
    public static extern CULong FPDF_GetLastError();

    [DllImport(Library, EntryPoint = "FPDF_CloseDocument")]
    public static extern void FPDF_CloseDocument(nint document);

    [DllImport(Library, EntryPoint = "FPDF_GetPageCount")]
    public static extern int FPDF_GetPageCount(nint document);

    [DllImport(Library, EntryPoint = "FPDF_GetPageSizeByIndexF")]
    public static extern int FPDF_GetPageSizeByIndexF(nint document, int index, out PageSize size);

    [DllImport(Library, EntryPoint = "FPDF_LoadPage")]
    public static extern nint FPDF_LoadPage(nint document, int index);

    [DllImport(Library, EntryPoint = "FPDF_ClosePage")]
    public static extern void FPDF_ClosePage(nint page);

    [DllImport(Library, EntryPoint = "FPDF_GetPageWidthF")]
    public static extern float FPDF_GetPageWidthF(nint page);

    [DllImport(Library, EntryPoint = "FPDF_GetPageHeightF")]
    public static extern float FPDF_GetPageHeightF(nint page);

    /// <summary>
    /// A nonzero alpha gives BGRA pixels, and zero gives BGRx.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDFBitmap_Create")]
    public static extern nint FPDFBitmap_Create(int width, int height, int alpha);

    /// <summary>
    /// The colour is packed as 0xAARRGGBB.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDFBitmap_FillRect")]
    public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, CULong color);

    [DllImport(Library, EntryPoint = "FPDFBitmap_GetBuffer")]
    public static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    /// <summary>
    /// The stride is the number of bytes per row, which can exceed the width times four.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDFBitmap_GetStride")]
    public static extern int FPDFBitmap_GetStride(nint bitmap);

    [DllImport(Library, EntryPoint = "FPDFBitmap_Destroy")]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    /// <summary>
    /// The rotate argument counts clockwise quarter turns, from 0 to 3.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDF_RenderPageBitmap")]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int width, int height, int rotate, int flags);

    /// <summary>
    /// Sequential layout keeps the two floats in the order of PDFium's FS_SIZEF.
    /// </summary>
    public struct PageSize
    {
        public float Width;
        public float Height;
    }
}
