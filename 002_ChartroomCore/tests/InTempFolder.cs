using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Chartroom.Core.Tests;

/// <summary>A temporary folder per test, and small PDFs made in it.</summary>
public abstract class InTempFolder : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder. Dispose deletes it
    /// with everything in it.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("chartroom-").FullName;

    protected string PathOf(string name) => Path.Combine(Dir, name);

    /// <summary>One page per width, each 400 high, so the pages can be told apart by their width.</summary>
    protected string MakePdf(string name, params double[] widths)
    {
        var path = PathOf(name);
        using var doc = new PdfDocument();
        foreach (var w in widths)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(400);
        }
        doc.Save(path);
        return path;
    }

    protected static List<double> Widths(string path)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        // MakePdf gives every page its own width, so this list identifies the pages and their
        // order.
        return doc.Pages.Cast<PdfPage>().Select(p => p.MediaBox.Width).ToList();
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
