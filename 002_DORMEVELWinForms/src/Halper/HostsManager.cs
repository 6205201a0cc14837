using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace DORMEVEL.WinForms.Halper
{
    /// <summary>
    /// Blocks domains through the system hosts file. Lines it adds end with a tag comment, so
    /// UnblockDomain removes only those.
    /// </summary>
    public static class HostsManager
    {
        private const string Tag = "# DORMEVEL";
        private static readonly string HostsPath = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
        private static readonly string BackupPath = HostsPath + ".bak";

        public static bool IsElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // Copies hosts to hosts.bak once; an existing backup is kept.
        public static void EnsureBackup()
        {
            if (!File.Exists(BackupPath) && File.Exists(HostsPath))
                File.Copy(HostsPath, BackupPath);
        }

        public static void RestoreBackup()
        {
            File.Copy(BackupPath, HostsPath, true);
        }

        // Adds "0.0.0.0 domain" and "0.0.0.0 www.domain", each once.
        public static void BlockDomain(string domain)
        {
            var lines = File.Exists(HostsPath) ? File.ReadAllLines(HostsPath).ToList() : new List<string>();
            foreach (string host in Hosts(domain))
                if (!lines.Any(l => IsOurLine(l, host)))
                    lines.Add($"0.0.0.0 {host} {Tag}");
            File.WriteAllLines(HostsPath, lines);
        }

        public static void UnblockDomain(string domain)
        {
            if (!File.Exists(HostsPath)) return;
            string[] hosts = Hosts(domain);
            File.WriteAllLines(HostsPath, File.ReadAllLines(HostsPath).Where(l => !hosts.Any(h => IsOurLine(l, h))));
        }

        private static string[] Hosts(string domain)
        {
            string bare = domain.Trim().ToLowerInvariant();
            if (bare.StartsWith("www.")) bare = bare.Substring(4);
            return new[] { bare, "www." + bare };
        }

        private static bool IsOurLine(string line, string host)
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return line.TrimEnd().EndsWith(Tag) && parts.Length >= 2
                && string.Equals(parts[1], host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
