/*
 * Stamps a PNG onto pages with Signatures.Stamp and checks the result by reading the PDF back: how
 * many image objects each page holds, that the rotation stays, and where the image lands in user
 * space on a turned page whose box is off the origin. It also checks the inputs Stamp refuses and
 * that a refusal writes no file.
 */
using System.Numerics;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Chartroom.Core.Tests;

public class SignaturesTests : InTempFolder
{
    private static int Images(PdfPage page)
    {
        // Counts image XObjects in the page's resources, resolving indirect references first; a
        // page without an XObject dictionary counts 0.
        var xobjects = page.Resources.Elements.GetDictionary("/XObject");
        return xobjects?.Elements.Values
            .Select(v => (v as PdfSharp.Pdf.Advanced.PdfReference)?.Value ?? v)
            .OfType<PdfDictionary>().Count(d => d.Elements.GetName("/Subtype") == "/Image") ?? 0;
    }

    [Fact]
    public void Stamps_the_picture_onto_a_plain_and_a_rotated_page()
    {
        var input = MakePdf("in.pdf", 300, 300);
        PageOperations.RotatePages(input, [2], 90, PathOf("turned.pdf"));
        Signatures.Stamp(PathOf("turned.pdf"), PathOf("one.pdf"), 1, 20, 30, 120, 40, SamplePdfs.SignaturePng());
        Signatures.Stamp(PathOf("one.pdf"), PathOf("two.pdf"), 2, 20, 30, 120, 40, SamplePdfs.SignaturePng());

        using var doc = PdfReader.Open(PathOf("two.pdf"), PdfDocumentOpenMode.Import);
        Assert.Equal([1, 1], doc.Pages.Cast<PdfPage>().Select(Images));
        Assert.Equal(90, doc.Pages[1].Rotate);
    }

    /// <summary>The user-space box the page's one image is drawn into, from its content's cm operators.</summary>
    private static (double Left, double Bottom, double Right, double Top) ImageBox(PdfPage page)
    {
        // Tracks the current transformation matrix through the content stream: q saves it, Q
        // restores it and cm combines a new matrix into it.
        var ctm = Matrix3x2.Identity;
        var saved = new Stack<Matrix3x2>();
        foreach (var op in ContentReader.ReadContent(page).OfType<COperator>())
        {
            if (op.OpCode.Name == "q") saved.Push(ctm);
            else if (op.OpCode.Name == "Q") ctm = saved.Pop();
            else if (op.OpCode.Name == "cm")
            {
                // Operands may be written as integers or as reals.
                var m = op.Operands.Select(o => (float)(o is CReal r ? r.Value : ((CInteger)o).Value)).ToArray();
                // With row vectors, as Matrix3x2 uses, the new cm matrix goes on the left of the
                // current one, as the PDF rule CTM' = M x CTM requires.
                ctm = new Matrix3x2(m[0], m[1], m[2], m[3], m[4], m[5]) * ctm;
            }
            else if (op.OpCode.Name == "Do")
            {
                // An image is drawn into the unit square, so mapping its corners (0, 0) and (1, 1)
                // through the matrix gives the box; two corners suffice for turns in steps of 90
                // degrees.
                var corners = new[] { Vector2.Zero, Vector2.One }.Select(v => Vector2.Transform(v, ctm)).ToList();
                return (corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
            }
        }
        throw new InvalidOperationException("The page draws no image.");
    }

    [Fact]
    public void The_picture_fills_its_box_on_a_turned_landscape_page_whose_box_is_off_the_origin()
    {
        var input = MakePdf("in.pdf", 300);
        using (var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
        {
            // A 500 x 300 landscape box starting at (100, 200), turned to display 300 wide and 500
            // high.
            doc.Pages[0].MediaBox = new PdfRectangle(new XPoint(100, 200), new XPoint(600, 500));
            doc.Pages[0].Rotate = 90;
            doc.Save(PathOf("offset.pdf"));
        }
        Signatures.Stamp(PathOf("offset.pdf"), PathOf("out.pdf"), 1, 20, 30, 120, 40, SamplePdfs.SignaturePng());

        // Displayed (20, 30) 120 x 40 on a page turned a quarter: x runs up from the box's bottom, y in from its left.
        using var stamped = PdfReader.Open(PathOf("out.pdf"), PdfDocumentOpenMode.Import);
        var (left, bottom, right, top) = ImageBox(stamped.Pages[0]);
        // Displayed x 20 to 140 runs up from the box's bottom at 200, giving 220 to 340; displayed
        // y 30 to 70 runs in from its left at 100, giving 130 to 170.
        Assert.Equal((130, 220, 170, 340), (Math.Round(left), Math.Round(bottom), Math.Round(right), Math.Round(top)));
    }

    [Fact]
    public void Refuses_a_stamp_it_cannot_place()
    {
        var input = MakePdf("in.pdf", 300);
        var png = SamplePdfs.SignaturePng();
        // Output equal to input, a page past the end, a zero width and an empty image are each
        // refused.
        Assert.Throws<InvalidOperationException>(() => Signatures.Stamp(input, input, 1, 0, 0, 10, 10, png));
        Assert.Throws<ArgumentOutOfRangeException>(() => Signatures.Stamp(input, PathOf("out.pdf"), 2, 0, 0, 10, 10, png));
        Assert.Throws<ArgumentOutOfRangeException>(() => Signatures.Stamp(input, PathOf("out.pdf"), 1, 0, 0, 0, 10, png));
        Assert.Throws<ArgumentException>(() => Signatures.Stamp(input, PathOf("out.pdf"), 1, 0, 0, 10, 10, []));
        Assert.False(File.Exists(PathOf("out.pdf")));
    }
}
