/*
 * Connects the updater core to the app. It provides one shared HttpClient whose user agent carries
 * the running version, a feed address taken from an environment variable or the registry, a temp
 * download folder, and a silent installer launch. RunTest drives the check, the version comparison
 * and the download with the real client, and writes key=value lines to a file instead of showing
 * any UI.
 */
using Chartroom.Core;

namespace Chartroom.App;

/// <summary>
/// Glue between the updater core and the WPF app: HTTP client, feed location,
/// and the --update-test harness.
/// </summary>
internal static class AppUpdates
{
    /// <summary>
    /// Shared by every caller. The 90-second timeout bounds each request, including installer
    /// downloads.
    /// </summary>
    public static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// A missing assembly version is treated as 0.0 before normalizing, so the user agent and
    /// comparisons always have a value.
    /// </summary>
    public static Version Current =>
        Updater.Normalize(typeof(AppUpdates).Assembly.GetName().Version ?? new Version(0, 0));

    static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Chartroom/{Current}");
        return client;
    }

    /// <summary>Feed URL from the environment, else from the registry.</summary>
    public static string? ConfiguredFeed()
    {
        var env = Environment.GetEnvironmentVariable("CHARTROOM_UPDATE_FEED");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        // The current-user value wins over the machine-wide one. The 64-bit view is opened
        // explicitly so a 32-bit process reads the same keys. Empty or whitespace values are
        // skipped, and null means no feed is configured.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"Software\Chartroom");
            if (key?.GetValue("UpdateFeed") is string value && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return null;
    }

    public static string DownloadFolder => Path.Combine(Path.GetTempPath(), "ChartroomUpdate");

    /// <summary>Start the installer: silent, restarting Chartroom when it finishes.</summary>
    public static void LaunchInstaller(string path) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /relaunch=1") { UseShellExecute = true });

    /// <summary>Prove the real feed -> detect -> download -> hash path without touching the UI.</summary>
    public static int RunTest(string feed, string output)
    {
        var log = new List<string> { $"current={Current}" };
        var exit = 0;
        try
        {
            var info = Updater.CheckAsync(feed, Http).GetAwaiter().GetResult();
            var newer = Updater.IsNewer(info.Version, Current);
            log.Add($"latest={info.Version}");
            log.Add($"newer={newer}");
            // Only a newer version is downloaded, so "newer=False" ends the test with exit 0 and
            // no download line.
            if (newer)
            {
                var path = Updater.DownloadAsync(info, DownloadFolder, Http).GetAwaiter().GetResult();
                log.Add($"downloaded={path} bytes={new FileInfo(path).Length} sha256=ok");
                // The file is deleted after its size is logged, so the test leaves no installer in
                // the download folder.
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            // A failure anywhere in the check or download becomes one error line and exit code 1.
            // The log is still written below.
            log.Add("error=" + ex.GetType().Name + ": " + ex.Message);
            exit = 1;
        }
        File.WriteAllLines(output, log);
        return exit;
    }
}
