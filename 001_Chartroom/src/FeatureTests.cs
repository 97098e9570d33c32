/*
 * Two headless harnesses open a PDF through PdfiumDocument and write plain-text results for
 * comparison. Search lists every hit rectangle with a 1-based page number. Print renders a page
 * range through PdfPrintPaginator into an XPS file, then reopens it and records the page count
 * plus each page's size and rotation flag. On failure, each writes the exception to
 * output.error.txt and returns 1.
 */
using System.Windows;

namespace Chartroom.App;

/// <summary>
/// Headless checks for search hit rects and the print pipeline.
/// </summary>
internal static class FeatureTests
{
    public static int Search(string input, string text, string output, bool matchCase)
    {
        try
        {
            using var doc = new PdfiumDocument(input);
            var hits = doc.FindAll(text, matchCase, false, CancellationToken.None);
            var lines = new List<string> { $"hits {hits.Count}" };
            foreach (var hit in hits)
            {
                foreach (var r in hit.Rects)
                {
                    // Coordinates use invariant culture with four decimals, so the output is
                    // stable across locales. One hit may span several rectangles, each on its own
                    // line.
                    lines.Add(FormattableString.Invariant($"{hit.Page + 1} {r.X:F4} {r.Y:F4} {r.Width:F4} {r.Height:F4}"));
                }
            }
            File.WriteAllLines(output, lines);
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(output + ".error.txt", ex.ToString());
            return 1;
        }
    }

    public static int Print(string input, string output, int from, int to)
    {
        try
        {
            using var doc = new PdfiumDocument(input);
            // Clamping keeps the range inside the document. For example, from 0 and to
            // int.MaxValue in a 5-page file become pages 1..5, which are zero-based indices 0..4;
            // a "to" below "from" is raised to "from".
            from = Math.Clamp(from, 1, doc.PageCount);
            to = Math.Clamp(to, from, doc.PageCount);
            var numbers = Enumerable.Range(from - 1, to - from + 1).ToList();

            // Letter page at 96 dpi with a quarter-inch margin.
            var pageSize = new Size(816, 1056);
            // The printable area starts 24 units in, and measures 816-48=768 by 1056-48=1008.
            var margin = new Rect(24, 24, pageSize.Width - 48, pageSize.Height - 48);
            // Removes an earlier result so the XPS package is created fresh.
            if (File.Exists(output))
            {
                File.Delete(output);
            }

            using (var xps = new System.Windows.Xps.Packaging.XpsDocument(output, FileAccess.ReadWrite))
            {
                var writer = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(xps);
                writer.Write(new PdfPrintPaginator(doc, numbers, pageSize, margin, 150));
            }

            var info = new List<string>();
            using (var xps = new System.Windows.Xps.Packaging.XpsDocument(output, FileAccess.Read))
            {
                var paginator = xps.GetFixedDocumentSequence().DocumentPaginator;
                paginator.ComputePageCount();
                info.Add($"pages {paginator.PageCount}");
                for (var i = 0; i < paginator.PageCount; i++)
                {
                    var page = paginator.GetPage(i);
                    // Output page i is matched with the i-th selected source page, and the
                    // rotation flag is recomputed from that page's size and the margin.
                    var rotated = PdfPrintPaginator.NeedsRotation(doc.GetPageSize(numbers[i]), margin);
                    info.Add(FormattableString.Invariant($"{i + 1} {page.Size.Width:F0}x{page.Size.Height:F0} rotated={rotated}"));
                }
            }
            File.WriteAllLines(output + ".txt", info);
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(output + ".error.txt", ex.ToString());
            return 1;
        }
    }
}
