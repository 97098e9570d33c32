/*
 * Round-trips comments through Annotations.Save and Annotations.Read on a plain page, a turned
 * page and a cropped page, and checks that a batch Save refuses leaves no output file.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Chartroom.Core.Tests;

public class AnnotationsTests : InTempFolder
{
    /// <summary>A plain page, a page turned a quarter and a page with a CropBox off the origin.</summary>
    private string ThreeKindsOfPage()
    {
        // Three 300 x 400 pages; the second is turned a quarter and the third gets a CropBox from
        // (50, 40) to (250, 340).
        var path = MakePdf("in.pdf", 300, 300, 300);
        using (var doc = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
        {
            doc.Pages[1].Rotate = 90;
            doc.Pages[2].CropBox = new PdfRectangle(new XPoint(50, 40), new XPoint(250, 340));
            doc.Save(PathOf("pages.pdf"));
        }
        return PathOf("pages.pdf");
    }

    [Fact]
    public void Saved_comments_read_back_where_they_were_placed()
    {
        var input = ThreeKindsOfPage();
        var added = new List<Markup>();
        for (var page = 1; page <= 3; page++)
        {
            added.Add(new Markup(MarkupKind.Highlight, page, 20, 30, 120, 15, "", "Ann"));
            // A note given zero size and non-ASCII text, to check that the text survives and the
            // size comes back as NoteSize.
            added.Add(new Markup(MarkupKind.Note, page, 60, 100, 0, 0, "Größe ✓ " + page, "Zoë"));
        }
        Annotations.Save(input, added, PathOf("out.pdf"));

        var read = Annotations.Read(PathOf("out.pdf"));
        Assert.Equal(6, read.Count);
        // Zip pairs by position, so Read has to return the comments in the order they were saved.
        foreach (var (want, got) in added.Zip(read))
        {
            Assert.Equal((want.Kind, want.Page, want.Text, want.Author), (got.Kind, got.Page, got.Text, got.Author));
            Assert.Equal(want.X, got.X, 2);
            Assert.Equal(want.Y, got.Y, 2);
            var size = want.Kind == MarkupKind.Note ? (Annotations.NoteSize, Annotations.NoteSize) : (want.Width, want.Height);
            Assert.Equal(size, (Math.Round(got.Width, 2), Math.Round(got.Height, 2)));
            Assert.NotEqual("", got.Id);
        }
        // The input file itself still holds no comments.
        Assert.Empty(Annotations.Read(input));
    }

    [Fact]
    public void Save_refuses_a_bad_batch_and_writes_nothing()
    {
        var input = MakePdf("in.pdf", 300);
        var output = PathOf("out.pdf");
        Assert.Throws<ArgumentException>(() => Annotations.Save(input,
            [new Markup(MarkupKind.Note, 1, 10, 10, 0, 0, "fine"), new Markup(MarkupKind.Highlight, 1, 10, 10, 0, 20)], output));
        Assert.Throws<ArgumentOutOfRangeException>(() => Annotations.Save(input, [new Markup(MarkupKind.Note, 2, 10, 10, 0, 0)], output));
        Assert.Throws<ArgumentException>(() => Annotations.Save(input, [], output));
        // Writing over the input is refused.
        Assert.Throws<InvalidOperationException>(() => Annotations.Save(input, [new Markup(MarkupKind.Note, 1, 10, 10, 0, 0)], input));
        Assert.False(File.Exists(output));
    }
}
