using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Chartroom.Core;

/// <summary>
/// Structural edits. Every call does one complete job, writes the result to
/// <paramref name="output"/>, and leaves the input untouched. Chartroom never
/// saves in place: an edit that dies halfway must not cost you the source.
/// </summary>
public static class PageOperations
{
    public static int GetPageCount(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    /// <summary>Joins the inputs, in order, into one file.</summary>
    public static void Merge(IReadOnlyList<string> inputs, string output)
    {
        if (inputs == null || inputs.Count == 0)
            throw new ArgumentException("Choose at least one PDF to merge.", nameof(inputs));
        // Checked before any input is opened, so a clash fails without reading anything.
        GuardOutput(output, inputs);

        // Each source stays open until the combined file is saved, and the finally block disposes
        // every one opened so far, even if a later file fails to open or the save throws.
        var sources = new List<PdfDocument>();
        try
        {
            using var combined = new PdfDocument();
            foreach (var input in inputs)
            {
                var doc = PdfReader.Open(input, PdfDocumentOpenMode.Import);
                sources.Add(doc);
                for (int i = 0; i < doc.PageCount; i++)
                    combined.AddPage(doc.Pages[i]);
            }
            combined.Save(output);
        }
        finally
        {
            foreach (var doc in sources) doc.Dispose();
        }
    }

    /// <summary>Copies the listed pages, in the listed order, into a new file.</summary>
    public static void ExtractPages(string input, IReadOnlyList<int> pages, string output)
    {
        if (pages == null || pages.Count == 0)
            throw new ArgumentException("Choose at least one page.", nameof(pages));
        GuardOutput(output, new[] { input });

        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        // Every number is checked before a page is copied, so one bad page fails the call before
        // anything is written.
        foreach (var page in pages) CheckPage(page, doc.PageCount);

        using var combined = new PdfDocument();
        // Page numbers are 1-based here, and a page listed twice is copied twice.
        foreach (var page in pages) combined.AddPage(doc.Pages[page - 1]);
        combined.Save(output);
    }

    /// <summary>Rewrites the file with its pages in <paramref name="newOrder"/>,
    /// which must use every page exactly once.</summary>
    public static void Reorder(string input, IReadOnlyList<int> newOrder, string output)
    {
        int count = GetPageCount(input);
        var valid = newOrder != null
            && newOrder.Count == count
            && newOrder.OrderBy(x => x).SequenceEqual(Enumerable.Range(1, count));
        if (!valid)
            throw new ArgumentException(
                $"The new order must list each of the {count} pages exactly once.", nameof(newOrder));
        ExtractPages(input, newOrder, output);
    }

    /// <summary>Every page not listed, in order. Refuses to return nothing.</summary>
    public static void DeletePages(string input, IReadOnlyCollection<int> pagesToDelete, string output)
    {
        int count = GetPageCount(input);
        // Numbers are checked before filtering. A page listed twice is harmless, since only
        // membership is tested.
        foreach (var page in pagesToDelete) CheckPage(page, count);
        var keep = Enumerable.Range(1, count).Where(p => !pagesToDelete.Contains(p)).ToList();
        // Deleting every page is refused rather than writing an empty file.
        if (keep.Count == 0)
            throw new ArgumentException("A PDF must keep at least one page.", nameof(pagesToDelete));
        ExtractPages(input, keep, output);
    }

    /// <summary>Writes one single-page file per page into <paramref name="outputFolder"/>,
    /// named <c>Report_p001.pdf</c>, <c>Report_p002.pdf</c> …, and returns their paths.</summary>
    public static IReadOnlyList<string> SplitEveryPage(string input, string outputFolder)
    {
        Directory.CreateDirectory(outputFolder);
        using var source = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        string baseName = Path.GetFileNameWithoutExtension(input);
        // At least three digits so names sort in page order. With 1500 pages the width becomes 4,
        // giving p0001.
        int width = Math.Max(3, source.PageCount.ToString().Length);

        var written = new List<string>();
        for (int i = 0; i < source.PageCount; i++)
        {
            string destination = Path.Combine(
                outputFolder, baseName + "_p" + (i + 1).ToString().PadLeft(width, '0') + ".pdf");
            // Checked per file because a destination in the input's folder could resolve to the
            // input itself. Files already written stay on disk if a later page throws.
            GuardOutput(destination, new[] { input });
            using var one = new PdfDocument();
            one.AddPage(source.Pages[i]);
            one.Save(destination);
            written.Add(destination);
        }
        return written;
    }

    /// <summary>Rotates the listed pages by a multiple of 90 degrees, clockwise, adding to whatever
    /// rotation they already had rather than replacing it.</summary>
    public static void RotatePages(string input, IReadOnlyCollection<int> pages, int degrees, string output)
    {
        if (degrees % 90 != 0)
            throw new ArgumentException("Pages can only be rotated in steps of 90 degrees.", nameof(degrees));
        GuardOutput(output, new[] { input });

        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        // All pages are validated before any rotation changes, so a bad number leaves the document
        // unmodified.
        foreach (var page in pages) CheckPage(page, doc.PageCount);
        foreach (var page in pages)
        {
            var p = doc.Pages[page - 1];
            // Normalises into 0..359, including negative steps. Rotate 90 plus -180 gives -90 %
            // 360 = -90, and adding 360 then taking % 360 gives 270. A page listed twice turns
            // twice.
            p.Rotate = ((p.Rotate + degrees) % 360 + 360) % 360;
        }
        doc.Save(output);
    }

    /// <summary>Every page number, in the order <see cref="Reorder"/> should put them in so that <paramref name="pages"/>
    /// lands in their listed order, immediately after page <paramref name="insertAfter"/> (0 = at the very start).</summary>
    public static IReadOnlyList<int> MoveOrder(
        int pageCount, IReadOnlyList<int> pages, int insertAfter)
    {
        if (pages == null || pages.Count == 0)
            throw new ArgumentException("Choose at least one page to move.", nameof(pages));
        foreach (var page in pages) CheckPage(page, pageCount);
        if (pages.Distinct().Count() != pages.Count)
            throw new ArgumentException("List each page only once.", nameof(pages));
        if (insertAfter < 0 || insertAfter > pageCount)
            throw new ArgumentOutOfRangeException(
                nameof(insertAfter), $"Choose a page from 0 to {pageCount} to move them after.");
        // A moved page has no slot in the remaining list, so IndexOf would return -1.
        if (pages.Contains(insertAfter))
            throw new ArgumentException(
                $"Page {insertAfter} is one of the pages being moved; choose a page that stays where it is.",
                nameof(insertAfter));

        var rest = Enumerable.Range(1, pageCount).Where(p => !pages.Contains(p)).ToList();
        // With 5 pages, pages [4,2] and insertAfter 1: rest is [1,3,5], position is 1, and the
        // result is [1,4,2,3,5].
        int position = insertAfter == 0 ? 0 : rest.IndexOf(insertAfter) + 1;
        rest.InsertRange(position, pages);
        return rest;
    }

    public static void MovePages(string input, IReadOnlyList<int> pages, int insertAfter, string output)
        => Reorder(input, MoveOrder(GetPageCount(input), pages, insertAfter), output);

    /// <summary>A sensible save-as path for edits made to <paramref name="input"/>, next to it,
    /// never the file itself.</summary>
    public static string SuggestOutputPath(string input, string suffix)
    {
        // GetFullPath lets a bare file name still yield its folder.
        string directory = Path.GetDirectoryName(Path.GetFullPath(input));
        string stem = Path.GetFileNameWithoutExtension(input) + " (" + suffix + ")";
        string candidate = Path.Combine(directory, stem + ".pdf");
        int n = 2;
        // Tries "Report (suffix).pdf", then "Report (suffix) 2.pdf", 3 and so on. A folder with
        // that name also counts as taken.
        while (File.Exists(candidate) || Directory.Exists(candidate))
            candidate = Path.Combine(directory, $"{stem} {n++}.pdf");
        return candidate;
    }

    /// <summary>
    /// Page ranges as someone writes them: <c>1-3, 5, 8-</c>. Pages come back in the order
    /// written, without duplicates, because extraction keeps that order.
    /// </summary>
    public static IReadOnlyList<int> ParsePageRange(string text, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new FormatException("Enter page numbers, for example 1-3, 5.");

        var pages = new List<int>();
        // Empty pieces such as in "1,,3" or a trailing comma are skipped.
        foreach (var raw in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A piece starting with a dash, like "-3", has an empty start and fails as not a
            // number.
            int dash = raw.IndexOf('-');
            int start, end;
            if (dash < 0)
            {
                start = end = ParseNumber(raw);
            }
            else
            {
                start = ParseNumber(raw[..dash].Trim());
                string tail = raw[(dash + 1)..].Trim();
                // An open end, as in "8-", runs to the last page.
                end = tail.Length == 0 ? pageCount : ParseNumber(tail);
            }
            if (start < 1 || end > pageCount)
                throw new FormatException($"\"{raw}\" is outside this document (pages 1 to {pageCount}).");
            if (start > end)
                throw new FormatException($"\"{raw}\" runs backwards; write the lower page first.");
            for (int p = start; p <= end; p++)
                if (!pages.Contains(p)) pages.Add(p);
        }
        return pages;
    }

    private static int ParseNumber(string s)
    {
        if (!int.TryParse(s, out int n))
            throw new FormatException($"\"{s}\" isn't a page number.");
        return n;
    }

    private static void CheckPage(int page, int count)
    {
        if (page < 1 || page > count)
            throw new ArgumentOutOfRangeException(
                nameof(page), $"Page {page} doesn't exist; this document has {count} pages.");
    }

    private static void GuardOutput(string output, IEnumerable<string> inputs)
    {
        foreach (var input in inputs)
            if (FileIdentity.SameFile(input, output))
                throw new InvalidOperationException(
                    "Chartroom never overwrites the file it is reading from. Choose a different file name.");
    }
}
