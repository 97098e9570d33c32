/*
 * Wraps one pdfium document handle for the viewer: it opens the file, reports page sizes in
 * points, renders pages to frozen WPF bitmaps and finds text as rectangles in top-left page
 * coordinates. Every page-level call goes through WithPage, which loads the page under the shared
 * static lock and closes it afterwards. A search on a worker thread and rendering on the UI thread
 * therefore take turns, one page at a time.
 */
using PDFiumCore;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Chartroom.App;

/// <summary>
/// One PDF opened with pdfium, for showing, printing and searching its pages. pdfium is not
/// thread-safe, so every call into it holds one lock: a search may run off the UI thread.
/// </summary>
internal sealed class PdfiumDocument : IDisposable
{
    /// <summary>
    /// Static, so one lock covers every instance, not only the calls on a single document.
    /// </summary>
    private static readonly object Gate = new();
    private nint _doc;

    /// <summary>
    /// Runs once per process, before the first document is opened.
    /// </summary>
    static PdfiumDocument() => FpdfView.FPDF_InitLibrary();

    public PdfiumDocument(string path)
    {
        lock (Gate)
        {
            // Opened with a null password.
            _doc = FpdfView.FPDF_LoadDocument(path, null);
            if (_doc == 0)
            {
                // Maps pdfium's last-error code to a readable reason; any other code is reported
                // by its number.
                var reason = FpdfView.FPDF_GetLastError() switch
                {
                    2 => "the file was not found or could not be opened",
                    3 => "it is not a PDF or it is damaged",
                    4 => "it needs a password",
                    5 => "its security scheme is not supported",
                    var code => "pdfium error " + code,
                };
                throw new IOException($"Chartroom could not open \"{path}\": {reason}.");
            }
            PageCount = FpdfView.FPDF_GetPageCount(_doc);
        }
    }

    public int PageCount { get; }

    /// <summary>The page's size in points as it is displayed, rotation applied.</summary>
    public Size GetPageSize(int index) => WithPage(index, page =>
        new Size(FpdfView.FPDF_GetPageWidthF(page), FpdfView.FPDF_GetPageHeightF(page)));

    /// <summary>The page at <paramref name="scale"/> pixels per point, on white, with its annotations.</summary>
    public BitmapSource RenderPage(int index, double scale) => WithPage(index, page =>
    {
        // Sizes are rounded and kept at least one pixel; a 612-point page at scale 2 becomes 1224
        // pixels wide.
        int w = Math.Max(1, (int)Math.Round(FpdfView.FPDF_GetPageWidthF(page) * scale));
        int h = Math.Max(1, (int)Math.Round(FpdfView.FPDF_GetPageHeightF(page) * scale));
        // Created without an alpha channel, which matches the Bgr32 format used when the buffer is
        // read below.
        var bitmap = FpdfView.FPDFBitmap_Create(w, h, 0);
        if (bitmap == 0) throw new OutOfMemoryException($"Page {index + 1} is too large to show at this size.");
        try
        {
            // Painted white first, so areas the page leaves blank come out white.
            FpdfView.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFF);
            // FPDF_ANNOT draws the annotations held in the file, which is how saved comments
            // appear on the rendered page.
            FpdfView.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, FpdfView.FPDF_ANNOT);
            int stride = FpdfView.FPDFBitmap_GetStride(bitmap);
            var source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null,
                FpdfView.FPDFBitmap_GetBuffer(bitmap), stride * h, stride);
            // Frozen so the image can be shared across threads and cannot be changed afterwards.
            source.Freeze();
            return source;
        }
        finally
        {
            FpdfView.FPDFBitmap_Destroy(bitmap);
        }
    });

    /// <summary>
    /// Every match of <paramref name="text"/>, page by page, each with its rectangles in the displayed
    /// page's points (top-left origin).
    /// </summary>
    public IReadOnlyList<SearchHit> FindAll(string text, bool matchCase, bool wholeWord, CancellationToken ct)
    {
        var hits = new List<SearchHit>();
        // Bit 1 asks pdfium for a case-sensitive match, bit 2 for whole words only.
        uint flags = (matchCase ? 1u : 0u) | (wholeWord ? 2u : 0u);
        for (int index = 0; index < PageCount; index++)
        {
            // Cancellation is checked between pages; a page already being searched runs to its
            // end.
            ct.ThrowIfCancellationRequested();
            WithPage(index, page =>
            {
                // The displayed page size, rounded to whole units, is used as the device area, so
                // PageToDevice yields points with a top-left origin.
                int sizeX = (int)Math.Round(FpdfView.FPDF_GetPageWidthF(page));
                int sizeY = (int)Math.Round(FpdfView.FPDF_GetPageHeightF(page));
                var textPage = PdfiumText.FPDFText_LoadPage(page);
                // A page whose text cannot be loaded adds no hits; the returned 0 is only the
                // value WithPage needs.
                if (textPage == 0) return 0;
                var search = PdfiumText.FPDFText_FindStart(textPage, text, flags, 0);
                try
                {
                    while (search != 0 && PdfiumText.FPDFText_FindNext(search) != 0)
                    {
                        // One match can cover several rectangles, for example when it spans lines;
                        // CountRects prepares them and GetRect reads them by index 0 to count-1.
                        int count = PdfiumText.FPDFText_CountRects(textPage,
                            PdfiumText.FPDFText_GetSchResultIndex(search), PdfiumText.FPDFText_GetSchCount(search));
                        var rects = new List<Rect>();
                        for (int i = 0; i < count; i++)
                        {
                            PdfiumText.FPDFText_GetRect(textPage, i, out var left, out var top, out var right, out var bottom);
                            PdfiumText.FPDF_PageToDevice(page, 0, 0, sizeX, sizeY, 0, left, top, out var x1, out var y1);
                            PdfiumText.FPDF_PageToDevice(page, 0, 0, sizeX, sizeY, 0, right, bottom, out var x2, out var y2);
                            // A Rect built from two points keeps width and height positive
                            // whichever way the device axes run.
                            rects.Add(new Rect(new Point(x1, y1), new Point(x2, y2)));
                        }
                        // The page index stored here is 0-based.
                        hits.Add(new SearchHit(index, rects));
                    }
                }
                finally
                {
                    if (search != 0) PdfiumText.FPDFText_FindClose(search);
                    PdfiumText.FPDFText_ClosePage(textPage);
                }
                return 0;
            });
        }
        return hits;
    }

    private T WithPage<T>(int index, Func<nint, T> use)
    {
        lock (Gate)
        {
            var page = FpdfView.FPDF_LoadPage(_doc, index);
            if (page == 0) throw new IOException($"Chartroom could not read page {index + 1}.");
            // The page is closed in finally, still inside the lock, whether use returns or throws.
            try { return use(page); }
            finally { FpdfView.FPDF_ClosePage(page); }
        }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_doc != 0) FpdfView.FPDF_CloseDocument(_doc);
            // Zeroing the handle makes a second Dispose do nothing.
            _doc = 0;
        }
    }
}
