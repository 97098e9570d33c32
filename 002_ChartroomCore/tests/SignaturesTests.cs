using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Chartroom.Core.Tests;

public class SignaturesTests : InTempFolder
{
    private static int Images(PdfPage page)
    {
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

    [Fact]
    public void Refuses_a_stamp_it_cannot_place()
    {
        var input = MakePdf("in.pdf", 300);
        var png = SamplePdfs.SignaturePng();
        Assert.Throws<InvalidOperationException>(() => Signatures.Stamp(input, input, 1, 0, 0, 10, 10, png));
        Assert.Throws<ArgumentOutOfRangeException>(() => Signatures.Stamp(input, PathOf("out.pdf"), 2, 0, 0, 10, 10, png));
        Assert.Throws<ArgumentOutOfRangeException>(() => Signatures.Stamp(input, PathOf("out.pdf"), 1, 0, 0, 0, 10, png));
        Assert.Throws<ArgumentException>(() => Signatures.Stamp(input, PathOf("out.pdf"), 1, 0, 0, 10, 10, []));
        Assert.False(File.Exists(PathOf("out.pdf")));
    }
}
