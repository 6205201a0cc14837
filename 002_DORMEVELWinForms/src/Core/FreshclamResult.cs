/*
 * Carries a freshclam run's exit code, downloaded file paths and log text.
 */
using System.Collections.Generic;

namespace DORMEVEL.WinForms.Core
{
    public sealed record FreshclamResult(
        int ExitCode,
        List<string> DownloadedFiles,
        string Log);
}
