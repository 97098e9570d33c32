/*
 * Hands a PDF to the user's mail program as an attachment. When the mailto handler's ProgId starts
 * with Outlook.URL.mailto and a classic OUTLOOK.EXE exists, Outlook is started with /a and the
 * path. Otherwise, or when that start throws, Simple MAPI opens a compose dialog on a dedicated
 * STA thread. MAPI code 0 counts as success and 1 as cancel; any other code or an exception opens
 * a bare mailto window plus an Explorer window selecting the file. RunTest writes the detected
 * values and fixed Choose cases to a file.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Chartroom.App;

/// <summary>
/// Outcome of an email attempt: what happened and what to tell the user.
/// </summary>
internal sealed record EmailResult(EmailRoute Route, string Message);

/// <summary>
/// Emails the PDF as an attachment. Classic Outlook takes the PDF directly
/// with its /a switch; everything else goes through MAPI, then falls back to
/// `mailto:` and `explorer /select` with a message that explains the drag step.
/// </summary>
internal static class EmailSender
{
    /// <summary>
    /// Reads the per-user default handler for mailto links. The result is null when no choice is
    /// recorded.
    /// </summary>
    public static string? MailtoProgId() =>
        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice")?.GetValue("ProgId") as string;

    public static string? ClassicOutlookPath()
    {
        // The 64-bit registry view is checked before the 32-bit one. The App Paths default value
        // may be quoted, so quotes are trimmed, and the path must exist on disk to count.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var parent = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            if (parent.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE")?.GetValue(null) is string value
                && File.Exists(value.Trim('"')))
            {
                return value.Trim('"');
            }
        }
        return null;
    }

    /// <summary>Report the route this PC would take, plus fixed classification checks.</summary>
    public static int RunTest(string output)
    {
        var progId = MailtoProgId();
        var outlook = ClassicOutlookPath();
        // The last three lines use fixed inputs, so they show Choose's rules whatever this PC has
        // installed.
        var lines = new List<string>
        {
            "mailto ProgId: " + (progId ?? "(none)"),
            "classic Outlook: " + (outlook ?? "(not found)"),
            $"route on this PC: {Choose(progId, outlook)}",
            $"check Outlook.URL.mailto.15 + path -> {Choose("Outlook.URL.mailto.15", @"C:\x\OUTLOOK.EXE")}",
            $"check other handler -> {Choose("ThunderbirdEML", @"C:\x\OUTLOOK.EXE")}",
            $"check no handler -> {Choose(null, null)}",
        };
        File.WriteAllLines(output, lines);
        return 0;
    }

    /// <summary>
    /// Needs both a classic Outlook path and a ProgId starting with Outlook.URL.mailto (any suffix,
    /// any case). For example, "Outlook.URL.mailto.15" with a path gives Outlook, but the same
    /// ProgId with a null path gives Mapi.
    /// </summary>
    public static EmailRoute Choose(string? progId, string? outlookPath) =>
        outlookPath is not null && progId is not null && progId.StartsWith("Outlook.URL.mailto", StringComparison.OrdinalIgnoreCase)
            ? EmailRoute.Outlook
            : EmailRoute.Mapi;

    public static Task<EmailResult> SendAsync(string path)
    {
        var name = Path.GetFileName(path);
        var outlook = ClassicOutlookPath();
        if (Choose(MailtoProgId(), outlook) == EmailRoute.Outlook)
        {
            try
            {
                // ArgumentList passes the path as its own argument without a shell, so spaces in
                // the file name survive.
                var psi = new System.Diagnostics.ProcessStartInfo(outlook!) { UseShellExecute = false };
                psi.ArgumentList.Add("/a");
                psi.ArgumentList.Add(path);
                System.Diagnostics.Process.Start(psi);
                // Returns an already completed task; nothing waits on the started Outlook process.
                return Task.FromResult(new EmailResult(EmailRoute.Outlook, "Opened a new Outlook message with " + name + " attached."));
            }
            catch { /* fall through to MAPI */ }
        }

        // MAPI runs on a new STA background thread and reports through the TaskCompletionSource,
        // so the caller awaits the result without blocking its own thread. A background thread
        // does not keep the process alive.
        var done = new TaskCompletionSource<EmailResult>();
        var thread = new Thread(() =>
        {
            int rc;
            // An exception from the native call, such as a missing mapi32.dll, is mapped to -1 so
            // it takes the fallback path.
            try { rc = Mapi.Send(path, name); }
            catch { rc = -1; }
            done.SetResult(rc switch
            {
                0 => new EmailResult(EmailRoute.Mapi, "Opened a new email with " + name + " attached."),
                1 => new EmailResult(EmailRoute.Cancelled, "Email cancelled."),
                _ => Fallback(path, name, rc),
            });
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return done.Task;
    }

    static EmailResult Fallback(string path, string name, int rc)
    {
        // Each step is tried on its own. A failure of one does not stop the other or the returned
        // message.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:?subject=" + Uri.EscapeDataString(name)) { UseShellExecute = true }); }
        catch { /* nothing to fall back to */ }
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch { /* the message below still explains the drag step */ }
        return new EmailResult(EmailRoute.Fallback, $"Your mail app could not attach the file automatically (MAPI code {rc}). A new email and the PDF's folder are open: drag {name} into the email.");
    }

    /// <summary>
    /// Simple MAPI send with the compose dialog; called from an STA thread.
    /// </summary>
    static class Mapi
    {
        /// <summary>
        /// MapiMessageW is a class, so it is marshaled as a pointer to the native structure, as
        /// this entry point expects.
        /// </summary>
        [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
        static extern int MAPISendMailW(IntPtr session, IntPtr uiParam, MapiMessageW message, int flags, int reserved);

        /// <summary>
        /// MAPI_LOGON_UI lets MAPI prompt for a profile when no session exists. MAPI_DIALOG shows
        /// the compose window so the user picks recipients.
        /// </summary>
        const int MAPI_LOGON_UI = 0x0001, MAPI_DIALOG = 0x0008;

        public static int Send(string path, string name)
        {
            // A Position of -1 tells MAPI not to place the attachment inside the body text.
            var file = new MapiFileDescW { Position = -1, PathName = path, FileName = name };
            // The single file descriptor must sit in unmanaged memory, because the message refers
            // to it through a raw pointer.
            var filesPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
            try
            {
                Marshal.StructureToPtr(file, filesPtr, false);
                var message = new MapiMessageW { Subject = name, FileCount = 1, Files = filesPtr };
                try
                {
                    return MAPISendMailW(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
                }
                finally
                {
                    // DestroyStructure frees the string copies that StructureToPtr allocated. The
                    // nested finally blocks make it run before FreeHGlobal releases the block,
                    // even when the call throws.
                    Marshal.DestroyStructure<MapiFileDescW>(filesPtr);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(filesPtr);
            }
        }

        /// <summary>
        /// Field order and types mirror the native Unicode message structure, so they must not be
        /// reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class MapiMessageW
        {
            public int Reserved;
            public string? Subject;
            public string? NoteText;
            public string? MessageType;
            public string? DateReceived;
            public string? ConversationID;
            public int Flags;
            public IntPtr Originator;
            public int RecipCount;
            public IntPtr Recips;
            public int FileCount;
            public IntPtr Files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct MapiFileDescW
        {
            public int Reserved;
            public int Flags;
            public int Position;
            public string? PathName;
            public string? FileName;
            public IntPtr FileType;
        }
    }
}
