/*
 * Exposes pdfium's text-page, search and point-mapping exports to managed code as nint handles. A
 * text page from FPDFText_LoadPage backs FindStart and the rectangle queries, and must be released
 * with FPDFText_ClosePage. Each search must be released with FPDFText_FindClose.
 */
using System.Runtime.InteropServices;

namespace Chartroom.App;

/// <summary>
/// P/Invoke bindings to pdfium's text and search exports.
/// </summary>
internal static class PdfiumText
{
    private const string Lib = "pdfium";

    [DllImport(Lib)]
    public static extern nint FPDFText_LoadPage(nint page);

    [DllImport(Lib)]
    public static extern void FPDFText_ClosePage(nint textPage);

    /// <summary>
    /// The search term is marshalled as a UTF-16 string.
    /// </summary>
    [DllImport(Lib, CharSet = CharSet.Unicode)]
    public static extern nint FPDFText_FindStart(nint textPage,
        [MarshalAs(UnmanagedType.LPWStr)] string findWhat, uint flags, int startIndex);

    [DllImport(Lib)]
    public static extern int FPDFText_FindNext(nint search);

    [DllImport(Lib)]
    public static extern int FPDFText_GetSchResultIndex(nint search);

    [DllImport(Lib)]
    public static extern int FPDFText_GetSchCount(nint search);

    [DllImport(Lib)]
    public static extern void FPDFText_FindClose(nint search);

    /// <summary>
    /// Counts the rectangles covering count characters from startIndex. FPDFText_GetRect then reads
    /// each one by index in page coordinates.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_CountRects(nint textPage, int startIndex, int count);

    [DllImport(Lib)]
    public static extern int FPDFText_GetRect(nint textPage, int rectIndex,
        out double left, out double top, out double right, out double bottom);

    /// <summary>
    /// Maps a page-space point to device pixels for a given display rectangle and quarter-turn
    /// rotation.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDF_PageToDevice(nint page, int startX, int startY,
        int sizeX, int sizeY, int rotate, double pageX, double pageY,
        out int deviceX, out int deviceY);
}
