/*
 * Builds a two-page Letter PDF whose second page is rotated 90 degrees, then opens it in a
 * MainWindow with prompts suppressed. It drives the comment API in order: add pending markups,
 * undo, refuse to save over the open file, save to a new file, then reopen and compare. Each check
 * appends a PASS or FAIL line, and an exception adds an ERROR line. The log goes to
 * comments-test.txt, and the exit code is 0 only when every check passed.
 */
using Chartroom.Core;
using Markup = Chartroom.Core.Markup;

namespace Chartroom.App;

/// <summary>
/// Headless check of the comment layer: draw, place, undo, save-as, reopen,
/// and the safety refusals. Writes PASS/FAIL lines plus the saved PDFs.
/// </summary>
internal static class CommentsTest
{
    public static int Run(string folder)
    {
        var log = new List<string>();
        var ok = true;
        // Records the result instead of throwing, so later checks still run after a failure.
        void Assert(bool cond, string what)
        {
            log.Add((cond ? "PASS " : "FAIL ") + what);
            if (!cond) ok = false;
        }

        try
        {
            Directory.CreateDirectory(folder);
            var input = Path.Combine(folder, "comments-in.pdf");
            var output = Path.Combine(folder, "comments-out.pdf");
            // Deleting an old output keeps a stale file from satisfying the File.Exists check
            // after saving.
            if (File.Exists(output)) File.Delete(output);

            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                doc.AddPage().Size = PdfSharp.PageSize.Letter;
                var rotated = doc.AddPage();
                rotated.Size = PdfSharp.PageSize.Letter;
                // The rotated page is where coordinate handling is tested: the page-2 highlight
                // must read back at the same X, Y, width and height.
                rotated.Rotate = 90;
                doc.Save(input);
            }

            var window = new MainWindow { SuppressPrompts = true };
            window.Show();
            window.OpenFile(input);
            Assert(window.ExistingMarkups.Count == 0, "new file has no comments");

            window.AddPendingMarkup(new Markup(MarkupKind.Highlight, 1, 72, 72, 200, 40, "", "test", ""));
            window.AddPendingMarkup(new Markup(MarkupKind.Note, 1, 400, 100, Annotations.NoteSize, Annotations.NoteSize, "Test note é ✓", "test", ""));
            Assert(window.PendingMarkups.Count == 2 && window.DrawnMarkupCount == 2, $"two pending and drawn ({window.PendingMarkups.Count}/{window.DrawnMarkupCount})");

            Assert(window.UndoMarkup() && window.PendingMarkups.Count == 1 && window.DrawnMarkupCount == 1, "undo removes the last one");

            // Re-adds the same note the undo took away, then adds a highlight on page 2, giving
            // three drawn markups on two pages.
            window.AddPendingMarkup(new Markup(MarkupKind.Note, 1, 400, 100, Annotations.NoteSize, Annotations.NoteSize, "Test note é ✓", "test", ""));
            window.AddPendingMarkup(new Markup(MarkupKind.Highlight, 2, 100, 100, 300, 60, "", "test", ""));
            Assert(window.DrawnMarkupCount == 3, $"three drawn across two pages ({window.DrawnMarkupCount})");

            var refused = false;
            // Saving over the input must throw InvalidOperationException and keep all three
            // pending markups. Any other exception type reaches the outer catch and fails the
            // whole run.
            try { window.SaveCommentsTo(input); }
            catch (InvalidOperationException) { refused = true; }
            Assert(refused && window.PendingMarkups.Count == 3, "refuses to overwrite the open file and keeps the comments");

            window.SaveCommentsTo(output);
            Assert(File.Exists(output) && window.PendingMarkups.Count == 0 && window.DrawnMarkupCount == 0, "saves to a new file and clears unsaved");

            window.OpenFile(output);
            var listed = window.ExistingMarkups;
            Assert(listed.Count == 3, $"reopened file lists 3 comments ({listed.Count})");
            Assert(listed.Any(m => m.Kind == MarkupKind.Note && m.Text == "Test note é ✓"), "note text round-trips");
            var high = listed.FirstOrDefault(m => m.Page == 2 && m.Kind == MarkupKind.Highlight);
            // Positions are compared within 1 unit, since they are rebuilt from the saved file.
            // The actual rectangle is appended to the label to help diagnose a failure.
            Assert(high is not null && Math.Abs(high.X - 100) < 1 && Math.Abs(high.Y - 100) < 1
                   && Math.Abs(high.Width - 300) < 1 && Math.Abs(high.Height - 60) < 1,
                   "rotated-page highlight keeps its position" + (high is null ? "" : FormattableString.Invariant($" ({high.X:F1},{high.Y:F1},{high.Width:F1},{high.Height:F1})")));
        }
        catch (Exception ex)
        {
            log.Add("ERROR " + ex);
            ok = false;
        }

        File.WriteAllLines(Path.Combine(folder, "comments-test.txt"), log);
        return ok ? 0 : 1;
    }
}
