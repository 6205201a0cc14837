using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DORMEVEL.WinForms.Helper
{
    /// <summary>
    /// Tracker Remover cleanup: temporary files, the Recycle Bin, and the history and cookie files
    /// of Chrome, Edge and Firefox. Files that cannot be deleted (in use, denied) are skipped.
    /// </summary>
    public static class SystemCleaner
    {
        private static readonly string[] HistoryFiles =
        {
            "History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal",          // Chrome, Edge
            "places.sqlite", "places.sqlite-wal", "places.sqlite-shm", "formhistory.sqlite"             // Firefox
        };

        private static readonly string[] CookieFiles =
        {
            "Cookies", "Cookies-journal", Path.Combine("Network", "Cookies"), Path.Combine("Network", "Cookies-journal"),
            "cookies.sqlite", "cookies.sqlite-wal", "cookies.sqlite-shm"
        };

        private const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        /// <summary>Nothing is kept from one run to the next.</summary>
        public static void Reset()
        {
        }

        public static void ClearTemp()
        {
            DeleteContents(Path.GetTempPath(), false);
        }

        public static void ClearRecycleBin()
        {
            try
            {
                // A null root empties the bins of all drives.
                SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // No shell32 (Mono on Linux): the user's trash is LocalApplicationData/Trash (~/.local/share/Trash).
                DeleteContents(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trash"), false);
            }
        }

        /// <summary>
        /// The callers close the browsers first (browsersClosed), since their files stay locked
        /// while they run.
        /// </summary>
        public static void ClearHistory(bool browsersClosed)
        {
            DeleteProfileFiles(HistoryFiles);
        }

        public static void ClearCookies(bool browsersClosed)
        {
            DeleteProfileFiles(CookieFiles);
        }

        private static void DeleteProfileFiles(string[] names)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var roots = new[]
            {
                Path.Combine(local, "Google", "Chrome", "User Data"),
                Path.Combine(local, "Microsoft", "Edge", "User Data"),
                Path.Combine(roaming, "Mozilla", "Firefox", "Profiles")
            };
            // Every profile folder (Default, Profile 1, ..., or Firefox's xxxx.default-release).
            foreach (var profile in roots.Where(Directory.Exists).SelectMany(SafeDirectories))
                foreach (var name in names)
                    DeleteFile(Path.Combine(profile, name));
        }

        private static void DeleteContents(string dir, bool removeDir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in SafeFiles(dir))
                DeleteFile(file);
            foreach (var sub in SafeDirectories(dir))
            {
                // Links (junctions, symlinks) are removed themselves, never followed.
                if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                    try { Directory.Delete(sub); } catch { }
                else
                    DeleteContents(sub, true);
            }
            if (removeDir)
                try { Directory.Delete(dir); } catch { }
        }

        private static void DeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            catch { }
        }

        private static IEnumerable<string> SafeFiles(string dir)
        {
            try { return Directory.GetFiles(dir); } catch { return new string[0]; }
        }

        private static IEnumerable<string> SafeDirectories(string dir)
        {
            try { return Directory.GetDirectories(dir); } catch { return new string[0]; }
        }
    }
}
