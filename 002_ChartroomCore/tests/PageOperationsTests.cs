/*
 * Checks PageOperations on small PDFs whose pages differ only in width, so the sequence of widths
 * in an output shows which input pages it holds and in what order. Range parsing, move order,
 * output naming, the refusals and the rule that the input is never overwritten are covered as
 * well.
 */
using PdfSharp.Pdf.IO;

namespace Chartroom.Core.Tests;

public class PageOperationsTests : InTempFolder
{
    [Fact]
    public void Merge_joins_every_page_in_order()
    {
        var a = MakePdf("a.pdf", 100, 200);
        var b = MakePdf("b.pdf", 300);
        PageOperations.Merge([a, b], PathOf("out.pdf"));
        Assert.Equal([100, 200, 300], Widths(PathOf("out.pdf")));
    }

    [Fact]
    public void ExtractPages_keeps_the_order_the_range_was_written_in()
    {
        var input = MakePdf("in.pdf", 100, 200, 300, 400);
        // "3-" means page 3 to the end, so the range gives 3, 4, 1, and the second 3 adds nothing.
        var pages = PageOperations.ParsePageRange("3-, 1, 3", 4);
        PageOperations.ExtractPages(input, pages, PathOf("out.pdf"));
        Assert.Equal([300, 400, 100], Widths(PathOf("out.pdf")));
    }

    [Fact]
    public void Reorder_and_MovePages_put_the_pages_in_the_new_order()
    {
        var input = MakePdf("in.pdf", 100, 200, 300);
        PageOperations.Reorder(input, [3, 1, 2], PathOf("reordered.pdf"));
        Assert.Equal([300, 100, 200], Widths(PathOf("reordered.pdf")));
        // Page 1 moved after page 2 gives 2, 1, 3.
        PageOperations.MovePages(input, [1], 2, PathOf("moved.pdf"));
        Assert.Equal([200, 100, 300], Widths(PathOf("moved.pdf")));
    }

    [Fact]
    public void DeletePages_keeps_the_rest()
    {
        var input = MakePdf("in.pdf", 100, 200, 300);
        PageOperations.DeletePages(input, [2], PathOf("out.pdf"));
        Assert.Equal([100, 300], Widths(PathOf("out.pdf")));
    }

    [Fact]
    public void RotatePages_adds_to_the_existing_rotation()
    {
        var input = MakePdf("in.pdf", 100, 200);
        PageOperations.RotatePages(input, [1], 90, PathOf("once.pdf"));
        // Rotations add up: page 1 goes 90 then -180, ending at 270; page 2 goes from 0 to 180.
        PageOperations.RotatePages(PathOf("once.pdf"), [1, 2], -180, PathOf("twice.pdf"));
        using var doc = PdfReader.Open(PathOf("twice.pdf"), PdfDocumentOpenMode.Import);
        Assert.Equal(270, doc.Pages[0].Rotate);
        Assert.Equal(180, doc.Pages[1].Rotate);
        // A turn of 45 degrees is refused.
        Assert.Throws<ArgumentException>(() => PageOperations.RotatePages(input, [1], 45, PathOf("bad.pdf")));
    }

    [Fact]
    public void SplitEveryPage_writes_one_numbered_file_per_page()
    {
        var input = MakePdf("Report.pdf", 100, 200);
        var written = PageOperations.SplitEveryPage(input, PathOf("parts"));
        // Each name is the input's name plus a three-digit page number.
        Assert.Equal(["Report_p001.pdf", "Report_p002.pdf"], written.Select(Path.GetFileName));
        Assert.Equal([200], Widths(written[1]));
    }

