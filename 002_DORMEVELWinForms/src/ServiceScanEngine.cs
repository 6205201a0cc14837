/*
 * Runs a malware scan through a local clamd daemon and talks to other processes only through
 * files. ScanPath starts clamd if no process of that name is running, waits for its port, and
 * builds a file list for the scan type. ScanFilesParallel then scans up to eight files at once and
 * skips any file whose write time and size match a cached clean entry. Control arrives as marker
 * files named by the session id: a cancel file stops the loop and a pause file blocks the workers.
 * Progress is rewritten to a progress file, the final tally goes to a result file, and every step
 * is appended to a log. SetSession must be called first, because the static session id names every
 * one of these files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DORMEVEL.WinForms;
using DORMEVEL.WinForms.Core;

namespace DORMEVEL.WinForms
{
    public static class ServiceScanEngine
    {
        /// <summary>
        /// ProgressDir holds the per-session progress, pause and cancel files, and ResultsDir holds
        /// the result files. ScanPath creates both.
        /// </summary>
        const string ProgressDir = @"C:\ProgramData\DORMEVEL\progress";
        const string ResultsDir = @"C:\ProgramData\DORMEVEL\results";
        /// <summary>
        /// Shared by every method below: it prefixes each progress, pause, cancel and result file
        /// name and tags every log line. While it is still null, the interpolated names lose the
        /// prefix and become, for example, "_progress.txt".
        /// </summary>
        static string currentSessionId;

        // --- Performance Tuning ---
        private const int MAX_PARALLEL_SCANS = 8;
        /// <summary>
        /// Progress is written when scanned is a multiple of 50 or equals the total. With 120 files
        /// that happens at 50, 100 and 120.
        /// </summary>
        private const int PROGRESS_UPDATE_INTERVAL = 50;
        /// <summary>
        /// Only Quick scans are capped; Manual and Full lists keep every gathered file.
        /// </summary>
        private const int MAX_FILES_FOR_QUICK_SCAN = 10000;
        // --------------------------

        private static Process _clamd;

        /// <summary>
        /// Declares the shell32 known-folder lookup. The Guid is marshalled as a pointer to the
        /// folder id, and the returned string buffer is COM-allocated, so the caller must free it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
        "shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)]
                                                Guid rfid,
        uint dwFlags,
        IntPtr hToken,
        out IntPtr pszPath);

        static void StartClamd()
        {
            try
            {
                if (!Process.GetProcessesByName("clamd").Any())
                {
                    string path = @"C:\Program Files\ClamAV\clamd.exe";
                    string cfg = @"C:\ProgramData\SecureMelraRo\SEM\clam.conf";
                    // The process handle is kept in _clamd. UseShellExecute false with
                    // CreateNoWindow starts clamd without a console window.
                    _clamd = Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        Arguments = $"--config-file=\"{cfg}\" --foreground",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                // Wait for clamd to open port 3311
                for (int i = 0; i < 50; i++)
                {
                    try
                    {
                        using var test = new TcpClient();
                        var r = test.BeginConnect("127.0.0.1", 3311, null, null);
                        // EndConnect finishes the connection and throws if it was refused. The
                        // catch below absorbs that, and the loop sleeps and retries.
                        if (r.AsyncWaitHandle.WaitOne(500)) { test.EndConnect(r); break; }
                    }
                    catch { }
                    Thread.Sleep(500);
                }
            }
            catch { }
        }

        /// <summary>
        /// Must be called before ScanPath. Because the id is static, calling this again during a
        /// scan changes the names of every file that scan writes from then on.
        /// </summary>
        public static void SetSession(string sessionId)
        {
            currentSessionId = sessionId;
            // The log folder C:\DORMEVEL is created only by ScanPath, so if it does not exist yet
            // this log line fails and is silently dropped.
            Log($"SetSession called with: {sessionId}");
        }

        

        /// <summary>
        /// scanType is "Manual", "Quick" or "Full". Any other value gathers no files and ends as
        /// completed with zero counts. Every path through here ends with a WriteResult call: this
        /// method makes it for an empty list or an exception, and ScanFilesParallel makes it
        /// otherwise.
        /// </summary>
        public static void ScanPath(string scanType, string path)
        {
            StartClamd();
            // Stamped once before any work starts; ScanFilesParallel stamps it again before each
            // file it sends to clamd.
            MainForm.LastClamdUse = DateTime.Now;
            
            try
            {
                Directory.CreateDirectory(ProgressDir);
                Directory.CreateDirectory(ResultsDir);
                Directory.CreateDirectory(@"C:\DORMEVEL");

                Log($"=== SCAN STARTED ===");
                Log($"Session: {currentSessionId}");
                Log($"Type: {scanType}");
                Log($"Path: {path}");

                // Load config to get ClamAV host/port
                Program.LoadConfig();

                // Create ClamAV client
                var clam = new ClamAvClient(Program.Config.ClamAV.Host, Program.Config.ClamAV.Port);
                Log("ClamAV client initialized");

                // Written before gathering starts, with a total of 0, so a reader sees a status
                // during the enumeration, which can take long on a Full scan.
                WriteProgress(0, 0, 0, "Gathering files...");

                // Get files to scan
                var filesToScan = GetFilesToScan(scanType, path);

                Log($"Found {filesToScan.Count} files to scan");

                // A missing Manual path, a missing C:\Users folder and an unknown scan type all
                // arrive here with an empty list and end as completed, not error.
                if (filesToScan.Count == 0)
                {
                    WriteProgress(0, 0, 0, "No files found");
                    WriteResult(0, 0, new List<string>(), "completed");
                    return;
                }

                // For Quick scans, limit the number of files
                if (scanType == "Quick" && filesToScan.Count > MAX_FILES_FOR_QUICK_SCAN)
                {
                    Log($"Limiting Quick scan from {filesToScan.Count} to {MAX_FILES_FOR_QUICK_SCAN} files");
                    // Take keeps gathering order: each user in directory-listing order, then
                    // Desktop, Documents and Downloads. The cut therefore removes files from later
                    // users and folders first.
                    filesToScan = filesToScan.Take(MAX_FILES_FOR_QUICK_SCAN).ToList();
                }

                // From here on, progress lines carry the real total, and percentages are computed
                // against it.
                WriteProgress(0, filesToScan.Count, 0, $"Scanning {filesToScan.Count} files...");

                // Scan files in parallel for better performance
                ScanFilesParallel(filesToScan, clam);
            }
            catch (Exception ex)
            {
                // Reached for exceptions thrown before the parallel stage begins. The result then
                // reports zero scanned and zero infected.
                Log($"FATAL ERROR: {ex}");
                WriteResult(0, 0, new List<string>(), "error");
            }
        }

        /// <summary>
        /// scanned and infected are plain ints guarded by scanLock. Progress is also written under
        /// that lock, so each progress line has matching counts. infectedFiles holds entries of the
        /// form "path|result".
        /// </summary>
        private static void ScanFilesParallel(List<string> files, ClamAvClient clam)
        {
            int scanned = 0;
            int infected = 0;
            var infectedFiles = new ConcurrentBag<string>();
            object scanLock = new object();

            // Load Cache
            var cache = new ConcurrentDictionary<string, string>();
            // The cache maps a full file path to a signature built from write time and size. It is
            // loaded in full, and entries are only added or overwritten, never removed. An
            // unreadable or invalid cache file leaves the cache empty.
            string cacheFile = @"C:\ProgramData\DORMEVEL\clean_cache.json";
            if (File.Exists(cacheFile))
            {
                try
                {
                    var loaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(cacheFile));
                    if (loaded != null) foreach(var kv in loaded) cache[kv.Key] = kv.Value;
                }
                catch { }
            }

            Log($"Starting parallel scan with {MAX_PARALLEL_SCANS} threads. Cache size: {cache.Count}");

            try
            {
                var options = new ParallelOptions { MaxDegreeOfParallelism = MAX_PARALLEL_SCANS };
                // Up to eight iterations run at once, and each one blocks its thread while it
                // waits for its scan call.
                Parallel.ForEach(files, options, (file, state) =>
                {
                    // Checked once per file. Stop keeps new files from starting, but files already
                    // being scanned finish and are still counted.
                    if (CheckCancellation())
                    {
                        Log("Scan cancelled by user");
                        state.Stop();
                        return;
                    }

                    // A paused worker blocks here until the pause file is removed or a cancel file
                    // appears. It still scans its current file after a cancel releases it.
                    WaitIfPaused();

                    // Cache check
                    string fileSig = null;
                    try 
                    { 
                        var fi = new FileInfo(file);
                        // For example, a 2048-byte file gives "<ticks>_2048", so any change to
                        // size or write time misses the cache. If FileInfo throws, fileSig stays
                        // null and the file is scanned but never cached.
                        fileSig = $"{fi.LastWriteTimeUtc.Ticks}_{fi.Length}";
                    } 
                    catch { }

                    // A hit counts the file as scanned without contacting clamd. Infected files
                    // never enter the cache, so they are rescanned on every run.
                    if (fileSig != null && cache.TryGetValue(file, out string cachedSig) && cachedSig == fileSig)
                    {
                        lock (scanLock) 
                        { 
                            scanned++; 
                            // The percentage uses integer division: 50 of 120 files gives 5000 /
                            // 120 = 41.
                            if (scanned % PROGRESS_UPDATE_INTERVAL == 0 || scanned == files.Count)
                                WriteProgress(scanned, files.Count, infected, $"Scanning... ({scanned * 100 / files.Count}%)");
                        }
                        return; // SKIP SCAN
                    }
                    
                    try
                    {
                        MainForm.LastClamdUse = DateTime.Now;
                        // Scan the file directly (no copy needed!)
                        var (isInfected, result) = clam.ScanAndParseAsync(file).Result;

                        // Blocking on .Result wraps any failure in an AggregateException, which is
                        // why the filter below unwraps it with GetBaseException before testing for
                        // SocketException.
                        if (isInfected)
                        {
                            // The infected count is increased under the same lock that progress
                            // writes read it under. The bag itself is already safe for concurrent
                            // adds.
                            lock (scanLock) { infected++; infectedFiles.Add($"{file}|{result}"); }
                            Log($"INFECTED: {file} - {result}");
                        }
                        else
                        {
                            // Add to cache if clean
                            if (fileSig != null) cache[file] = fileSig;
                        }

                        lock (scanLock)
                        {
                            scanned++;

                            // Update progress less frequently for better performance
                            if (scanned % PROGRESS_UPDATE_INTERVAL == 0 || scanned == files.Count)
                            {
                                WriteProgress(scanned, files.Count, infected, $"Scanning... ({scanned * 100 / files.Count}%)");
                            }
                        }
                    }
                    catch (Exception ex) when (!(ex.GetBaseException() is SocketException))
                    {
                        Log($"Error scanning {file}: {ex.Message}");
                        // A failed file still counts as scanned so the count can reach the total.
                        // It is not counted as infected. An unreachable scanner is not caught here
                        // and ends the run as "error".
                        lock (scanLock) { scanned++; }
                    }
                });

                // Save cache on completion or cancel
                try 
                {
                    // Reached after both completion and cancellation, but not when the loop
                    // throws. Clean results from a run that ends in error are therefore not saved.
                    string jsonCache = JsonConvert.SerializeObject(cache, Formatting.None);
                    File.WriteAllText(cacheFile, jsonCache);
                }
                catch { }

                // Re-checked after the loop, so a cancel file that appears after the last file has
                // finished still marks the run as cancelled.
                if (CheckCancellation())
                {
                    Log($"Scan cancelled: {scanned} scanned, {infected} infected");
                    WriteResult(scanned, infected, infectedFiles.ToList(), "cancelled");
                }
                else
                {
                    Log($"Scan completed: {scanned} scanned, {infected} infected");
                    WriteResult(scanned, infected, infectedFiles.ToList(), "completed");
                }
            }
            catch (Exception ex)
            {
                // Parallel.ForEach throws an AggregateException here. The counts include only the
                // files that finished before the failure.
                Log($"Error in parallel scan: {ex.Message}");
                WriteResult(scanned, infected, infectedFiles.ToList(), "error");
            }
        }

        /// <summary>
        /// Only Manual uses path; Quick and Full ignore it. The list holds full paths in
        /// enumeration order, unsorted.
        /// </summary>
        static List<string> GetFilesToScan(string scanType, string path)
        {
            var files = new List<string>();
            Log($"GetFilesToScan called - Type: {scanType}, Path: {path}");

            if (scanType == "Manual")
            {
                // A single file is added without the 100 MB size limit that directory enumeration
                // applies.
                if (File.Exists(path))
                {
                    files.Add(path);
                    Log($"Single file to scan: {path}");
                }
                else if (Directory.Exists(path))
                {
                    Log($"Scanning directory: {path}");
                    files.AddRange(SafeEnumerateFilesDeep(path));
                }
                else
                {
                    Log($"Invalid path: {path}");
                }

            }
            else if (scanType == "Quick")
            {
                Log("=== QUICK SCAN MODE ===");

                // Scan common user folders
                var usersRoot = @"C:\Users";
                Log($"Looking for user profiles in: {usersRoot}");

                if (!Directory.Exists(usersRoot))
                {
                    Log("ERROR: C:\\Users directory does not exist!");
                    return files;
                }

                // Every directory under C:\Users counts as a user except the four names skipped
                // below, which are compared case-insensitively.
                var userDirs = Directory.GetDirectories(usersRoot);
                Log($"Found {userDirs.Length} directories in C:\\Users");

                // Only scan these high-risk folders for Quick scan
                var quickScanFolders = new[] { "Desktop", "Documents", "Downloads" };
                Log($"Scanning folders: {string.Join(", ", quickScanFolders)}");

                foreach (var userDir in userDirs)
                {
                    var username = Path.GetFileName(userDir);
                    if (username.Equals("Public", StringComparison.OrdinalIgnoreCase) ||
                        username.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                        username.Equals("All Users", StringComparison.OrdinalIgnoreCase) ||
                        username.Equals("Default User", StringComparison.OrdinalIgnoreCase))
                        continue;

                    Log($"Scanning user: {username}");

                    foreach (var folder in quickScanFolders)
                    {
                        var folderPath = Path.Combine(userDir, folder);
                        if (Directory.Exists(folderPath))
                        {
                            try
                            {
                                var filesInFolder = SafeEnumerateFilesDeep(folderPath);
                                files.AddRange(filesInFolder);
                                Log($"Added {filesInFolder.Count} files from {username}\\{folder}");
                            }
                            catch (Exception ex)
                            {
                                Log($"Error scanning {folderPath}: {ex.Message}");
                            }
                        }
                    }
                }

                Log($"Total files for Quick scan: {files.Count}");
            }
            else if (scanType == "Full")
            {
                Log("=== FULL SCAN MODE ===");

                // Full system scan
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Only fixed drives that are ready are walked; removable, network and optical
                    // drives are skipped.
                    if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                    {
                        Log($"Scanning drive: {drive.Name}");
                        var driveRoot = drive.RootDirectory.FullName;
                        // Exclude common system paths handled in SafeEnumerateFilesDeep
                        var excludedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            Path.Combine(driveRoot, @"Windows\WinSxS"),
                            Path.Combine(driveRoot, @"Windows\System32\DriverStore"),
                            Path.Combine(driveRoot, @"$Recycle.Bin"),
                            Path.Combine(driveRoot, @"System Volume Information")
                        };
                        // Exclusions match whole paths only, for example "C:\Windows\WinSxS"
                        // compared case-insensitively. Because an excluded directory is never
                        // expanded, everything below it is skipped as well.
                        files.AddRange(SafeEnumerateFilesDeepWithExclusions(driveRoot, excludedDirs));
                    }
                }

                Log($"Total files for Full scan: {files.Count}");
            }


            return files;
        }

        /// <summary>
        /// Passes an empty set, so nothing is excluded by path.
        /// </summary>
        private static List<string> SafeEnumerateFilesDeep(string root)
        {
            return SafeEnumerateFilesDeepWithExclusions(root, new HashSet<string>());
        }
        /// <summary>
        /// Uses an explicit stack instead of recursion, so deep trees cannot overflow the call
        /// stack and one unreadable directory skips only itself. Subdirectories marked Hidden or
        /// System, and links (ReparsePoint, which can loop), are never entered, but the root is
        /// not checked. The last subdirectory pushed is visited first.
        /// </summary>
        private static List<string> SafeEnumerateFilesDeepWithExclusions(
            string root, HashSet<string> excludedDirs)
        {
            var results = new List<string>();
            var stack = new Stack<string>();
            stack.Push(root);

            while (stack.Count > 0)
            {
                string dir = stack.Pop();

                // Skip excluded system directories
                if (excludedDirs.Contains(dir))
                    continue;

                // If listing fails part-way through, the files and subdirectories already
                // collected from this directory are kept and the rest of it is skipped.
                try
                {
                    // Enumerate FILES only (do NOT recurse here)
                    foreach (var file in Directory.EnumerateFiles(dir))
                    {
                        try
                        {
                            var fi = new FileInfo(file);
                            // The limit is strictly below 104,857,600 bytes, so a file of exactly
                            // 100 MB is left out. Files whose size cannot be read are left out
                            // too.
                            if (fi.Length < 100 * 1024 * 1024) // 100MB limit
                                results.Add(file);
                        }
                        catch { } // Ignore files we can't access
                    }

                    // Now iterate subdirectories manually
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                    {
                        try
                        {
                            var di = new DirectoryInfo(sub);
                            // Skip hidden, system and linked directories
                            if ((di.Attributes & FileAttributes.System) != 0 ||
                                (di.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) != 0)
                                continue;

                            stack.Push(sub);
                        }
                        catch { } // Ignore directories we can't access
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Skip folders we can't access
                }
                catch (PathTooLongException)
                {
                    // Skip paths that are too long
                }
                catch (Exception)
                {
                    // Skip any other errors silently
                }
            }

            return results;
        }

        /// <summary>
        /// Only the marker file's existence matters; its contents are never read. Each worker calls
        /// this once per file, and WaitIfPaused calls it while polling.
        /// </summary>
        static bool CheckCancellation()
        {
            string cancelFile = Path.Combine(ProgressDir, $"{currentSessionId}_cancel.txt");
            return File.Exists(cancelFile);
        }

        /// <summary>
        /// Polls every 500 ms for as long as the pause file exists and no cancel has come.
        /// </summary>
        static void WaitIfPaused()
        {
            string pauseFile = Path.Combine(ProgressDir, $"{currentSessionId}_pause.txt");
            while (File.Exists(pauseFile) && !CheckCancellation())
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Writes one line in the form scanned|total|infected|status|time, for example
        /// "50|120|0|Scanning... (41%)|&lt;time&gt;". Each call replaces the whole file, and write
        /// errors are dropped.
        /// </summary>
        static void WriteProgress(int scanned, int total, int infected, string status)
        {
            try
            {
                string progressFile = Path.Combine(ProgressDir, $"{currentSessionId}_progress.txt");
                string content = $"{scanned}|{total}|{infected}|{status}|{DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                File.WriteAllText(progressFile, content);
            }
            catch { }
        }

        /// <summary>
        /// Writes STATUS, SCANNED, INFECTED and TIMESTAMP lines, then one "path|result" line per
        /// infected file. The bag gives those lines in no fixed order.
        /// </summary>
        static void WriteResult(int scanned, int infected, List<string> infectedFiles, string status)
        {
            try
            {
                string resultFile = Path.Combine(ResultsDir, $"{currentSessionId}_result.txt");
                string content = $"STATUS:{status}\n" +
                                $"SCANNED:{scanned}\n" +
                                $"INFECTED:{infected}\n" +
                                $"TIMESTAMP:{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                                $"INFECTED_FILES:\n" +
                                string.Join("\n", infectedFiles);

                File.WriteAllText(resultFile, content);
                Log($"Result written to: {resultFile}");

                // ALWAYS clean up progress files, regardless of completed or cancelled status
                try
                {
                    // This cleanup runs only after the result file was written. If that write
                    // throws, the progress, pause and cancel files stay in place.
                    string progressFile = Path.Combine(ProgressDir, $"{currentSessionId}_progress.txt");
                    if (File.Exists(progressFile))
                    {
                        File.Delete(progressFile);
                    }

                    string pauseFile = Path.Combine(ProgressDir, $"{currentSessionId}_pause.txt");
                    if (File.Exists(pauseFile))
                    {
                        File.Delete(pauseFile);
                    }

                    string cancelFile = Path.Combine(ProgressDir, $"{currentSessionId}_cancel.txt");
                    if (File.Exists(cancelFile))
                    {
                        File.Delete(cancelFile);
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log($"Error writing result: {ex.Message}");
            }
        }

        /// <summary>
        /// Called from up to eight worker threads at once. Any failure to append drops the line
        /// silently.
        /// </summary>
        static void Log(string msg)
        {
            try
            {
                string logFile = @"C:\DORMEVEL\service_scan.log";
                File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{currentSessionId}] {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// Returns null on a non-zero HRESULT. On success it copies the string out and then frees
        /// the shell-allocated buffer with FreeCoTaskMem.
        /// </summary>
        private static string GetKnownFolder(Guid knownFolderId)
        {
            IntPtr pszPath;
            int hr = SHGetKnownFolderPath(knownFolderId, 0, IntPtr.Zero, out pszPath);
            if (hr != 0) return null;

            string path = System.Runtime.InteropServices.Marshal.PtrToStringUni(pszPath);
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pszPath);
            return path;
        }
    }
}
