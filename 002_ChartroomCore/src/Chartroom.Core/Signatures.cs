using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace Chartroom.Core;

public static class Signatures
{
    /// <summary>
    /// Draws <paramref name="png"/> onto one page, filling the box (<paramref name="x"/>,
    /// <paramref name="y"/>, <paramref name="w"/>, <paramref name="h"/>) as
    /// <c>Annotations.Geometry</c> maps it onto that page.
    /// </summary>
    public static void Stamp(string input, string output, int page,
        double x, double y, double w, double h, byte[] png)
    {
        // Checked before the input is opened.
        if (FileIdentity.SameFile(input, output))
            throw new InvalidOperationException(
                "Chartroom never overwrites the file it is reading from. Choose a different file name.");
        if (w <= 0 || h <= 0)
            throw new ArgumentOutOfRangeException(nameof(w), "The signature needs a size.");
        if (png == null || png.Length == 0)
            throw new ArgumentException("There is no signature picture.", nameof(png));

        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        if (page < 1 || page > doc.PageCount)
            throw new ArgumentOutOfRangeException(nameof(page), $"Page {page} does not exist.");
        var target = doc.Pages[page - 1];

        var geometry = Annotations.Geometry.Of(target);
        var (left, bottom, right, top) = geometry.ToPdf(x, y, w, h);

        // PDF y grows upward; the drawing surface measures down from the MediaBox's
        // height in user space, whatever corner the box starts at.
        var box = target.MediaBox;
        // Abs because the MediaBox corners may come in either order.
        double height = Math.Abs(box.Y2 - box.Y1);
        double cx = (left + right) / 2;
        // With height 792 and a box from bottom 700 to top 724, cy = 792 − 712 = 80.
        double cy = height - (bottom + top) / 2;

        // PDFsharp draws the raw MediaBox in default user space and applies /Rotate to
        // the matrix, which honours it twice: the picture would land twice as far from
        // the point as intended and spin with the page. So this one page is squared up
        // while it is drawn and given back afterwards. Its orientation is left as it is:
        // setting one swaps the sides of a MediaBox of the other shape.
        int rotation = geometry.Rotate;

        using var imageStream = new MemoryStream(png);
        var image = XImage.FromStream(imageStream);
        // Zeroed before XGraphics is created from the page. The finally block restores the
        // rotation before Save, even if drawing throws.
        target.Rotate = 0;
        try
        {
            using var g = XGraphics.FromPdfPage(target);
            if (rotation != 0)
                g.RotateAtTransform(-rotation, new XPoint(cx, cy));
            g.DrawImage(image, cx - w / 2, cy - h / 2, w, h);
        }
        finally
        {
            target.Rotate = rotation;
        }
        doc.Save(output);
    }
}
