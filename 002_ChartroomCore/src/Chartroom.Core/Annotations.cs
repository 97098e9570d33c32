using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Chartroom.Core;

/// <summary>A highlight stripe or a sticky note from another reader — the two things Chartroom adds.</summary>
public enum MarkupKind { Highlight, Note }

/// <summary>
/// One comment from the reviewer, already in display terms: <see cref="X"/>/<see cref="Y"/> are
/// top-left in the page exactly as it shows on screen (rotation unwound), so a renderer can draw
/// it without knowing how the page is turned.
/// </summary>
public sealed record Markup(
    MarkupKind Kind,
    int Page,
    double X, double Y, double Width, double Height,
    string Text = "",
    string Author = "",
    string Id = "");

/// <summary>
/// Reading and writing the reviewer's comments: pull the <c>/Highlight</c> and <c>/Text</c>
/// annotations out of the pages, or add some.
///
/// What must hold:
///   • A comment placed on screen lands at the same spot in the file.
///   • The result is written to a <b>new</b> file — the document being read stays intact.
///   • Coordinates are carried in the page's visible box (CropBox, else MediaBox) with its
///     rotation, so rotated pages and pages with a CropBox don't shift.
/// </summary>
public static class Annotations
{
    /// <summary>
    /// The size a placed note gets. A note's <c>/Rect</c> is its <b>icon</b>, not its popup, so
    /// only the anchor (the top-left of the drop) is taken from the placement; the icon is
    /// always this size.
    /// </summary>
    public const double NoteSize = 24.0;

