using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Chartroom.Core.Tests;

public class FormsTests : InTempFolder
{
    [Fact]
    public void Reads_the_sample_form()
    {
        SamplePdfs.WriteForm(PathOf("form.pdf"));
        var fields = Forms.Read(PathOf("form.pdf"));
        Assert.Equal(["name", "agree", "notes"], fields.Select(f => f.Name));
        Assert.Equal([FormFieldKind.Text, FormFieldKind.CheckBox, FormFieldKind.Text], fields.Select(f => f.Kind));
        // An unchecked check box lists its on-value as its only option and reads "Off".
        Assert.Equal(["Yes"], fields[1].Options);
        Assert.Equal("Off", fields[1].Value);
        Assert.Equal([false, false, true], fields.Select(f => f.Multiline));
        Assert.All(fields, f => Assert.Equal(1, f.Page));
    }

    [Fact]
    public void Fills_text_multiline_and_check_box_fields_into_a_new_file()
    {
        SamplePdfs.WriteForm(PathOf("form.pdf"));
        // The parentheses and the line break check that text needing escapes in a PDF string, and
        // a multiline value, come back unchanged.
        var values = new Dictionary<string, string> { ["name"] = "Ada (Lovelace)", ["agree"] = "Yes", ["notes"] = "one\ntwo" };
        // Fill returns the number of fields it set.
        Assert.Equal(3, Forms.Fill(PathOf("form.pdf"), values, PathOf("filled.pdf")));

        Assert.Equal(values, Forms.Read(PathOf("filled.pdf")).ToDictionary(f => f.Name, f => f.Value!));
        // The input form keeps its empty name field. Only the new file holds the values.
        Assert.Equal("", Forms.Read(PathOf("form.pdf"))[0].Value);
    }

    [Fact]
    public void Refuses_values_the_form_cannot_take()
    {
        SamplePdfs.WriteForm(PathOf("form.pdf"));
        AddChoice(PathOf("form.pdf"), PathOf("choice.pdf"));
        var input = PathOf("choice.pdf");
        Assert.Equal(["Red", "Blue"], Forms.Read(input).Single(f => f.Kind == FormFieldKind.Choice).Options);

        void Refused<T>(string name, string value, string output = "out.pdf") where T : Exception
            => Assert.Throws<T>(() => Forms.Fill(input, new Dictionary<string, string> { [name] = value }, PathOf(output)));
        Refused<ArgumentException>("nobody", "x");
        // Check box values are matched case-sensitively, so "YES" is refused where "Yes" is taken.
        Refused<ArgumentException>("agree", "YES");
        Refused<ArgumentException>("colour", "Green");
        // An output equal to the input gives InvalidOperationException, not the ArgumentException
        // of a bad value.
        Refused<InvalidOperationException>("name", "x", "choice.pdf");
        // None of the refused fills leaves an output file behind.
        Assert.False(File.Exists(PathOf("out.pdf")));

        Forms.Fill(input, new Dictionary<string, string> { ["colour"] = "Blue" }, PathOf("out.pdf"));
        Assert.Equal("Blue", Forms.Read(PathOf("out.pdf")).Single(f => f.Name == "colour").Value);
    }

    /// <summary>Adds a list field "colour" with the options Red and Blue.</summary>
    private static void AddChoice(string input, string output)
    {
        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        // One dictionary serves as both the field and its widget annotation, so it goes into
        // /Fields and also into the page's /Annots.
        var field = new PdfDictionary(doc);
        field.Elements["/Type"] = new PdfName("/Annot");
        field.Elements["/Subtype"] = new PdfName("/Widget");
        field.Elements["/FT"] = new PdfName("/Ch");
        field.Elements["/T"] = new PdfString("colour");
        field.Elements["/Opt"] = new PdfArray(doc, new PdfString("Red"), new PdfString("Blue"));
        field.Elements["/Rect"] = new PdfArray(doc, new PdfReal(100), new PdfReal(300), new PdfReal(200), new PdfReal(320));
        // This gives the field the Reference that /Fields and /Annots point to below.
        doc.Internals.AddObject(field);
        // Entries may be direct or indirect, so each is resolved before the cast.
        static PdfItem Deref(PdfItem item) => (item as PdfSharp.Pdf.Advanced.PdfReference)?.Value ?? item;
        // This assumes the sample form has /AcroForm with /Fields and a page /Annots array.
        // Without them these lookups fail.
        var acro = (PdfDictionary)Deref(doc.Internals.Catalog.Elements["/AcroForm"]);
        ((PdfArray)Deref(acro.Elements["/Fields"])).Elements.Add(field.Reference!);
        ((PdfArray)Deref(doc.Pages[0].Elements["/Annots"])).Elements.Add(field.Reference!);
        doc.Save(output);
    }
}
