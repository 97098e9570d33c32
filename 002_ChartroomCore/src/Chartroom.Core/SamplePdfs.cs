using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Chartroom.Core;

/// <summary>
/// Builds a sample one-page form by hand: a text field, a check box and a multi-line text
/// field, plus a small signature picture.
/// </summary>
public static class SamplePdfs
{
    /// <summary>Field rectangles as <c>X, Y, Width, Height</c> with the origin at the top-left, exactly how
    /// a designer reasons about a page; the rest of this file converts to the bottom-left origin PDF itself
    /// uses.</summary>
    public static readonly (double X, double Y, double W, double H) NameBox = (100, 68, 200, 24);
    public static readonly (double X, double Y, double W, double H) AgreeBox = (100, 124, 18, 18);
    public static readonly (double X, double Y, double W, double H) NotesBox = (100, 212, 300, 80);

    public static void WriteForm(string path)
    {
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(612);
        page.Height = XUnit.FromPoint(792);

        var name = Field(doc, "/Tx", "name", NameBox);
        var agree = Field(doc, "/Btn", "agree", AgreeBox);
        var notes = Field(doc, "/Tx", "notes", NotesBox, multiline: true);
        // /V and /AS both start at /Off, a state name that exists in the /AP /N dictionary, so the
        // box opens unchecked.
        agree.Elements["/V"] = new PdfName("/Off");
        agree.Elements["/AS"] = new PdfName("/Off");

        var states = new PdfDictionary(doc);
        // /Yes fills a 12-point square inset 3 points inside the 18x18 box.
        states.Elements["/Yes"] = Appearance(doc, AgreeBox.W, AgreeBox.H, "0 0 0 rg 3 3 12 12 re f").Reference;
        states.Elements["/Off"] = Appearance(doc, AgreeBox.W, AgreeBox.H, " ").Reference;
        var agreeAp = new PdfDictionary(doc);
        agreeAp.Elements["/N"] = states;
        agree.Elements["/AP"] = agreeAp;

        // Each dictionary is both field and widget. It must be in the page's /Annots to be drawn
        // and in /Fields to be a form field.
        page.Elements["/Annots"] = new PdfArray(doc, name.Reference, agree.Reference, notes.Reference);

        var acro = new PdfDictionary(doc);
        acro.Elements["/Fields"] = new PdfArray(doc, name.Reference, agree.Reference, notes.Reference);
        // A font size of 0 in /DA means auto-size.
        acro.Elements["/DA"] = new PdfString("/Helv 0 Tf 0 g");
        doc.Internals.AddObject(acro);
        doc.Internals.Catalog.Elements["/AcroForm"] = acro.Reference;
        doc.Save(path);
    }

    /// <summary>A widget annotation. (x, y, w, h) are measured from the top-left corner and converted
    /// here to the bottom-left origin PDF uses for its rectangles.</summary>
    private static PdfDictionary Field(
        PdfDocument doc, string ft, string name,
        (double X, double Y, double W, double H) box, bool multiline = false)
    {
        var f = new PdfDictionary(doc);
        f.Elements["/Type"] = new PdfName("/Annot");
        f.Elements["/Subtype"] = new PdfName("/Widget");
        f.Elements["/FT"] = new PdfName(ft);
        f.Elements["/T"] = new PdfString(name);
        // /F 4 is the Print flag.
        f.Elements["/F"] = new PdfInteger(4);
        // Bit 13 of /Ff is the Multiline flag.
        if (multiline) f.Elements["/Ff"] = new PdfInteger(1 << 12);
        // 792 must match the page height set above. NameBox (100, 68, 200, 24) becomes Rect [100
        // 700 300 724].
        double PY(double topRelative) => 792 - topRelative;
        f.Elements["/Rect"] = new PdfArray(doc,
            new PdfReal(box.X), new PdfReal(PY(box.Y + box.H)),
            new PdfReal(box.X + box.W), new PdfReal(PY(box.Y)));
        f.Elements["/DA"] = new PdfString("/Helv 10 Tf 0 g");
        // The object is registered so that .Reference is usable by callers.
        doc.Internals.AddObject(f);
        return f;
    }

    private static PdfDictionary Appearance(PdfDocument doc, double w, double h, string content)
    {
        var ap = new PdfDictionary(doc);
        ap.Elements["/Type"] = new PdfName("/XObject");
        ap.Elements["/Subtype"] = new PdfName("/Form");
        ap.Elements["/BBox"] = new PdfArray(doc,
            new PdfReal(0), new PdfReal(0), new PdfReal(w), new PdfReal(h));
        doc.Internals.AddObject(ap);
        ap.CreateStream(System.Text.Encoding.ASCII.GetBytes(content));
        return ap;
    }

    /// <summary>A real 60x20 RGBA picture so image embedding is exercised, not a stub. Written by hand,
    /// with its checksums, because Chartroom.Core carries no image codec at all.</summary>
    public static byte[] SignaturePng()
    {
        // 20 rows × (1 filter byte + 60 pixels × 4 bytes) = 4820 bytes.
        var raw = new byte[20 * (1 + 60 * 4)];
        int o = 0;
        for (int row = 0; row < 20; row++)
        {
            raw[o++] = 0; // filter: none
            for (int col = 0; col < 60; col++)
            {
                raw[o++] = 0x10; raw[o++] = 0x2a; raw[o++] = 0x5c; // navy ink
                raw[o++] = (byte)(col == 0 ? 0 : 255);             // left edge transparent
            }
        }
        byte[] idat;
        using (var raws = new MemoryStream())
        {
            // ZLibStream writes zlib's wrapper format (RFC 1950), which the PNG IDAT chunk
            // requires; DeflateStream would write a raw stream the decoders reject.
            using (var zlib = new System.IO.Compression.ZLibStream(raws, System.IO.Compression.CompressionLevel.Optimal, true))
                zlib.Write(raw);
            idat = raws.ToArray();
        }
        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", new byte[] {
            0, 0, 0, 60, 0, 0, 0, 20, 8, 6, 0, 0, 0 });
        Chunk(png, "IDAT", idat);
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        void U32(uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        var t = System.Text.Encoding.ASCII.GetBytes(type);
        // The length counts only the data, written big-endian.
        U32((uint)data.Length);
        s.Write(t);
        s.Write(data);
        uint crc = 0xFFFFFFFFu;
        // The CRC-32 covers type and data but not the length. It starts at all ones and is
        // complemented at the end.
        foreach (var b in t.Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        U32(~crc);
    }
}
