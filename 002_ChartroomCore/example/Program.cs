/*
 * Top-level statements pick a job by the first argument and pass the later arguments by position
 * to static calls in PageOperations, Annotations, Forms, Signatures, SamplePdfs or Updater. The
 * exit code is 2 for a usage problem, 0 on success and 1 for any exception. A missing argument
 * (IndexOutOfRangeException) or a bad number (FormatException) therefore also prints its message
 * and returns 1.
 */
using System.Globalization;
using Chartroom.Core;

// Runs each Chartroom.Core job on the files named on the command line, one verb a job.
// A refusal from the Core prints its message and exits 1.

if (args.Length == 0)
{
    Console.WriteLine("""
        verbs: pages IN | merge OUT IN... | extract IN RANGE OUT | reorder IN ORDER OUT | delete IN RANGE OUT
               move IN RANGE AFTER OUT | rotate IN RANGE DEGREES OUT | split IN FOLDER
               comments IN | highlight IN OUT PAGE X Y W H | note IN OUT PAGE X Y TEXT
               sample-form OUT | fields IN | fill IN OUT NAME=VALUE... | sign IN OUT PAGE X Y W H [PNG]
               update FEED FOLDER CURRENT
        """);
    // Returning 2 here and for an unknown verb keeps usage mistakes apart from failed jobs.
    return 2;
}

// Parsing with the invariant culture means coordinates always use a dot, so "72.5" reads the same
// on every machine and "72,5" fails.
static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
// The input is opened once to count its pages before the job runs, so the range text is checked
// against that count.
IReadOnlyList<int> Range(string input, string text) => PageOperations.ParsePageRange(text, PageOperations.GetPageCount(input));

try
{
    switch (args[0])
    {
        case "pages":
            var count = PageOperations.GetPageCount(args[1]);
            Console.WriteLine($"{count} pages");
            // Pages are numbered from 1, so for a three-page file the loop asks for the sizes of
            // pages 1, 2 and 3.
            for (var p = 1; p <= count; p++)
                Console.WriteLine(FormattableString.Invariant($"page {p}: {Annotations.DisplaySize(args[1], p)}"));
            break;
        case "merge":
            // The output comes first, and every later argument is an input, so "merge out.pdf
            // a.pdf b.pdf" merges a.pdf then b.pdf.
            PageOperations.Merge(args[2..], args[1]);
            Console.WriteLine("wrote " + args[1]);
            break;
        case "extract":
            PageOperations.ExtractPages(args[1], Range(args[1], args[2]), args[3]);
            Console.WriteLine("wrote " + args[3]);
            break;
        case "reorder":
            PageOperations.Reorder(args[1], Range(args[1], args[2]), args[3]);
            Console.WriteLine("wrote " + args[3]);
            break;
        case "delete":
            PageOperations.DeletePages(args[1], Range(args[1], args[2]), args[3]);
            Console.WriteLine("wrote " + args[3]);
            break;
        case "move":
            PageOperations.MovePages(args[1], Range(args[1], args[2]), int.Parse(args[3]), args[4]);
            Console.WriteLine("wrote " + args[4]);
            break;
        case "rotate":
            PageOperations.RotatePages(args[1], Range(args[1], args[2]), int.Parse(args[3]), args[4]);
            Console.WriteLine("wrote " + args[4]);
            break;
        case "split":
            foreach (var file in PageOperations.SplitEveryPage(args[1], args[2])) Console.WriteLine("wrote " + file);
            break;
        case "comments":
            foreach (var m in Annotations.Read(args[1]))
                Console.WriteLine(FormattableString.Invariant($"page {m.Page} {m.Kind} at ({m.X:F1}, {m.Y:F1}) {m.Width:F1}x{m.Height:F1} {m.Author}: {m.Text}"));
            break;
        case "highlight":
            // A highlight carries empty text, and the author is the signed-in OS user.
            Annotations.Save(args[1], [new Markup(MarkupKind.Highlight, int.Parse(args[3]), D(args[4]), D(args[5]), D(args[6]), D(args[7]), "", Environment.UserName)], args[2]);
            Console.WriteLine("wrote " + args[2]);
            break;
        case "note":
            // A note has zero width and height, and its text is a single argument, so text with
            // spaces must be quoted.
            Annotations.Save(args[1], [new Markup(MarkupKind.Note, int.Parse(args[3]), D(args[4]), D(args[5]), 0, 0, args[6], Environment.UserName)], args[2]);
            Console.WriteLine("wrote " + args[2]);
            break;
        case "sample-form":
            SamplePdfs.WriteForm(args[1]);
            Console.WriteLine("wrote " + args[1]);
            break;
        case "fields":
            foreach (var f in Forms.Read(args[1]))
                Console.WriteLine($"{f.Name} ({f.Kind}, page {f.Page}) = \"{f.Value}\"" + (f.Options.Count > 0 ? " options: " + string.Join(", ", f.Options) : ""));
            break;
        case "fill":
            // Each argument splits at its first '=' only, so "a=b=c" sets a to "b=c" and a bare
            // "a" sets it to empty. A repeated name makes ToDictionary throw, which exits 1.
            var values = args[3..].Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            Console.WriteLine($"filled {Forms.Fill(args[1], values, args[2])} fields into {args[2]}");
            break;
        case "sign":
            // The optional ninth argument names a PNG file, and without it the built-in sample
            // signature is used.
            var png = args.Length > 8 ? File.ReadAllBytes(args[8]) : SamplePdfs.SignaturePng();
            Signatures.Stamp(args[1], args[2], int.Parse(args[3]), D(args[4]), D(args[5]), D(args[6]), D(args[7]), png);
            Console.WriteLine("wrote " + args[2]);
            break;
        case "update":
            // The same client serves both the check and the download and is disposed when both are
            // done.
            using (var http = new HttpClient())
            {
                var info = await Updater.CheckAsync(args[1], http);
                var newer = Updater.IsNewer(info.Version, Version.Parse(args[3]));
                Console.WriteLine($"latest {info.Version}, newer: {newer}" + (info.Notes is null ? "" : $" ({info.Notes})"));
                // Nothing is downloaded unless the feed version is newer than CURRENT.
                if (newer) Console.WriteLine("downloaded and verified " + await Updater.DownloadAsync(info, args[2], http));
            }
            break;
        default:
            Console.Error.WriteLine("Unknown verb: " + args[0]);
            return 2;
    }
    return 0;
}
catch (Exception ex)
{
    // Only the message is shown, with no stack trace.
    Console.Error.WriteLine(ex.Message);
    return 1;
}
