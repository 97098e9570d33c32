using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Chartroom.Core;

    /// <summary>
    /// Path comparison that knows two different spellings can be the same file. Paths are first
    /// compared in a canonical spelling; when both files exist, identity compares by
    /// <b>volume serial + file index</b> — the OS's own definition of the same file.
    /// </summary>
    public static class FileIdentity
    {
        public static bool SameFile(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // Windows paths are case-insensitive, and both sides are in long canonical form, so a
            // short 8.3 spelling or a different case still matches.
            if (string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase)) return true;
            // Identity is compared only when both files exist. An output that doesn't exist yet
            // can match only through the path comparison above.
            if (TryGetId(a) is { } idA && TryGetId(b) is { } idB)
                return idA == idB;
            return false;
        }

        /// <summary>
        /// A stable path spelling for comparison only — never passed to the file system.
        /// The <b>deepest existing ancestor</b> is expanded to its long, canonical form with
        /// <c>GetLongPathName</c>, and whatever sits below it — names that don't exist yet — is
        /// re-joined onto it. <c>GetLongPathName</c> fails on a nonexistent path, so resolving
        /// the whole path would fail for a file that is about to be created. If nothing can be
        /// resolved, the full path is returned as it is.
        /// </summary>
        public static string Normalize(string path)
        {
            var full = Path.GetFullPath(path);
            var existing = full;
            var tail = "";
            // Walks up until something exists, collecting the missing names. For C:\a\new\out.pdf
            // where only C:\a exists, existing becomes C:\a and tail becomes new\out.pdf.
            while (!File.Exists(existing) && !Directory.Exists(existing))
            {
                var up = Path.GetDirectoryName(existing);
                // Reached when not even the root exists, such as a missing drive.
                if (up is null) return full;
                tail = tail.Length == 0 ? Path.GetFileName(existing) : Path.Combine(Path.GetFileName(existing), tail);
                existing = up;
            }
            var buf = new System.Text.StringBuilder(1024);
            var len = GetLongPathNameW(existing, buf, (uint)buf.Capacity);
            // Zero means the call failed. A result at or above capacity is the buffer size it
            // needed, and then nothing was written, so the plain full path is used instead.
            if (len == 0 || len >= buf.Capacity) return full;
            var canonical = buf.ToString();
            return tail.Length == 0 ? canonical : Path.Combine(canonical, tail);
        }

        /// <summary>The file's own on-disk identity — <c>null</c> when the file isn't there.</summary>
        private static (uint VolumeSerial, uint FileIndexHigh, uint FileIndexLow)? TryGetId(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                // The broad sharing lets the handle open even while another process holds the file
                // for writing or deletion.
                using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    FileOptions.None, preallocationSize: 0);
                // Volume serial plus the 64-bit file index is equal for two names of one file,
                // such as hard links.
                return GetFileInformationByHandle(handle, out var info)
                    ? (info.VolumeSerialNumber, info.FileIndexHigh, info.FileIndexLow) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null; // permission or a racing rename — no identity to compare
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION info);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathNameW(string shortPath, System.Text.StringBuilder longPath, uint bufferLength);

        // Windows' own layout — the FILETIME fields are required for correct P/Invoke
        // marshalling even though FileIdentity reads only the volume serial and file index.
        private struct BY_HANDLE_FILE_INFORMATION
        {
            /// <summary>
            /// Field order and types must follow the native structure exactly, or the later fields
            /// are read from the wrong offsets.
            /// </summary>
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }
    }
