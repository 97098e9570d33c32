/*
 * Prints selected PDF pages through WPF by drawing each one as a pdfium bitmap, centered in the
 * printable area. The constructor picks the area, falling back to the full paper when it is empty
 * or tiny. GetPage then asks NeedsRotation whether to turn the page a quarter turn, scales it to
 * fit and draws it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Chartroom.App;

/// <summary>
/// Paginates pages by rendering them at printer DPI. Rotates a page by 90 degrees
/// when its orientation differs from that of the printable area.
/// </summary>
internal sealed class PdfPrintPaginator : DocumentPaginator
{
    /// <summary>
    /// PDF sizes are in points (1/72 inch), and WPF units are 1/96 inch.
    /// </summary>
    private const double PointsToDip = 96.0 / 72.0;

    private readonly PdfiumDocument _doc;
    private readonly IReadOnlyList<int> _pages;
    private readonly Rect _area;
    private readonly double _dpi;
    private Size _paper;

    public PdfPrintPaginator(PdfiumDocument doc, IReadOnlyList<int> pages,
                             Size paper, Rect printableArea, double dpi = 300)
    {
        _doc = doc;
        _pages = pages;
        _paper = paper;
        // Any side under 10 units counts as unusable, so the whole paper is used instead.
        _area = printableArea.IsEmpty || printableArea.Width < 10 || printableArea.Height < 10
            ? new Rect(paper) : printableArea;
        _dpi = dpi;
    }

    public override bool IsPageCountValid => true;
    public override int PageCount => _pages.Count;
    public override Size PageSize { get => _paper; set => _paper = value; }
    public override IDocumentPaginatorSource? Source => null;

    /// <summary>
    /// True only when both shapes are clearly non-square (sides differ by more than 1) and one is
    /// landscape while the other is portrait.
    /// </summary>
    public static bool NeedsRotation(Size pagePt, Rect area) =>
        Math.Abs(area.Width - area.Height) > 1 &&
        Math.Abs(pagePt.Width - pagePt.Height) > 1 &&
        (pagePt.Width > pagePt.Height) != (area.Width > area.Height);

    public override DocumentPage GetPage(int pageNumber)
    {
        var size = _doc.GetPageSize(_pages[pageNumber]);
        double w = size.Width * PointsToDip, h = size.Height * PointsToDip;
        bool rot = NeedsRotation(size, _area);

        // When rotated, the axes swap: a 612x792 pt page (816x1056) on a 1056x816 area scales by
        // min(1056/1056, 816/816) = 1.
        double scale = rot
            ? Math.Min(_area.Width / h, _area.Height / w)
            : Math.Min(_area.Width / w, _area.Height / h);
        w *= scale;
        h *= scale;

        // This scale is pixels per point, so 300 dpi gives about 4.17.
        var pix = _doc.RenderPage(_pages[pageNumber], _dpi / 72.0);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            double cx = _area.X + _area.Width / 2.0, cy = _area.Y + _area.Height / 2.0;
            if (rot)
                dc.PushTransform(new RotateTransform(90, cx, cy));
            dc.DrawImage(pix, new Rect(cx - w / 2, cy - h / 2, w, h));
            if (rot) dc.Pop();
        }
        return new DocumentPage(visual, _paper, new Rect(_paper), _area);
    }
}
