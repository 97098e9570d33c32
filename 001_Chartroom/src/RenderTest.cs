/*
 * Renders one page of a PDF to a PNG and reports the outcome through a return code and text files
 * written beside the output.
 */
using System.Windows.Media.Imaging;

namespace Chartroom.App;

/// <summary>
/// Headless smoke test: renders one page to PNG. Avoids UI automation for native rendering.
/// </summary>
internal static class RenderTest
{
    /// <summary>
    /// Returns 0 on success, 2 when the 1-based pageNumber is out of range, and 1 on any exception,
    /// whose text goes to output.error.txt. The page count is written first, so that file exists
    /// even when the page is rejected.
    /// </summary>
    public static int Run(string input, string output, int pageNumber = 1)
    {
        try
        {
            using var doc = new PdfiumDocument(input);
            File.WriteAllText(output + ".pages.txt", doc.PageCount.ToString());
            if (pageNumber < 1 || pageNumber > doc.PageCount)
                return 2;
            BitmapSource bmp = doc.RenderPage(pageNumber - 1, 2.0);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(output);
            encoder.Save(fs);
            return 0;
        }
        catch (Exception ex)
        {
            File.WriteAllText(output + ".error.txt", ex.ToString());
            return 1;
        }
    }
}