    /// <summary>Every comment on the pages, in reading order. The file is opened, not written to.</summary>
    public static IReadOnlyList<Markup> Read(string path)
    {
        // Import mode loads the file for reading only and nothing here saves it, so listing
        // comments never changes the document.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var found = new List<Markup>();

        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            var annots = page.Elements.GetArray("/Annots");
            if (annots is null) continue;

            var geo = Geometry.Of(page);
            foreach (var item in annots.Elements)
            {
                // An /Annots entry may be an indirect reference or a dictionary written inline.
                // Both are resolved to the dictionary, and anything else is skipped.
                var dict = ((item as PdfReference)?.Value ?? item) as PdfDictionary;
                if (dict is null) continue;

                var sub = dict.Elements.GetName("/Subtype");
                var kind = sub switch
                {
                    "/Highlight" => MarkupKind.Highlight,
                    "/Text"      => MarkupKind.Note,   // sticky notes
                    _            => (MarkupKind?)null
                };
                if (kind is null) continue;

                var rect = dict.Elements.GetArray("/Rect");
                // A /Rect with fewer than four numbers can't be placed, so that annotation is
                // dropped rather than failing the whole read.
                if (rect is null || rect.Elements.Count < 4) continue;
                var (dx, dy, w, h) = geo.ToDisplay(
                    rect.Elements.GetReal(0), rect.Elements.GetReal(1),
                    rect.Elements.GetReal(2), rect.Elements.GetReal(3));

                // Markup.Page is 1-based, matching what Save and DisplaySize expect.
                found.Add(new Markup(kind.Value, p + 1, dx, dy, w, h,
                    dict.Elements.GetString("/Contents") ?? "",
                    dict.Elements.GetString("/T") ?? "",
                    dict.Elements.GetString("/NM") ?? ""));
            }
        }
        return found;
    }

    /// <summary>
    /// Writes a new file with <paramref name="added"/> comments marked — and <b>never</b> to
    /// <paramref name="input"/>, which is the document the room is reading and must stay intact.
    /// </summary>
    public static void Save(string input, IReadOnlyList<Markup> added, string output,
        DateTime? now = null)
    {
        // An empty batch is rejected before any file is opened, so no output file is written
        // without a new comment in it.
        if (added is null or { Count: 0 }) throw new ArgumentException("There are no new comments to save.", nameof(added));

        // The same file under another name (a link, a different capitalisation) is still the
        // same file — and PDFsharp's save is not transactional, so a failure would cost the copy.
        if (FileIdentity.SameFile(input, output))
            throw new InvalidOperationException(
                "Chartroom never overwrites the file it is reading from. Choose a different file name.");

        // PDF date string in UTC: "D:YYYYMMDDHHmmssZ".
        var utc = now ?? DateTime.UtcNow;
        // ToUniversalTime treats an Unspecified-kind value as local time. A caller passing a UTC
        // time should mark it DateTimeKind.Utc so it isn't shifted.
        var stamp = "D:" + utc.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";

        // Modify mode changes only the in-memory document; the single write goes to output.
        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        // Validate the whole batch before planting any of it — a bad comment at the end must
        // not leave the first ones orphaned in an output file that then fails to save.
        foreach (var m in added)
        {
            if (m.Page < 1 || m.Page > doc.PageCount)
                throw new ArgumentOutOfRangeException(nameof(added), $"Page {m.Page} doesn't exist; this document has {doc.PageCount} pages.");
            // A highlight's size is the drag it was placed with, so a zero one is a caller bug.
            // A note's is derived — NoteSize — so an empty drag is expected, not an error.
            if (m.Kind == MarkupKind.Highlight && (m.Width <= 0 || m.Height <= 0))
                throw new ArgumentException("A highlight needs a width and height.", nameof(added));
        }
        foreach (var m in added)
        {
            var page = doc.Pages[m.Page - 1];
            var geo = Geometry.Of(page);
            var (pw, ph) = geo.DisplaySize;

            // A sticky note is a point on the page, not a stretch of it: what was dragged is
            // where the reviewer anchored the icon, and /Rect is that icon's bounds.
            // Highlights keep their size: for them the drag *is* what gets marked.
            var w = m.Kind == MarkupKind.Note ? NoteSize : m.Width;
            var h = m.Kind == MarkupKind.Note ? NoteSize : m.Height;

            // Keep the mark on the page. On a page smaller than the mark the upper bound would
            // fall below zero, so it is held at zero; the size is then cut to what is left.
            var x = Math.Clamp(m.X, 0, Math.Max(0, pw - Math.Min(w, pw)));
            var y = Math.Clamp(m.Y, 0, Math.Max(0, ph - Math.Min(h, ph)));
            w = Math.Min(w, pw - x);
            h = Math.Min(h, ph - y);

            // ToPdf returns lower-left then upper-right whatever the rotation, which is the corner
            // order /Rect and /QuadPoints below rely on.
            var (px, py, px2, py2) = geo.ToPdf(x, y, w, h);

            var annot = new PdfDictionary(doc);
            annot.Elements.SetName("/Type", "/Annot");
            annot.Elements.SetName("/Subtype", m.Kind == MarkupKind.Highlight ? "/Highlight" : "/Text");
            annot.Elements["/Rect"] = Numbers(doc, px, py, px2, py2);
            annot.Elements["/C"] = Numbers(doc, 1.0, 0.85, 0.0);
            if (m.Kind == MarkupKind.Highlight)
            {
                // The quad's corners in the order readers expect: top-left, top-right,
                // bottom-left, bottom-right.
                annot.Elements["/QuadPoints"] = Numbers(doc, px, py2, px2, py2, px, py, px2, py);
                annot.Elements.SetInteger("/F", 4); // Print
            }
            else
            {
                annot.Elements.SetName("/Name", "/Comment");
                annot.Elements.SetBoolean("/Open", false);
                // 4 Print + 8 NoZoom + 16 NoRotate — the usual flags on a sticky note.
                annot.Elements.SetInteger("/F", 4 | 8 | 16);
            }
            // UTF-16, so any character in the comment survives.
            annot.Elements["/Contents"] = new PdfString(m.Text ?? "", PdfStringEncoding.Unicode);
            if (!string.IsNullOrEmpty(m.Author)) annot.Elements["/T"] = new PdfString(m.Author, PdfStringEncoding.Unicode);
            annot.Elements["/NM"] = new PdfString(string.IsNullOrEmpty(m.Id) ? Guid.NewGuid().ToString("N") : m.Id);
            annot.Elements["/M"] = new PdfString(stamp);

            // annot.Reference is needed for /P and for the /Annots entry, so the dictionary is
            // registered as an indirect object before either is set.
            doc.Internals.AddObject(annot);
            annot.Elements["/P"] = page.Reference;
            // An existing /Annots array is appended to, so comments already on the page are kept.
            var annots = page.Elements.GetArray("/Annots");
            if (annots is null)
            {
                annots = new PdfArray(doc);
                page.Elements["/Annots"] = annots;
            }
            annots.Elements.Add(annot.Reference);
        }
        // Nothing reaches disk before this call. A throw anywhere above leaves no output file.
        doc.Save(output);
    }

    /// <summary>The size a page displays at (rotation applied) — what a new comment is drawn against.</summary>
    public static (double W, double H) DisplaySize(string path, int page)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        if (page < 1 || page > doc.PageCount)
            throw new ArgumentOutOfRangeException(nameof(page), $"Page {page} doesn't exist; this document has {doc.PageCount} pages.");
        return Geometry.Of(doc.Pages[page - 1]).DisplaySize;
    }

    private static PdfArray Numbers(PdfDocument doc, params double[] values)
        => new(doc, values.Select(v => (PdfItem)new PdfReal(Math.Round(v, 3))).ToArray());

    /// <summary>The page's visible box and its rotation.</summary>
    internal readonly record struct Geometry(double X0, double Y0, double W, double H, int Rotate)
    {
        public static Geometry Of(PdfPage page)
        {
            // The CropBox, when present, is what the page shows. Either box may list its
            // corners in any order, so the origin is the smaller corner and the size the
            // absolute difference.
            var box = page.Elements.ContainsKey("/CropBox")
                ? page.Elements.GetRectangle("/CropBox")
                : page.MediaBox;
            // Rotate is brought into 0..359 so the switches below match. For example, -90 becomes
            // 270 and 450 becomes 90. A value that is not a multiple of 90 falls to the unrotated
            // case.
            return new(Math.Min(box.X1, box.X2), Math.Min(box.Y1, box.Y2),
                       Math.Abs(box.X2 - box.X1), Math.Abs(box.Y2 - box.Y1), ((page.Rotate % 360) + 360) % 360);
        }

        /// <summary>The size the page *shows*: the box's, swapped when the page is turned a quarter.</summary>
        public (double W, double H) DisplaySize
            => Rotate is 90 or 270 ? (H, W) : (W, H);

        /// <summary>A point in displayed coordinates → the same point in PDF user space.</summary>
        private (double X, double Y) PointToPdf(double dx, double dy)
        {
            // Unturned box space: origin top-left of the box, Y down.
            var (mx, my) = Rotate switch
            {
                90  => (dy, H - dx),
                180 => (W - dx, H - dy),
                270 => (W - dy, dx),
                _   => (dx, dy)
            };
            // Example with Rotate 90 and a 600×800 box at the origin: the display top-left (0, 0)
            // gives mx 0, my 800, and PDF (0, 0). The box's bottom-left corner shows at the
            // top-left.
            return (X0 + mx, Y0 + H - my);   // PDF space: Y up from the box's bottom edge
        }

        /// <summary>A displayed rectangle → its lower-left and upper-right corners in PDF space.</summary>
        public (double X0, double Y0, double X1, double Y1) ToPdf(double x, double y, double w, double h)
        {
            var a = PointToPdf(x, y);
            var b = PointToPdf(x + w, y + h);
            // Rotation can swap which mapped corner is lower or left, so the extremes are taken
            // per axis.
            return (Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        /// <summary>One PDF-space point → displayed coordinates (top-left origin, rotation unwound).</summary>
        private (double X, double Y) PointToDisplay(double px, double py)
        {
            // Back to unturned box space (origin top-left of the box, Y down) ...
            var mx = px - X0;
            // The box's top edge in PDF space is Y0 + H; subtracting py flips Y to point down.
            var my = Y0 + H - py;
            // ... then unwind the rotation into display space.
            return Rotate switch
            {
                90  => (H - my, mx),
                180 => (W - mx, H - my),
                270 => (my, W - mx),
                _   => (mx, my)
            };
        }

        /// <summary>A PDF rectangle (lower-left origin, Y up) → displayed coordinates (top-left origin, rotation unwound).</summary>
        public (double X, double Y, double W, double H) ToDisplay(double x1, double y1, double x2, double y2)
            => Normalised(PointToDisplay(x1, y1), PointToDisplay(x2, y2));

        /// <summary>
        /// The two corners of a rectangle as top-left plus size, whichever corner the mapping
        /// put first.
        /// </summary>
        private static (double X, double Y, double W, double H) Normalised(
            (double X, double Y) a, (double X, double Y) b)
            => (Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
    }
}
