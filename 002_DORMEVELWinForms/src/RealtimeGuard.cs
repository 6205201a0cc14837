/*
 * Watches user folders and ready removable drives for file activity, optionally watches new
 * processes, and sends each candidate file to a clamd daemon over TCP, quarantining files it
 * reports as infected. Watcher events pass through exclusion checks and then either go straight
 * into a single-reader channel or wait in a pending map that a 250 ms pump drains once entries
 * reach the debounce age. One consumer task reads the channel, starts clamd if needed, and runs
 * each path through skip rules, a readability wait, a SHA-256 verdict cache, the INSTREAM scan
 * and, on detection, quarantine into a folder plus an XML list. Pausing makes events and queued
 * paths be dropped, and resuming queues recently written files again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Management;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace DORMEVEL.WinForms
{
    /// <summary>
    /// Start must run before anything is watched; Stop and Dispose undo it, and Start can run again
    /// afterwards because Stop clears the token source that Start checks.
    /// </summary>
    public sealed class RealtimeGuard : IDisposable
    {
        /// <summary>
        /// TryQuarantine, EnsureQuarantineEnvironment and the XML helpers use these two constants
        /// directly, not the QuarantineDir property.
        /// </summary>
        const string QuarantineFolder = @"C:\ProgramData\EltavikAV\Quarantine";
        const string QuarantineXmlPath = @"C:\ProgramData\EltavikAV\QuarantineItems.xml";

        public string ClamdHost { get; set; } = "127.0.0.1";
        /// <summary>
        /// Used both by the startup probe in EnsureClamdRunningAsync and by every scan connection.
        /// </summary>
        public int ClamdPort { get; set; } = 3311;
        /// <summary>
        /// Applied as the socket send and receive timeout on each scan connection.
        /// </summary>
        public int ClamdTimeoutMs { get; set; } = 60000;
        public string[] WatchRoots { get; set; } = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads"
        };
        /// <summary>
        /// OnChange uses this prefix to send newly created files under Downloads straight to the
        /// scan queue instead of debouncing them.
        /// </summary>
        readonly string _downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        /// <summary>
        /// One GiB, 1,073,741,824 bytes; Skip rejects larger files and also empty ones.
        /// </summary>
        public long MaxScanBytes { get; set; } = 1024L * 1024L * 1024L;

        /// <summary>
        /// Skip compares extensions, leading dot included, without regard to case, so ".ZIP" is
        /// excluded as well.
        /// </summary>
        public HashSet<string> ExtExclusions { get; } = new(StringComparer.OrdinalIgnoreCase)
        { ".tmp",".log",".bak",".iso",".cab",".msi",".zip",".rar",".7z",".mp4",".mp3",".avi",".jpg",".png" };

        public string QuarantineDir { get; set; } = QuarantineFolder;
        /// <summary>
        /// A pending path is enqueued on the first 250 ms pump tick at which its recorded time is
        /// at least this old.
        /// </summary>
        public TimeSpan Debounce { get; set; } = TimeSpan.FromMilliseconds(600);
        public bool WebProtectionEnabled { get; private set; } = true;
        public event Action<bool>? OnWebProtectionChanged;
        /// <summary>
        /// Called at the end of ScanAndActAsync with the path, final verdict and signature text; it
        /// runs on the scanning task, not on a UI thread.
        /// </summary>
        public Action<string, Verdict, string>? OnScanResult;
        readonly List<FileSystemWatcher> _watchers = new();
        /// <summary>
        /// Maps a path to the UTC time it was first seen; later events for the same path leave that
        /// time alone, so steady writes do not delay the scan.
        /// </summary>
        readonly ConcurrentDictionary<string, DateTime> _pending = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Written by watchers, the debounce pump, Resume and ScanUsbDriveAsync; read only by
        /// ConsumeScanQueueAsync.
        /// </summary>
        readonly Channel<string> _scanQueue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
        CancellationTokenSource? _cts;
        Task? _debouncePump;
        Task? _scanPump;
        readonly object _procWatcherLock = new object();
        ManagementEventWatcher? _procWatcher;
        /// <summary>
        /// Keyed by file hash; a value of true means the last scan returned Clean.
        /// </summary>
        readonly LruVerdictCache _cache = new(10000);
        /// <summary>
        /// Volatile because watcher callbacks, both pumps and the process watcher read it from
        /// different threads.
        /// </summary>
        volatile bool _paused;
        private readonly string _exclusionXmlPath = Path.Combine(@"C:\ProgramData\EltavikAV", "ExcludedFiles.xml");
        /// <summary>
        /// Filled by LoadExcludedPaths; entries can be full paths, folders or bare file names, as
        /// IsExcluded shows.
        /// </summary>
        private HashSet<string> _excludedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Forces "DetectPUA no" into each clamd config file that exists, then kills running clamd
        /// processes if any file changed, so that the next EnsureClamdRunningAsync call starts
        /// clamd again with the new setting.
        /// </summary>
        public static void EnsureDetectPuaDisabled()
        {
            try
            {
                string[] configPaths = new[]
                {
                    @"C:\ProgramData\SecureNxG\SEM\clam.conf",
                    @"C:\ProgramData\Eltavik\SEM\clam.conf"
                };
                bool anyChanged = false;
                foreach (var configPath in configPaths)
                {
                    if (!File.Exists(configPath)) continue;
                    string text = File.ReadAllText(configPath);
                    bool changed = false;
                    // Multiline makes ^ match at each line start, so a setting on any line is
                    // found, not only on the first line.
                    var options = RegexOptions.IgnoreCase | RegexOptions.Multiline;
                    // A "DetectPUA yes" line is rewritten in place, its leading whitespace
                    // dropped; a file with neither setting gets a "no" line appended; a file that
                    // already says "no" is left unchanged.
                    if (Regex.IsMatch(text, @"^\s*DetectPUA\s+yes", options))
                    {
                        text = Regex.Replace(text, @"^\s*DetectPUA\s+yes", "DetectPUA no", options);
                        changed = true;
                    }
                    else if (!Regex.IsMatch(text, @"^\s*DetectPUA\s+no", options))
                    {
                        text += "\r\nDetectPUA no\r\n";
                        changed = true;
                    }
                    if (changed)
                    {
                        File.WriteAllText(configPath, text);
                        anyChanged = true;
                    }
                }

                if (anyChanged)
                {
                    // Restart clamd so the new configuration is picked up
                    foreach (var proc in Process.GetProcessesByName("clamd"))
                    {
                        try
                        {
                            // Failures to kill or wait are ignored per process so the other clamd
                            // instances are still handled.
                            proc.Kill();
                            proc.WaitForExit(2000);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called by the consumer once per batch of queued paths; it returns with no result, so
        /// scans that follow may still fail with an Error verdict if clamd never came up.
        /// </summary>
        async Task EnsureClamdRunningAsync()
        {
            EnsureDetectPuaDisabled();

            // Deleting this flag file reverses StopClamd, which creates it.
            string stopFlag = @"C:\ProgramData\DORMEVEL\commands\clamd_stop.txt";
            if (File.Exists(stopFlag))
            {
                try { File.Delete(stopFlag); } catch { }
            }

            // Any running clamd counts as ready; no connection test is made in that case.
            if (Process.GetProcessesByName("clamd").Length != 0) return;

            string clamdExe = @"C:\Program Files\ClamAV\clamd.exe";
            string clamdConf = @"C:\ProgramData\SecureNxG\SEM\clam.conf";
            if (!File.Exists(clamdExe)) return;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = clamdExe,
                    Arguments = "--config-file=\"" + clamdConf + "\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });

                // Up to 50 rounds, each waiting up to 500 ms for a TCP connect and then 500 ms
                // more, so startup waits at most about 50 seconds before giving up silently.
                for (int i = 0; i < 50; i++)
                {
                    try
                    {
                        using var probe = new TcpClient();
                        var ar = probe.BeginConnect(ClamdHost, ClamdPort, null, null);
                        if (ar.AsyncWaitHandle.WaitOne(500))
                        {
                            probe.EndConnect(ar);
                            // The first accepted connection counts as clamd listening and ends the
                            // wait.
                            return;
                        }
                    }
                    catch { }
                    await Task.Delay(500);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only writes a flag file and leaves any running clamd alone; the file is not rewritten if
        /// it is already there.
        /// </summary>
        void StopClamd()
        {
            try
            {
                string stopFlag = @"C:\ProgramData\DORMEVEL\commands\clamd_stop.txt";
                if (!File.Exists(stopFlag))
                    File.WriteAllText(stopFlag, "stop");
            }
            catch { }
        }

        /// <summary>
        /// Exclusions are reloaded on every call, even when the guard is already running and the
        /// rest of Start returns early.
        /// </summary>
        public void Start()
        {
            // Load exclusions first
            LoadExcludedPaths();

            if (_cts != null) return;
            _cts = new CancellationTokenSource();

            Directory.CreateDirectory(QuarantineDir);

            // Removable drives are added before the user folders and use AddWatcher, which sets no
            // Renamed handler.
            WatchUsbDrives();

            foreach (var root in WatchRoots)
            {
                if (!Directory.Exists(root)) continue;
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
                };
                w.Created += OnChange;
                w.Changed += OnChange;
                // A rename is passed on as a Changed event for the new name under the watcher
                // root, so renamed files go through debouncing rather than the immediate path.
                w.Renamed += (s, e) => OnChange(s, new FileSystemEventArgs(WatcherChangeTypes.Changed,
                    root, e.Name ?? ""));
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }

            _debouncePump = Task.Run(async () =>
            {
                var ticker = TimeSpan.FromMilliseconds(250);
                try
                {
                    // ContinueWith turns cancellation into false, so the loop ends when the token
                    // is cancelled instead of throwing.
                    while (await Task.Delay(ticker, _cts!.Token).ContinueWith(t => !t.IsCanceled))
                    {
                        // While paused, pending entries stay in the map and are handled once the
                        // pause ends.
                        if (_paused) continue;
                        var now = DateTime.UtcNow;
                        var cutoff = now - Debounce;
                        foreach (var kv in _pending.ToArray())
                        {
                            // TryRemove guards the enqueue, so a path is queued once even if it is
                            // removed at the same moment elsewhere. Example: first event at 0 ms
                            // with a 600 ms debounce is not eligible at 250 or 500 ms and is
                            // queued at the 750 ms tick.
                            if (kv.Value <= cutoff && _pending.TryRemove(kv.Key, out _))
                                _scanQueue.Writer.TryWrite(kv.Key);
                        }
                    }
                }
                catch (OperationCanceledException) { }
            }, _cts.Token);
            _scanPump = Task.Run(() => ConsumeScanQueueAsync(_cts.Token), _cts.Token);
            // Failure to set up the process watcher does not stop file watching from starting.
            try { StartProcWatcherIfNeeded(); } catch { }
        }

        /// <summary>
        /// Only drives that are removable and ready when this runs are watched; drives attached
        /// later need AddWatcher or ScanUsbDriveAsync.
        /// </summary>
        void WatchUsbDrives()
        {
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.DriveType == DriveType.Removable && drive.IsReady)
                    {
                        AddWatcher(drive.RootDirectory.FullName);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing for a folder that does not exist, and swallows any watcher setup error.
        /// </summary>
        public void AddWatcher(string root)
        {
            if (!Directory.Exists(root)) return;
            try
            {
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };
                w.Created += OnChange;
                w.Changed += OnChange;
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch { }
        }

        /// <summary>
        /// Cancels both pumps, waits up to 2 seconds for them, then disposes every watcher; calling
        /// it when not started does nothing.
        /// </summary>
        public void Stop()
        {
            if (_cts == null) return;
            _cts.Cancel();
            StopProcWatcherIfNeeded();
            // Only tasks that were created are waited on; faults from those tasks are swallowed.
            try { Task.WaitAll(new[] { _debouncePump, _scanPump }.Where(t => t != null)!.ToArray(), 2000); }
            catch (AggregateException) { }
            foreach (var w in _watchers)
            {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
            }
            _watchers.Clear();
            _cts.Dispose();
            _cts = null;
        }
        public void Dispose() => Stop();

        /// <summary>
        /// Pausing only sets a flag; watchers keep raising events, which OnChange then ignores.
        /// </summary>
        public void Pause() => _paused = true;
        /// <summary>
        /// Paths dropped during the pause are not kept, so resuming queues again the files under
        /// WatchRoots written in the last 60 minutes, after a one second delay. Removable drives
        /// are not walked.
        /// </summary>
        public void Resume()
        {
            if (!_paused) return;
            _paused = false;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1000);

                    // Queue recently modified files (last 60 mins) for scanning
                    DateTime cutoff = DateTime.Now.AddMinutes(-60);
                    foreach (var root in WatchRoots)
                    {
                        if (!Directory.Exists(root)) continue;
                        var di = new DirectoryInfo(root);
                        foreach (var file in di.EnumerateFiles("*", SearchOption.AllDirectories))
                        {
                            // A fresh pause stops walking the current root only; the loop then
                            // moves on to the next root.
                            if (_paused) break;
                            if (file.LastWriteTime >= cutoff && !IsExcluded(file.FullName))
                                _scanQueue.Writer.TryWrite(file.FullName);
                        }
                    }
                }
                catch { }
            });
        }

        public bool IsPaused => _paused;

        /// <summary>
        /// Raises OnWebProtectionChanged only when the value really changes, and starts or stops
        /// the process watcher only while the guard is running, since Start creates the watcher
        /// itself.
        /// </summary>
        public void SetWebProtection(bool enabled)
        {
            if (enabled == WebProtectionEnabled) return;
            WebProtectionEnabled = enabled;

            OnWebProtectionChanged?.Invoke(enabled);

            if (_cts != null)
            {
                if (enabled) StartProcWatcherIfNeeded();
                else StopProcWatcherIfNeeded();
            }
        }

        /// <summary>
        /// The lock and the null check make repeated calls create at most one process watcher.
        /// </summary>
        void StartProcWatcherIfNeeded()
        {
            if (!WebProtectionEnabled) return;
            lock (_procWatcherLock)
            {
                if (_procWatcher != null) return;
                try
                {
                    var query = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");
                    _procWatcher = new ManagementEventWatcher(query);
                    // For each process start event the process id is looked up with a second WMI
                    // query to get its executable path, and that file is scanned directly, without
                    // the queue or debouncing.
                    _procWatcher.EventArrived += async (s, e) =>
                    {
                        if (_paused || !WebProtectionEnabled) return;
                        try
                        {
                            var pidStr = e.NewEvent["ProcessID"]?.ToString();
                            if (!int.TryParse(pidStr, out int pid)) return;
                            using var searcher = new ManagementObjectSearcher($"SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = {pid}");
                            var obj = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                            var path = obj?["ExecutablePath"] as string;
                            // A process that has already exited, or has no readable path, gives no
                            // result here and is ignored.
                            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

                            if (IsExcluded(path))
                            {
                                LogToFile($"[ProcWatcher] Skipping excluded process: {path}");
                                return;
                            }

                            // Runs outside the channel, so these scans can overlap with the queue
                            // consumer's scans.
                            await ScanAndActAsync(path, _cts!.Token);
                        }
                        catch { }
                    };
                    _procWatcher.Start();
                }
                catch
                {
                    // A watcher that failed to start is disposed and cleared so a later call can
                    // try again.
                    _procWatcher?.Dispose();
                    _procWatcher = null;
                }
            }
        }

        /// <summary>
        /// Clears the field even when Stop or Dispose throws, so a later start creates a fresh
        /// watcher.
        /// </summary>
        void StopProcWatcherIfNeeded()
        {
            lock (_procWatcherLock)
            {
                if (_procWatcher == null) return;
                try
                {
                    _procWatcher.Stop();
                    _procWatcher.Dispose();
                }
                catch { }
                finally { _procWatcher = null; }
            }
        }

        /// <summary>
        /// Synchronized locks on this instance, the same lock IsExcluded uses, so lookups never see
        /// the set while it is being rebuilt.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void LoadExcludedPaths()
        {
            // The set is cleared before the file is checked, so a missing exclusion file leaves no
            // exclusions at all.
            _excludedPaths.Clear();
            if (!File.Exists(_exclusionXmlPath))
            {
                return;
            }

            try
            {
                // Each root child element "File" gives one entry from its "Path" attribute; a
                // parse error leaves whatever entries were added before it.
                var doc = System.Xml.Linq.XDocument.Parse(File.ReadAllText(_exclusionXmlPath));
                var root = doc.Root;
                if (root != null)
                {
                    foreach (var el in root.Elements("File"))
                    {
                        string? p = el.Attribute("Path")?.Value;
                        if (!string.IsNullOrWhiteSpace(p))
                        {
                            _excludedPaths.Add(p.Trim());
                        }
                    }
                }
            }
            catch { }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsExcluded(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            // An empty set with the file present causes a reload on each call, so a file that
            // gives no entries is read again for every path checked.
            if (_excludedPaths.Count == 0 && File.Exists(_exclusionXmlPath))
            {
                LoadExcludedPaths();
            }

            string normalizedPath = path.Trim();
            string fileName = Path.GetFileName(normalizedPath);

            foreach (var excluded in _excludedPaths)
            {
                // Checks run in order per entry, and the first match returns true.
                if (string.IsNullOrWhiteSpace(excluded)) continue;

                // Exact absolute path match
                if (string.Equals(normalizedPath, excluded, StringComparison.OrdinalIgnoreCase)) return true;

                // Directory prefix match (excluded path is a folder)
                string excludedWithSlash = excluded.TrimEnd('\\') + "\\";
                // The backslash is added so that an excluded folder "C:\Tools" matches
                // "C:\Tools\a.exe" but not "C:\ToolsOld\a.exe".
                if (normalizedPath.StartsWith(excludedWithSlash, StringComparison.OrdinalIgnoreCase)) return true;

                // Simple filename match
                if (string.Equals(fileName, excluded, StringComparison.OrdinalIgnoreCase)) return true;

                // Same filename: compare resolved full paths
                if (string.Equals(fileName, Path.GetFileName(excluded), StringComparison.OrdinalIgnoreCase))
                {
                    // Path.GetFullPath can throw on malformed input; such an entry is skipped for
                    // this check only.
                    try
                    {
                        string fullPath = Path.GetFullPath(normalizedPath);
                        string fullExcluded = Path.GetFullPath(excluded);
                        if (string.Equals(fullPath, fullExcluded, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs on watcher threads and only decides whether a path goes to the queue now or to the
        /// pending map.
        /// </summary>
        void OnChange(object? sender, FileSystemEventArgs e)
        {
            if (_paused) return;
            if (string.IsNullOrEmpty(e.FullPath)) return;
            // Directory events are dropped; only files are scanned.
            if (Directory.Exists(e.FullPath)) return;
            if (IsExcluded(e.FullPath)) return;

            string path = e.FullPath;
            string ext = Path.GetExtension(path);
            bool isExe = string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase);
            bool isMsi = string.Equals(ext, ".msi", StringComparison.OrdinalIgnoreCase);
            bool isDownload = path.StartsWith(_downloadsPath, StringComparison.OrdinalIgnoreCase);

            // Example: a newly created "setup.exe" anywhere is queued at once, while a Changed
            // event on "report.docx" is debounced.
            if (e.ChangeType == WatcherChangeTypes.Created && (isExe || isMsi || isDownload))
            {
                _scanQueue.Writer.TryWrite(path); // Immediate
            }
            else if (!_pending.ContainsKey(path))
            {
                // A path that is already pending keeps its first time stamp.
                _pending[path] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The only reader of the channel; it drains all available paths after each wake-up, and it
        /// ends when the token is cancelled.
        /// </summary>
        async Task ConsumeScanQueueAsync(CancellationToken ct)
        {
            while (await _scanQueue.Reader.WaitToReadAsync(ct))
            {
                bool processedAny = false;
                while (_scanQueue.Reader.TryRead(out var path))
                {
                    // The path was already read from the channel, so during a pause it is
                    // discarded rather than kept for later.
                    if (_paused) continue;
                    try
                    {
                        if (!processedAny)
                        {
                            // Checked once per drained batch, not once per file, so a burst of
                            // paths costs one process lookup.
                            await EnsureClamdRunningAsync();
                            processedAny = true;
                        }
                        await ScanAndActAsync(path, ct);
                        // Update last activity
                        MainForm.LastClamdUse = DateTime.Now;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Recursively queues every file on a USB drive or external device for scanning.
        /// </summary>
        public async Task ScanUsbDriveAsync(string rootPath)
        {
            // Every file is queued without exclusion or extension checks here; ScanAndActAsync
            // applies those when it reads each path.
            try
            {
                if (!Directory.Exists(rootPath)) return;

                var files = Directory.GetFiles(rootPath, "*.*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    _scanQueue.Writer.TryWrite(file);
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends one time-stamped line per call to a shared client log; logging errors are
        /// ignored so they never stop a scan.
        /// </summary>
        void LogToFile(string message)
        {
            try
            {
                string logDir = @"C:\ProgramData\DORMEVEL\logs";
                Directory.CreateDirectory(logDir);
                string logPath = Path.Combine(logDir, "client.log");
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [RealtimeGuard] {message}";
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// The full per-path pipeline, shared by the queue consumer and the process watcher.
        /// </summary>
        async Task ScanAndActAsync(string path, CancellationToken ct)
        {
            if (IsExcluded(path) || Skip(path))
            {
                LogToFile($"Skipping file (system/temp/excluded): {path}");
                return;
            }

            if (!await WaitUntilReadableAsync(path, ct))
            {
                LogToFile($"File not readable (locked/open): {path}");
                return;
            }

            string? hash = await TryHashAsync(path, ct);
            // Only a cached Clean result skips the scan; a cached not-clean result is scanned
            // again.
            if (hash != null && _cache.TryGet(hash, out bool ok) && ok)
            {
                LogToFile($"Cache hit (Clean): {path}");
                return;
            }

            LogToFile($"Scanning file: {path}");
            var (verdict, sig) = await ScanFileWithClamdAsync(path, ct);
            LogToFile($"Scan outcome: {path} | Verdict: {verdict} | Sig: {sig}");

            // The stored value reflects the raw verdict, so Error results and ignored packer hits
            // are stored as not clean and scanned again next time.
            if (hash != null) _cache.Put(hash, verdict == Verdict.Clean);

            if (verdict is Verdict.Infected)
            {
                if (IsIgnoredPua(sig))
                {
                    LogToFile($"Ignored benign PUA Packer signature: {path} | Sig: {sig}");
                    // Packer detections are logged and reported as Clean but are not quarantined.
                    verdict = Verdict.Clean; // treat as clean to avoid disrupting standard installations
                }
                else
                {
                    LogToFile($"Threat detected! Quarantining: {path}");
                    // A failed quarantine still reports Infected to OnScanResult.
                    if (TryQuarantine(path, sig) == null) LogToFile($"Quarantine failed: {path}");
                }
            }
            OnScanResult?.Invoke(path, verdict, sig);
        }

        /// <summary>
        /// Matches signature name prefixes, without regard to case, of the three packer families;
        /// any other PUA name still counts as a threat.
        /// </summary>
        private static bool IsIgnoredPua(string? sig)
        {
            if (string.IsNullOrWhiteSpace(sig)) return false;
            return sig.StartsWith("PUA.Win.Packer", StringComparison.OrdinalIgnoreCase) ||
                   sig.StartsWith("PUA.Packer", StringComparison.OrdinalIgnoreCase) ||
                   sig.StartsWith("PUA.Pdf.Packer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any error while reading attributes or size, such as a file deleted in the meantime,
        /// counts as skip.
        /// </summary>
        bool Skip(string path)
        {
            try
            {
                if (IsExcluded(path)) return true;
                var attrs = File.GetAttributes(path);
                if (attrs.HasFlag(FileAttributes.Directory) ||
                    attrs.HasFlag(FileAttributes.System) ||
                    attrs.HasFlag(FileAttributes.Temporary) ||
                    attrs.HasFlag(FileAttributes.ReparsePoint)) return true;

                var ext = Path.GetExtension(path);
                if (!string.IsNullOrEmpty(ext) && ExtExclusions.Contains(ext)) return true;

                var fi = new FileInfo(path);
                if (fi.Length <= 0 || fi.Length > MaxScanBytes) return true;
            }
            catch { return true; }
            return false;
        }

        /// <summary>
        /// Tries 24 times, 500 ms apart, about 12 seconds in all, for a shared read open that shows
        /// a non-empty file; cancellation makes Task.Delay throw to the caller.
        /// </summary>
        async Task<bool> WaitUntilReadableAsync(string path, CancellationToken ct)
        {
            for (int i = 0; i < 24; i++)
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (fs.Length > 0) return true;
                }
                catch { }
                await Task.Delay(500, ct);
            }
            return false;
        }

        /// <summary>
        /// Gives the SHA-256 as 64 uppercase hex characters without dashes, or null if the file
        /// cannot be read, in which case the cache is not used.
        /// </summary>
        async Task<string?> TryHashAsync(string path, CancellationToken ct)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(fs);
                return BitConverter.ToString(hash).Replace("-", "");
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses clamd's INSTREAM command: a null-terminated "zINSTREAM" followed by length-prefixed
        /// chunks and a zero-length chunk to end the stream.
        /// </summary>
        async Task<(Verdict, string?)> ScanFileWithClamdAsync(string path, CancellationToken ct)
        {
            try
            {
                using var tcp = new TcpClient();
                tcp.ReceiveTimeout = ClamdTimeoutMs;
                tcp.SendTimeout = ClamdTimeoutMs;

                await tcp.ConnectAsync(ClamdHost, ClamdPort);

                using var s = tcp.GetStream();

                byte[] cmd = Encoding.ASCII.GetBytes("zINSTREAM\0");
                await s.WriteAsync(cmd, 0, cmd.Length, ct);

                byte[] lenBuf = new byte[4];
                // Files are sent in 128 KiB chunks; only the last chunk can be shorter.
                var buf = new byte[128 * 1024];

                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                int n;
                while ((n = await fs.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                {
                    // The chunk length is written big-endian. Example: a full chunk of 131072
                    // bytes gives 00 02 00 00.
                    lenBuf[0] = (byte)((n >> 24) & 0xFF);
                    lenBuf[1] = (byte)((n >> 16) & 0xFF);
                    lenBuf[2] = (byte)((n >> 8) & 0xFF);
                    lenBuf[3] = (byte)(n & 0xFF);
                    await s.WriteAsync(lenBuf, 0, 4, ct);
                    await s.WriteAsync(buf, 0, n, ct);
                }

                // Four zero bytes form the zero-length chunk that tells clamd the stream is
                // complete.
                await s.WriteAsync(new byte[4], 0, 4, ct);
                await s.FlushAsync(ct);

                var resp = new byte[4096];
                // A single read of up to 4096 bytes is taken as the whole reply, such as "stream:
                // NAME FOUND".
                int r = await s.ReadAsync(resp, 0, resp.Length, ct);
                var msg = r > 0 ? Encoding.UTF8.GetString(resp, 0, r).Replace("\0", "").Trim() : "";

                // Order matters: "FOUND" is tested before "OK", which a signature name may hold
                // (Win.Trojan.Bokbot).
                if (msg.Contains("FOUND", StringComparison.OrdinalIgnoreCase))
                {
                    // Removing the "stream:" prefix and the "FOUND" word from "stream: NAME FOUND"
                    // leaves just "NAME" as the signature.
                    var sig = msg.Replace("stream:", "")
                                 .Replace("FOUND", "")
                                 .Trim();
                    return (Verdict.Infected, sig);
                }

                if (msg.Contains("OK", StringComparison.OrdinalIgnoreCase))
                    return (Verdict.Clean, "OK");

                // Any other reply, for example a size limit message, comes back as Error with the
                // reply text.
                return (Verdict.Error, string.IsNullOrWhiteSpace(msg) ? "No response" : msg);
            }
            catch (Exception ex)
            {
                // Connection and I/O failures, including timeouts and cancellation, become an
                // Error verdict rather than an exception.
                return (Verdict.Error, ex.Message);
            }
        }

        /// <summary>
        /// Makes sure the quarantine folder exists and that the XML list exists, written as empty
        /// if missing, before an item is added.
        /// </summary>
        void EnsureQuarantineEnvironment()
        {
            Directory.CreateDirectory(QuarantineFolder);
            if (!File.Exists(QuarantineXmlPath))
                SaveToXml(new List<QuarantineItem>());
        }

        public string? TryQuarantine(string path, string threatSig = "Detected by RealtimeGuard")
        {
            try
            {
                EnsureQuarantineEnvironment();
                // The UTC time stamp, down to milliseconds, is put before the file name so that
                // several files with the same name can be kept side by side.
                string dest = Path.Combine(QuarantineFolder,
                              DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff_") + Path.GetFileName(path));
                // Copy then delete: if the delete fails, the method returns null with the copy
                // already in the quarantine folder and no record written.
                File.Copy(path, dest, true);
                File.Delete(path);

                var item = new QuarantineItem
                {
                    FileName = Path.GetFileName(path),
                    ThreatId = string.IsNullOrWhiteSpace(threatSig) ? "Detected by RealtimeGuard" : threatSig,
                    QuarantinedAt = DateTime.Now,
                    Location = dest,
                    OriginalLocation = path,
                    Details = "Automatically quarantined by Realtime Protection"
                };

                // Each item is recorded both in the database and in the XML list. The XML list is
                // read whole, appended and rewritten, one detection at a time.
                QuarantineDatabase.InsertItem(item);

                // The static lock serializes the XML read-modify-write across all guard instances
                // in this process.
                lock (_xmlLock)
                {
                    var items = LoadFromXml();
                    items.Add(item);
                    SaveToXml(items);
                }

                return dest;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// FileMode.Create truncates the file, so the list given replaces the whole saved list.
        /// </summary>
        void SaveToXml(List<QuarantineItem> items)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(List<QuarantineItem>));
                using var writer = new FileStream(QuarantineXmlPath, FileMode.Create);
                serializer.Serialize(writer, items);
            }
            catch { }
        }

        /// <summary>
        /// A missing, locked or unreadable file gives an empty list, which TryQuarantine then saves
        /// with only the new item.
        /// </summary>
        List<QuarantineItem> LoadFromXml()
        {
            try
            {
                if (!File.Exists(QuarantineXmlPath))
                    return new List<QuarantineItem>();
                var serializer = new XmlSerializer(typeof(List<QuarantineItem>));
                using var reader = new FileStream(QuarantineXmlPath, FileMode.Open);
                return (List<QuarantineItem>)serializer.Deserialize(reader)!;
            }
            catch
            {
                return new List<QuarantineItem>();
            }
        }

        static readonly object _clamdLock = new();
        static readonly object _xmlLock = new();

        /// <summary>
        /// A least-recently-used map from hash to clean flag, with the newest entries at the front
        /// of the list and eviction from the back.
        /// </summary>
        sealed class LruVerdictCache
        {
            readonly int _cap;
            readonly Dictionary<string, LinkedListNode<(string key, bool ok)>> _map = new();
            readonly LinkedList<(string key, bool ok)> _list = new();
            /// <summary>
            /// Capacity never goes below 100; the guard uses 10000.
            /// </summary>
            public LruVerdictCache(int capacity) { _cap = Math.Max(100, capacity); }
            /// <summary>
            /// Synchronized locks the cache instance, so lookups from the consumer and the process
            /// watcher do not corrupt the list.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public bool TryGet(string key, out bool ok)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // A hit moves the entry to the front so it is evicted last.
                    _list.Remove(node); _list.AddFirst(node);
                    ok = node.Value.ok; return true;
                }
                ok = false; return false;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            public void Put(string key, bool ok)
            {
                if (_map.TryGetValue(key, out var n))
                {
                    // Updating an existing key refreshes both its value and its position, with no
                    // size change.
                    n.Value = (key, ok); _list.Remove(n); _list.AddFirst(n); return;
                }
                var node = new LinkedListNode<(string key, bool ok)>((key, ok));
                _list.AddFirst(node); _map[key] = node;
                // At most one entry is evicted per insert. Example: with capacity 10000, the
                // 10001st distinct key pushes out the least recently used one.
                if (_map.Count > _cap)
                {
                    var last = _list.Last!; _list.RemoveLast(); _map.Remove(last.Value.key);
                }
            }
        }
    }
}
