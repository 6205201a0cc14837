using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DORMEVEL.WinForms.Core
{
    /// <summary>
    /// Downloads ClamAV signature databases (direct HTTPS first, freshclam fallback),
    /// then triggers a RELOAD so clamd reloads the new sigs without restarting.
    /// </summary>
    public class SignatureUpdater
    {
        /// <summary>
        /// One client serves every download of this updater instance.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();
        private readonly string _dbDir;
        private readonly ClamAvClient _clam;

        // Signature database files fetched directly
        private static readonly string[] Files =
        {
            "main.cvd",
            "daily.cvd",
            "bytecode.cvd"
        };

        private const string BaseUrl = "https://database.clamav.net/";

        public SignatureUpdater(string dbDir, ClamAvClient clam)
        {
            _dbDir = dbDir;
            // Created up front so the downloads and the marker file always have a directory to
            // write into.
            Directory.CreateDirectory(_dbDir);
            _clam = clam;

            // With ResponseHeadersRead this bounds each request only up to the headers; copying
            // the body is bounded by ct alone.
            _http.Timeout = TimeSpan.FromMinutes(5);
            _http.DefaultRequestHeaders.UserAgent.Add(
                new System.Net.Http.Headers.ProductInfoHeaderValue("SEM-AV", "0.1"));
        }

        /// <summary>
        /// Attempts to update signatures:
        /// 1) Direct HTTPS downloads into db dir
        /// 2) If direct fails, runs freshclam
        /// 3) Sends RELOAD to clamd so it hot-loads new signatures
        /// </summary>
        public async Task<UpdateResult> UpdateAsync(IProgress<string>? progress = null, CancellationToken ct = default)
        {
            // Try direct first (no external tools needed)
            try
            {
                // Any exception from a download or the RELOAD falls through to freshclam; files
                // already written stay replaced.
                var files = await TryDirectDownloadAsync(progress, ct);
                var reload = await _clam.ReloadAsync(ct);
                return new UpdateResult(files, reload, usedFreshclam: false);
            }
            catch (HttpRequestException ex)
            {
                progress?.Report($"Direct download failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                progress?.Report($"Direct download error: {ex.Message}");
            }

            // Fallback: freshclam
            var freshclam = await FreshclamProcess.RunAsync(progress, ct);

            // Even if freshclam "failed" (because clamd may already be holding DB),
            // still ask clamd to RELOAD so it picks up what's on disk.
            var reloadAfterFreshclam = await _clam.ReloadAsync(ct);

            // A null file list or reply becomes empty, so the result never carries nulls.
            return new UpdateResult(
                freshclam.DownloadedFiles ?? new List<string>(),
                reloadAfterFreshclam ?? string.Empty,
                usedFreshclam: true
            );
        }

        private async Task<List<string>> TryDirectDownloadAsync(IProgress<string>? progress, CancellationToken ct)
        {
            var downloaded = new List<string>();
            foreach (var name in Files)
            {
                string url = BaseUrl + name;
                string dest = Path.Combine(_dbDir, name);

                progress?.Report($"Downloading {name}…");
                // Streams the body to disk instead of buffering a whole database in memory.
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();

                // FileMode.Create truncates any existing file; FileShare.Read lets readers open it
                // during the write.
                using var fs = File.Open(dest, FileMode.Create, FileAccess.Write, FileShare.Read);
                await (await resp.Content.ReadAsStreamAsync()).CopyToAsync(fs, 81920, ct);

                downloaded.Add(dest);
            }

            // Write a marker noting that the direct source was used
            var marker = Path.Combine(_dbDir, "VERSION.txt");
            // Format "u" gives sortable UTC text shaped like yyyy-MM-dd HH:mm:ssZ.
            var when = DateTimeOffset.UtcNow.ToString("u");
            File.WriteAllText(marker, $"UpdatedUTC: {when}\nSource: direct\n");

            return downloaded;
        }
    }

    public record UpdateResult(
        List<string> Files,
        string ReloadResponse,
        bool usedFreshclam
    );
}
