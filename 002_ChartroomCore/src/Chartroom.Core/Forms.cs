using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Chartroom.Core;

/// <summary>
/// Work out what is in a PDF's form and put new values into it — saving as a NEW file.
///
/// When a value is written into a text or choice field, its APPEARANCE is written along with it — a
/// small content stream drawn at the field's rectangle with Helvetica — so a viewer that does not build
/// appearances on its own still shows the value. /NeedAppearances is set on the form as well.
///
/// A checkbox or radio button's value is a state name — one of the widget's appearance states, not
/// whatever you like; a state that widget does not have is refused rather than written.
///
/// A choice value that is not one of the field's options is refused unless the field is editable.
/// </summary>
public static class Forms
{
    /// <summary>
    /// The form's fields, in the file's order.
    /// </summary>
    public static IReadOnlyList<FormField> Read(string path)
    {
        // Opened only to read, and nothing is saved.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return Collect(doc).Select(n => n.Field).ToList();
    }

    /// <summary>
    /// Write the named fields into a new file. Returns how many were filled.
    /// </summary>
    public static int Fill(string input, IReadOnlyDictionary<string, string> values, string output)
    {
        // Refused before the input is opened, so nothing is read or written.
        if (FileIdentity.SameFile(input, output))
            throw new InvalidOperationException("Chartroom never overwrites the file it is reading from. Choose a different file name.");

        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        var nodes = Collect(doc);

        // Every name is checked first, so one unknown name leaves the output unwritten.
        var unknown = values.Keys.Where(k => nodes.All(n => n.Field.Name != k)).ToList();
        if (unknown.Count > 0)
            throw new ArgumentException($"This PDF has no field named \"{unknown[0]}\".");

        var filled = 0;
        // Two fields with the same full name are both filled, and each is counted.
        foreach (var (dict, field, widgets) in nodes)
        {
            if (!values.TryGetValue(field.Name, out var value)) continue;
            // Any throw in this loop happens before Save, so no output file is written.
            if (field.ReadOnly) throw new InvalidOperationException($"The field \"{field.Name}\" is read-only.");

            switch (field.Kind)
            {
                case FormFieldKind.Text:
                    dict.Elements["/V"] = MakeString(value);
                    foreach (var w in widgets) SetTextAppearance(doc, w, value, field.Multiline);
                    break;

                case FormFieldKind.Choice:
                    // A combo box takes a value you typed only when the edit flag (1 << 18) is set —
                    // without it the value has to be one of the options.
                    var editable = (Flags(dict) & (1 << 18)) != 0;
                    // An empty value is always accepted, and a field with no options takes any
                    // value.
                    if (value.Length > 0 && field.Options.Count > 0 && !field.Options.Contains(value) && !editable)
                        throw new ArgumentException($"\"{value}\" is not one of the choices for \"{field.Name}\".");
                    dict.Elements["/V"] = MakeString(value);
                    foreach (var w in widgets) SetTextAppearance(doc, w, value, field.Multiline);
                    break;

                case FormFieldKind.CheckBox:
                case FormFieldKind.Radio:
                {
                    // "YES"/"NO" instead of the appearance state name is the mistake people make, so
                    // it is refused rather than silently writing a state with no appearance behind it.
                    var target = value.Length == 0 || value == "Off" ? "Off" : value;
                    // An empty value or "Off" clears the field, and Off is always allowed.
                    if (target != "Off" && !field.Options.Contains(target))
                        throw new ArgumentException($"\"{value}\" is not a valid state for \"{field.Name}\".");
                    dict.Elements["/V"] = new PdfName("/" + target);
                    foreach (var w in widgets)
                        w.Elements["/AS"] = new PdfName("/" + (OnStates(w).Contains(target) ? target : "Off"));
                    break;
                }

                default:
                    throw new InvalidOperationException($"The field \"{field.Name}\" cannot be filled in.");
            }
            filled++;
        }

        if (Deref(doc.Internals.Catalog.Elements["/AcroForm"]) is PdfDictionary acroForm)
            acroForm.Elements["/NeedAppearances"] = new PdfBoolean(true);

        doc.Save(output);
        return filled;
    }

    // ---------------------------------------------------------------- appearances

