using System;
using System.Diagnostics;
using System.Linq;

namespace DORMEVEL.WinForms.Helper
{
    public static class ProcessUtils
    {
        private static readonly string[] KnownBrowsers = { "chrome", "msedge", "firefox", "opera", "brave" };

        /// <summary>
        /// Asks every running browser process to close, waits up to waitMs in all, then kills the
        /// ones still running when forceKill is true.
        /// </summary>
        public static void CloseKnownBrowsers(bool forceKill, int waitMs)
        {
            var processes = KnownBrowsers.SelectMany(Process.GetProcessesByName).ToList();
            foreach (var p in processes)
                try { p.CloseMainWindow(); } catch { }

            var deadline = DateTime.Now.AddMilliseconds(waitMs);
            foreach (var p in processes)
            {
                try
                {
                    int left = Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds);
                    if (!p.WaitForExit(left) && forceKill)
                        p.Kill();
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
    }
}
