/*
 * Updates an installed application from a zip archive whose path arrives as the first command-line
 * argument, running as one fixed sequence: stop the Windows service, close the UI processes, copy
 * the archive's files over the install folder, then start the service and the UI again. Progress
 * goes through Log to a text file that each step appends to. Any exception that escapes a step
 * ends the whole run and is written to a separate error file instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace DORMEVEL.Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // With no arguments this throws before anything is logged, so the only trace is
                // the error file written by the outer catch.
                string zipPath = args[0];
                string targetFolder = @"C:\Program Files\SecureNxG";
                string serviceName = "SecureNxGService";
                string logPath = @"C:\ProgramData\SecureNxG\updater_log.txt";

                Log(logPath, "===== UPDATER START =====");
                Log(logPath, "ZIP: " + zipPath);

                // =====================================
                // STEP 1: STOP SERVICE USING sc
                // =====================================
                Log(logPath, "Stopping service...");

                // WaitForExit only waits for the cmd/sc pair to return, not for the service to
                // finish stopping, hence the polling loop below.
                Process.Start("cmd.exe", $"/c sc stop {serviceName}").WaitForExit();

                // Wait until ServiceWrapper stops
                for (int i = 0; i < 20; i++)
                {
                    // Polls once a second for at most about 20 seconds; if the wrapper process
                    // never disappears nothing is logged and the update goes ahead anyway.
                    var proc = Process.GetProcessesByName("DORMEVEL.ServiceWrapper");

                    if (proc.Length == 0)
                    {
                        Log(logPath, "Service stopped");
                        break;
                    }

                    Thread.Sleep(1000);
                }

                // Extra safety
                Thread.Sleep(1000);

                // =====================================
                // STEP 2: STOP UI APP
                // =====================================
                Log(logPath, "Stopping UI app...");

                // Both spellings are checked because each one is a separate process name to look
                // up.
                string[] uiNames = { "SecureNxG", "Secure NxG" };

                foreach (var name in uiNames)
                {
                    var procs = Process.GetProcessesByName(name);

                    foreach (var p in procs)
                    {
                        try
                        {
                            Log(logPath, "Killing: " + p.ProcessName);

                            // Asks the window to close first, and only kills the process after 2
                            // seconds without an exit, so a failure on one process is logged and
                            // the loop moves on to the rest.
                            p.CloseMainWindow();

                            if (!p.WaitForExit(2000))
                            {
                                p.Kill();
                                p.WaitForExit();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(logPath, "Kill error: " + ex.Message);
                        }
                    }
                }

                // IMPORTANT: wait after killing UI
                Thread.Sleep(1000);

                // =====================================
                // STEP 3: EXTRACT ZIP
                // =====================================
                Log(logPath, "Extracting update...");

                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries have an empty Name, so only file entries are
                        // extracted.
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            // Only the file name is kept, so "bin/a.dll" is written as
                            // targetFolder\a.dll, and a later entry with the same name overwrites
                            // an earlier one.
                            string fileName = Path.GetFileName(entry.FullName);
                            string destFile = Path.Combine(targetFolder, fileName);

                            bool success = false;
                            string error = null;

                            // Up to five attempts, each failure followed by a 1-second wait,
                            // giving files still held by exiting processes time to be released; a
                            // file costs at most about 5 seconds.
                            for (int i = 0; i < 5; i++)
                            {
                                try
                                {
                                    entry.ExtractToFile(destFile, true);
                                    success = true;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    error = ex.Message;
                                    Thread.Sleep(1000);
                                }
                            }

                            if (!success)
                            {
                                Log(logPath, "❌ Failed to extract: " + fileName + " (" + error + ")");
                                // A file that keeps failing is skipped, so the other entries are
                                // still extracted.
                                continue;
                            }

                            Log(logPath, "Updated: " + fileName);
                        }
                    }
                }

                Log(logPath, "Extraction complete");
                // =====================================
                // STEP 4: START SERVICE
                // =====================================
                Log(logPath, "Starting service...");

                // Not awaited; the fixed 3-second sleep below is the only wait before the UI is
                // launched.
                Process.Start("cmd.exe", $"/c sc start {serviceName}");

                // allow service to boot and core process to spawn
                Thread.Sleep(3000);

                // =====================================
                // STEP 5: START UI APP
                // =====================================
                string uiPath = Path.Combine(targetFolder, "Secure NxG.exe");
                if (File.Exists(uiPath))
                {
                    Log(logPath, "Starting UI app via  cmd...");

                    // In cmd's start command the empty quoted argument is the window title, so the
                    // quoted path that follows is run as the program.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c start \"\" \"" + uiPath + "\"",
                        WorkingDirectory = targetFolder,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                else
                {
                    Log(logPath, "❌ UI EXE not found");
                }

                Log(logPath, "===== UPDATE COMPLETE =====");
            }
            catch (Exception ex)
            {
                File.WriteAllText(@"C:\ProgramData\SecureNxG\updater_error.txt", ex.ToString());
            }
        }

        /// <summary>
        /// Failures such as a missing folder or a locked file are swallowed, so logging can never
        /// stop the update.
        /// </summary>
        static void Log(string path, string msg)
        {
            try
            {
                File.AppendAllText(path, DateTime.Now + " : " + msg + Environment.NewLine);
            }
            catch { }
        }
    }
}
