/*
 * Routes startup by the first argument: each test switch with an accepted argument count runs a
 * headless harness and shuts down with its return value as the exit code. Otherwise the main
 * window is shown, and a first argument that names an existing file is opened in it.
 */
using System.Windows;

namespace Chartroom.App;

public partial class App
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        if (e.Args.Length is 3 or 4 && e.Args[0] == "--render-test")
        {
            // The optional fourth argument is the 1-based page. A missing or non-numeric value
            // falls back to page 1, so "--render-test a b x" renders page 1.
            var page = e.Args.Length == 4 && int.TryParse(e.Args[3], out var number) ? number : 1;
            Shutdown(RenderTest.Run(e.Args[1], e.Args[2], page));
            return;
        }

        if (e.Args.Length is 4 or 5 && e.Args[0] == "--search-test")
        {
            Shutdown(FeatureTests.Search(e.Args[1], e.Args[2], e.Args[3], e.Args.Length == 5 && e.Args[4] == "case"));
            return;
        }

        if (e.Args.Length is 3 or 5 && e.Args[0] == "--print-test")
        {
            var from = 1;
            var to = int.MaxValue;
            if (e.Args.Length == 5)
            {
                // With five arguments both bounds must parse, or the app exits with code 2 before
                // any work. With three arguments the range stays 1..int.MaxValue, and Print clamps
                // it to the document.
                if (!int.TryParse(e.Args[3], out from) || !int.TryParse(e.Args[4], out to)) { Shutdown(2); return; }
            }
            Shutdown(FeatureTests.Print(e.Args[1], e.Args[2], from, to));
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--comments-test")
        {
            Shutdown(CommentsTest.Run(e.Args[1]));
            return;
        }

        if (e.Args.Length == 3 && e.Args[0] == "--update-test")
        {
            Shutdown(AppUpdates.RunTest(e.Args[1], e.Args[2]));
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--email-test")
        {
            Shutdown(EmailSender.RunTest(e.Args[1]));
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        // A non-switch first argument counts as a file path only if it exists. Anything else
        // leaves the window empty.
        if (e.Args.Length > 0 && File.Exists(e.Args[0]))
        {
            window.Run(() => window.OpenFile(e.Args[0]));
        }
    }
}