    [Fact]
    public void A_rotated_page_displays_with_its_sides_swapped()
    {
        var input = MakePdf("in.pdf", 300, 300);
        PageOperations.RotatePages(input, [2], 90, PathOf("turned.pdf"));
        Assert.Equal(2, PageOperations.GetPageCount(PathOf("turned.pdf")));
        // MakePdf pages are 300 wide and 400 high, so the turned second page displays as 400 x
        // 300.
        Assert.Equal((300, 400), Annotations.DisplaySize(PathOf("turned.pdf"), 1));
        Assert.Equal((400, 300), Annotations.DisplaySize(PathOf("turned.pdf"), 2));
    }

    [Fact]
    public void Never_writes_over_the_input_under_any_spelling()
    {
        var input = MakePdf("in.pdf", 100, 200);
        var before = File.ReadAllBytes(input);
        var link = PathOf("link.pdf");
        // The symbolic link is a second spelling of the input's path; both spellings must be
        // refused.
        File.CreateSymbolicLink(link, input);
        foreach (var output in new[] { input, link })
        {
            Assert.Throws<InvalidOperationException>(() => PageOperations.ExtractPages(input, [1], output));
            Assert.Throws<InvalidOperationException>(() => PageOperations.RotatePages(input, [1], 90, output));
            // The input is one of the merged files here, and writing to it is still refused.
            Assert.Throws<InvalidOperationException>(() => PageOperations.Merge([MakePdf("other.pdf", 50), input], output));
        }
        Assert.Equal(before, File.ReadAllBytes(input));
    }

    [Fact]
    public void Refuses_pages_that_are_not_there_or_an_order_that_is_not_whole()
    {
        var input = MakePdf("in.pdf", 100, 200, 300);
        var output = PathOf("out.pdf");
        Assert.Throws<ArgumentOutOfRangeException>(() => PageOperations.ExtractPages(input, [4], output));
        Assert.Throws<ArgumentOutOfRangeException>(() => PageOperations.DeletePages(input, [0], output));
        // Deleting all three pages is refused.
        Assert.Throws<ArgumentException>(() => PageOperations.DeletePages(input, [1, 2, 3], output));
        Assert.Throws<ArgumentException>(() => PageOperations.Reorder(input, [1, 2], output));
        // A reorder must name each page exactly once, with none missing or repeated.
        Assert.Throws<ArgumentException>(() => PageOperations.Reorder(input, [1, 1, 2], output));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void MoveOrder_places_the_pages_after_the_chosen_page()
    {
        // Pages 5 and 3 are taken out, leaving 1, 2, 4, and go back in their given order after
        // page 2: 1, 2, 5, 3, 4. After 0 puts them first.
        Assert.Equal([1, 2, 5, 3, 4], PageOperations.MoveOrder(5, [5, 3], 2));
        Assert.Equal([4, 5, 1, 2, 3], PageOperations.MoveOrder(5, [4, 5], 0));
        // The page to move after may not be one of those moved, the moved pages may not repeat,
        // and the page must exist.
        Assert.Throws<ArgumentException>(() => PageOperations.MoveOrder(5, [2, 3], 3));
        Assert.Throws<ArgumentException>(() => PageOperations.MoveOrder(5, [2, 2], 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => PageOperations.MoveOrder(5, [2], 6));
    }

    [Theory]
    [InlineData("3-1")]
    [InlineData("2-6")]
    [InlineData("two")]
    [InlineData(" ")]
    public void ParsePageRange_refuses_what_is_not_a_range_of_this_document(string text)
        => Assert.Throws<FormatException>(() => PageOperations.ParsePageRange(text, 5));

    [Fact]
    public void SuggestOutputPath_steps_past_an_existing_file()
    {
        var input = MakePdf("Report.pdf", 100);
        // The label goes in brackets after the name; once that file exists, " 2" is added.
        Assert.Equal(PathOf("Report (rotated).pdf"), PageOperations.SuggestOutputPath(input, "rotated"));
        MakePdf("Report (rotated).pdf", 100);
        Assert.Equal(PathOf("Report (rotated) 2.pdf"), PageOperations.SuggestOutputPath(input, "rotated"));
    }
}
