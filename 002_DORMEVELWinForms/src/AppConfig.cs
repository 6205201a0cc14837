/*
 * Holds the ClamAV host and port and a database directory; ResolveDbDirectory expands that
 * directory to an absolute path.
 */
using System;
using System.IO;

namespace DORMEVEL.WinForms;

public sealed class AppConfig
{
    public ClamConfig ClamAV { get; set; } = new();
    public string DbDirectory { get; set; } = "%ProgramData%/Eltavik/SEM/clamav-db";

    /// <summary>
    /// Only the exact, case-sensitive "%ProgramData%" token is replaced, before GetFullPath makes
    /// the path absolute.
    /// </summary>
    public string ResolveDbDirectory()
        => Path.GetFullPath(DbDirectory.Replace("%ProgramData%",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
}

public sealed class ClamConfig
{
    public string Host { get; set; } = "127.0.0.1";
    public int    Port { get; set; } = 3311;
}
