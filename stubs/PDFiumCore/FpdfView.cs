using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>
/// Stand-in for the PDFiumCore bindings package, which is not served here: only the pdfium calls of
/// fpdfview.h that Chartroom's <c>PdfiumDocument</c> makes, declared by hand. Handles are <c>nint</c>;
/// the native pdfium comes from bblanchon.PDFium.Win32.
/// </summary>
public static class FpdfView
{
    private const string Lib = "pdfium";

    /// <summary>Flag for <see cref="FPDF_RenderPageBitmap"/>: draw the page's annotations too.</summary>
    public const int FPDF_ANNOT = 0x01;

    [DllImport(Lib)]
    public static extern void FPDF_InitLibrary();

    /// <summary>Opens a file; null on failure, with the reason from <see cref="FPDF_GetLastError"/>.</summary>
    [DllImport(Lib)]
    public static extern nint FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Lib)]
    public static extern void FPDF_CloseDocument(nint document);

    /// <summary>pdfium's <c>unsigned long</c>, 32 bits on Windows.</summary>
    [DllImport(Lib)]
    public static extern uint FPDF_GetLastError();

    [DllImport(Lib)]
    public static extern int FPDF_GetPageCount(nint document);

    [DllImport(Lib)]
    public static extern nint FPDF_LoadPage(nint document, int pageIndex);

    [DllImport(Lib)]
    public static extern void FPDF_ClosePage(nint page);

    /// <summary>The page's width in points as displayed: its visible box, turned by its rotation.</summary>
    [DllImport(Lib)]
    public static extern float FPDF_GetPageWidthF(nint page);

    [DllImport(Lib)]
    public static extern float FPDF_GetPageHeightF(nint page);

    /// <summary>A bitmap of 4 bytes a pixel, BGRx, or BGRA when <paramref name="alpha"/> is 1.</summary>
    [DllImport(Lib)]
    public static extern nint FPDFBitmap_Create(int width, int height, int alpha);

    /// <summary>Fills a rectangle with a colour given as 0xAARRGGBB.</summary>
    [DllImport(Lib)]
    public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Lib)]
    public static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_GetStride(nint bitmap);

    [DllImport(Lib)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    [DllImport(Lib)]
    public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
}