    /// <summary>
    /// Draw a field value into its widget's own normal appearance stream: Helvetica with a 2pt inset,
    /// clipped to the box. A single-line field sizes its text to the box height (6 to 12pt) and centres
    /// it; a multiline field draws at 10pt from the top, one line per paragraph.
    /// </summary>
    private static void SetTextAppearance(PdfDocument doc, PdfDictionary widget, string text, bool multiline)
    {
        // Without a usable /Rect, the widget's old appearance is dropped, leaving the drawing to
        // the viewer through /NeedAppearances.
        if (Deref(widget.Elements["/Rect"]) is not PdfArray rect || rect.Elements.Count < 4)
        {
            widget.Elements.Remove("/AP");
            return;
        }
        var r = rect.Elements.Take(4).Select(Num).ToArray();
        var width = Math.Abs(r[2] - r[0]);
        var height = Math.Abs(r[3] - r[1]);
        // The box height sets the size: height 15 gives 9pt, 20 gives 12pt (clamped), and 8 gives
        // 6pt.
        var font = multiline ? 10 : Math.Clamp(height * 0.6, 6, 12);

        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps a '.' as the decimal mark in the content stream, with at most
        // two decimals.
        string F(double v) => v.ToString("0.##", inv);

        // A single-line box gets its line breaks as spaces; a multiline one draws each paragraph.
        var paragraphs = multiline
            ? text.Replace("\r\n", "\n").Split('\n')
            : [text.Replace('\r', ' ').Replace('\n', ' ')];

        // Baseline: counted down from the top for a multiline box, centred for a single line.
        var y = multiline ? height - 2 - font : (height - font) / 2 + font * 0.22;

        var content = new StringBuilder($"/Tx BMC q 1 1 {F(Math.Max(0, width - 2))} {F(Math.Max(0, height - 2))} re W n BT /Helv {F(font)} Tf 0 g {F(font * 1.15)} TL 2 {F(y)} Td ");
        for (var i = 0; i < paragraphs.Length; i++)
        {
            if (i > 0) content.Append("T* ");
            content.Append('(').Append(Escape(paragraphs[i])).Append(") Tj ");
        }
        content.Append("ET Q EMC");

        var helvetica = new PdfDictionary(doc);
        helvetica.Elements["/Type"] = new PdfName("/Font");
        helvetica.Elements["/Subtype"] = new PdfName("/Type1");
        helvetica.Elements["/BaseFont"] = new PdfName("/Helvetica");
        helvetica.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");

        var fonts = new PdfDictionary(doc);
        fonts.Elements["/Helv"] = helvetica;
        var resources = new PdfDictionary(doc);
        resources.Elements["/Font"] = fonts;

        var appearance = new PdfDictionary(doc);
        appearance.Elements["/Type"] = new PdfName("/XObject");
        appearance.Elements["/Subtype"] = new PdfName("/Form");
        appearance.Elements["/BBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(width), new PdfReal(height));
        appearance.Elements["/Resources"] = resources;
        // The dictionary becomes an indirect object before its stream is added, so /N below can
        // point to it by reference.
        doc.Internals.AddObject(appearance);
        // Escape has already limited the text to codes up to 255, which Latin1 writes one byte
        // each.
        appearance.CreateStream(Encoding.Latin1.GetBytes(content.ToString()));

        var states = new PdfDictionary(doc);
        states.Elements["/N"] = appearance.Reference;
        widget.Elements["/AP"] = states;
    }

    /// <summary>
    /// Any entry that is not a number reads as 0.
    /// </summary>
    private static double Num(PdfItem i) => Deref(i) switch { PdfReal v => v.Value, PdfInteger v => v.Value, _ => 0 };

    private static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s)
        {
            // Replaced before the escaping, so a replaced character is never escaped.
            var ch = c > 255 || c < ' ' ? '?' : c;     // WinAnsi only, and no control characters
            if (ch == '(' || ch == ')' || ch == '\\') sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    private static int Flags(PdfDictionary d)
    {
        // /Ff is taken from the nearest dictionary up the /Parent chain that has one.
        for (PdfDictionary? c = d; c != null; c = Deref(c.Elements["/Parent"]) as PdfDictionary)
            if (c.Elements["/Ff"] is PdfInteger i) return i.Value;
        return 0;
    }

    /// <summary>
    /// ASCII-only text uses PDFDocEncoding; anything else is written as Unicode.
    /// </summary>
    private static PdfString MakeString(string v) =>
        new(v, v.All(c => c < 128) ? PdfStringEncoding.PDFDocEncoding : PdfStringEncoding.Unicode);

    internal static PdfItem? Deref(PdfItem? item) => item is PdfReference r ? r.Value : item;

    private static List<string> OnStates(PdfDictionary widget)
    {
        // The state names are the keys of the normal appearance, without Off.
        if (Deref(widget.Elements["/AP"]) is PdfDictionary ap && Deref(ap.Elements["/N"]) is PdfDictionary n)
            return n.Elements.Keys.Select(k => k.TrimStart('/')).Where(k => k != "Off").ToList();
        return [];
    }

    /// <summary>
    /// Only the first element of an array is read; anything missing or of another type gives "".
    /// </summary>
    private static string Text(PdfItem? item) => Deref(item) switch
    {
        PdfString s => s.Value,
        PdfName n => n.Value.TrimStart('/'),
        PdfArray a when a.Elements.Count > 0 => Text(a.Elements[0]),
        _ => "",
    };

    // ---------------------------------------------------------------- the form tree

    /// <summary>
    /// A terminal field and its widget annotations.
    /// </summary>
    private sealed record Node(PdfDictionary Dict, FormField Field, List<PdfDictionary> Widgets);

    /// <summary>
    /// Walk the form tree, pairing each field with the page its widgets are on.
    /// </summary>
    private static List<Node> Collect(PdfDocument doc)
    {
        var result = new List<Node>();
        // A file with no form, or a form with no /Fields, gives an empty list.
        if (Deref(doc.Internals.Catalog.Elements["/AcroForm"]) is not PdfDictionary acro) return result;
        if (Deref(acro.Elements["/Fields"]) is not PdfArray roots) return result;

        // Which page each widget is drawn on, because FormField carries a page number.
        var pageOf = new Dictionary<PdfDictionary, int>(ReferenceEqualityComparer.Instance);
        // TryAdd keeps the first page when one annotation is listed on two pages.
        for (var p = 0; p < doc.PageCount; p++)
        {
            if (Deref(doc.Pages[p].Elements["/Annots"]) is PdfArray annots)
                foreach (var a in annots.Elements)
                    if (Deref(a) is PdfDictionary d) pageOf.TryAdd(d, p + 1);
        }

        foreach (var f in roots.Elements)
            Walk(Deref(f) as PdfDictionary, "", null, 0, result, pageOf, 0);
        return result;
    }

    /// <summary>
    /// One level of the tree: /T names accumulate dotted, /FT and /Ff inherit downward, and a node with
    /// /Kids that are themselves fields is a group rather than a field.
    /// </summary>
    private static void Walk(PdfDictionary? d, string parent, string? ft, int ff, List<Node> result, Dictionary<PdfDictionary, int> pageOf, int depth)
    {
        // A form tree deeper than this is malformed rather than large.
        if (d == null || depth > 32) return;

        // A node without /T takes its parent's name unchanged.
        var own = d.Elements["/T"] == null ? "" : Text(d.Elements["/T"]);
        var name = own.Length == 0 ? parent : parent.Length == 0 ? own : parent + "." + own;
        if (Deref(d.Elements["/FT"]) is PdfName nft) ft = nft.Value;
        if (Deref(d.Elements["/Ff"]) is PdfInteger nff) ff = nff.Value;

        var kids = Deref(d.Elements["/Kids"]) as PdfArray;
        var children = kids?.Elements.Select(Deref).OfType<PdfDictionary>().ToList() ?? [];
        // If any kid has a /T, all kids are walked as fields; one without /T then takes this
        // node's name.
        if (children.Any(k => k.Elements["/T"] != null))
        {
            foreach (var k in children) Walk(k, name, ft, ff, result, pageOf, depth + 1);
            return;
        }

        // A field's widgets: its own children when those are widget annotations (no /T of their own),
        // otherwise the field dictionary itself.
        var widgets = children.Count > 0 ? children : [d];

        // The pushbutton bit is tested before the radio bit, since both belong to /Btn fields.
        var kind = ft switch
        {
            "/Tx" => FormFieldKind.Text,
            "/Ch" => FormFieldKind.Choice,
            "/Btn" when (ff & 1 << 16) != 0 => FormFieldKind.Other,
            "/Btn" when (ff & 1 << 15) != 0 => FormFieldKind.Radio,
            "/Btn" => FormFieldKind.CheckBox,
            _ => FormFieldKind.Other,
        };

        var options = new List<string>();
        var value = Text(d.Elements["/V"]);
        if (kind is FormFieldKind.CheckBox or FormFieldKind.Radio)
        {
            options = widgets.SelectMany(OnStates).Distinct().ToList();
            // With no /V, the first widget showing a state other than Off gives the value.
            if (value.Length == 0)
                value = widgets.Select(w => Text(w.Elements["/AS"])).FirstOrDefault(s => s.Length > 0 && s != "Off") ?? "Off";
        }
        else if (kind == FormFieldKind.Choice && Deref(d.Elements["/Opt"]) is PdfArray opt)
            options = opt.Elements.Select(Text).Where(s => s.Length > 0).ToList();

        // The page is 0 when none of the widgets is listed in any page's /Annots.
        var page = widgets.Select(w => pageOf.TryGetValue(w, out var p) ? p : 0).FirstOrDefault(p => p > 0);
        // Bit 1 marks a field read-only; bit 13 (1 << 12) marks it multiline, which only counts
        // for text fields.
        result.Add(new Node(d, new FormField(name, kind, value, options, page, (ff & 1) != 0, kind == FormFieldKind.Text && (ff & 1 << 12) != 0), widgets));
    }
}
