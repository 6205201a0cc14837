/*
 * Runs a scan screen that talks to a separate scanning service only through files under
 * C:\ProgramData\DORMEVEL: a command file starts a scan, a per-session progress file is polled,
 * and a result file ends it. SendScanRequest writes the command and starts a thread-pool timer
 * that runs MonitorScanProgress every 200 ms. When the result file appears, the timer is taken
 * down and ProcessScanResult parses the file off the UI thread, marshals UpdateUIWithResults onto
 * the UI thread and posts a summary to the server. Pause, resume and cancel write or delete marker
 * files named by the same session id, so currentSessionId must be set before any of them is used.
 * MainForm.IsScanRunning is the shared flag that blocks a second scan until a result or a cancel
 * clears it. The rest builds the layout in code and offers quarantine, delete, open and copy
 * actions on the files listed as infected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using EltavikAV.Win;
using DORMEVEL.WinForms.Editable;
using DORMEVEL.WinForms.Helper;

namespace DORMEVEL.WinForms
{
    /// <summary>
    /// User control that runs one scan session at a time. The scanMode given at construction
    /// decides whether the scan starts on its own or waits for the user to pick a file or folder.
    /// </summary>
    public class frmScan : BaseUserControl
    {
        private System.ComponentModel.IContainer components;
        private Panel panelScan;
        private DORMEVEL.WinForms.Editable.RoundedPanel pnlprogress, pnlbrowse, pnlmessagebox1, pnlmessagebox2;
        private Panel pnlmessagebox;
        private Label lblDescrip;
        private Label lblHead;
        private TextBox txtPath;
        private Button btnBrowse;
        private Button btnScanFile;
        private Button btnCreateEicar;
        private Button btnScanFolder;
        private Label lblHeaderTitle;
        private Label lblHeaderDesc;
        private Label lblNextScan;
        private Button btnAcknowledge;
        private Label lblScanSummary;
        private Label lblScanCount;
        private Label lblThreatHeader;
        private Label lblStatusRemarks;
        private Label lblStatusRemarks1;
        private RichTextBox fastScanLabel;
        private ProgressBar progressBar;
        private Label lblThreatsFixed;
        private Label lblItemsScanned;
        private Label lblStatusBanner;
        private ListBox lstInfectedFiles;
        private DORMEVEL.WinForms.Editable.RoundButton btnCancelScan;
        private DORMEVEL.WinForms.Editable.RoundButton btnNotifyWhenDone;
        private DORMEVEL.WinForms.Editable.RoundButton btnpauseresume;
        private RoundedRadioButton chkFastScan;
        private DORMEVEL.WinForms.Editable.SuccessIcon check;
        /// <summary>
        /// Written only by chkFastScan_CheckedChanged on the UI thread. It is declared volatile, so
        /// a read from any thread sees the latest write.
        /// </summary>
        private volatile bool useFastScan;
        /// <summary>
        /// Replaced by a new instance on every quarantine request.
        /// </summary>
        private RealtimeGuard _realtimeGuard;

        /// <summary>
        /// Server event id for this control. While it is 0, SendScanRequest creates an event in the
        /// background. UpdateUIWithResults logs DONE only when the value is above 0.
        /// </summary>
        public int EventId { get; set; }

        /// <summary>
        /// Shares its location with the check icon. ResetUIForScan shows the ring and hides the
        /// icon, and UpdateUIWithResults does the reverse.
        /// </summary>
        private CircularProgressBar.CircularProgressBar circularProgress;
        /// <summary>
        /// Raised on the UI thread from UpdateUIWithResults for every outcome, before the result
        /// dialog opens.
        /// </summary>
        public event Action ScanCompleted;

        /// <summary>
        /// DateTime.Now.Ticks at request time, stored as text. It names every command, progress,
        /// result, pause and cancel file for the scan, tags each log line, and is parsed back into
        /// StartedAt when the scan is saved.
        /// </summary>
        private string currentSessionId;
        /// <summary>
        /// These three folders hold the exchange with the service: command files go in commandDir,
        /// while progress, pause and cancel files share progressDir, and results come back in
        /// resultsDir.
        /// </summary>
        private readonly string commandDir = @"C:\ProgramData\DORMEVEL\commands";
        private readonly string progressDir = @"C:\ProgramData\DORMEVEL\progress";
        private readonly string resultsDir = @"C:\ProgramData\DORMEVEL\results";
        /// <summary>
        /// Polling timer. It is null when no scan is being watched. MonitorScanProgress swaps it
        /// out atomically so that only one tick handles a result.
        /// </summary>
        private System.Threading.Timer progressMonitor;
        private string scanMode = "";
        /// <summary>
        /// Set by the pause button. While it is true, progress ticks still update the counts but
        /// leave the Paused banner in place.
        /// </summary>
        private bool isPaused = false;
        /// <summary>
        /// Counts ticks since the current request and is reset for each scan. It limits logging to
        /// every 4th tick and holds back the 'Initializing' banner until more than 20 ticks have
        /// passed.
        /// </summary>
        private int monitorCallCount = 0;
        /// <summary>
        /// Together with the next two fields, holds the latest known figures, so a cancel can show
        /// partial totals without a result file.
        /// </summary>
        private int lastScannedCount = 0;
        private int lastInfectedCount = 0;
        /// <summary>
        /// Entries are either a bare path or 'path|threat name', as read from the result file.
        /// </summary>
        private List<string> lastInfectedFiles = new List<string>();
        private int leftX = 20;
        private int rightX = 450;

        /// <summary>
        /// scanMode selects the mode: "Manual", "Quick" or "Full". Only Quick and Full start on their
        /// own. Manual waits for the folder or file buttons.
        /// </summary>
        public frmScan(string scanMode)
        {
            this.scanMode = scanMode;
            InitializeComponent();

            // Failures here are ignored. If a folder is missing later, the command-file write in
            // SendScanRequest fails inside its own catch, which shows an error and clears the
            // running flag.
            try
            {
                Directory.CreateDirectory(commandDir);
                Directory.CreateDirectory(progressDir);
                Directory.CreateDirectory(resultsDir);
                Directory.CreateDirectory(@"C:\DORMEVEL");
            }
            catch { }

            // Manual mode has no threat list when the screen opens, so the left message panel
            // takes the full 770 px width of pnlmessagebox and the labels get 730 px.
            if (scanMode == "Manual")
            {
                pnlmessagebox1.Width = pnlmessagebox.Width;
                pnlmessagebox2.Visible = false;

                // Reposition header controls
                lblStatusBanner.AutoSize = false;
                lblStatusBanner.Width = pnlmessagebox.Width - 40;
                lblStatusBanner.Height = 60;
                lblStatusRemarks.Width = pnlmessagebox.Width - 40;

                // Manual Scan layout
                lblStatusBanner.Text = "System Status: Ready to Scan";
                lblStatusRemarks.Text = "Click 'Scan Folder' or 'Scan File' above to choose a target and start checking your files.";
                lblStatusRemarks.Visible = true; // Keep it visible so control area isn't empty
            }
            else
            {
                lblStatusBanner.Text = "System Status: Ready to Scan";
                lblStatusRemarks.Text = "Select a scan type above to check your system for threats.";
                lblStatusRemarks.Visible = true;
            }

            // Padding is set for every mode before the non-Manual branch adds its title labels to
            // this bar.
            pnlbrowse.Padding = new Padding(5);

            // Quick and Full have no target to pick, so the path box and both pick buttons are
            // hidden and replaced by a title and a description. lblHead and lblDescrip are created
            // only here, so they stay null in Manual mode.
            if (scanMode != "Manual")
            {
                // Hide folder button and textbox
                txtPath.Visible = false;
                btnBrowse.Visible = false;
                btnScanFile.Visible = false;

                // Placed at x 20 with the description at x 200, both on the WhiteSmoke background
                // inside the top bar.
                lblHead = new Label
                {
                    Text = "",
                    Font = new Font("Segoe UI Semibold", 24F, FontStyle.Bold),
                    Location = new Point(20, 5),
                    BackColor = Color.WhiteSmoke,
                    AutoSize = true
                };

                lblDescrip = new Label
                {
                    Text = "",
                    Font = new Font("Segoe UI", 14F),
                    Location = new Point(200, 5),
                    BackColor = Color.WhiteSmoke,
                    AutoSize = false,
                    Size = new Size(800, 60)
                };

                pnlbrowse.Controls.AddRange(new Control[] { lblHead, lblDescrip });

                // Any other non-Manual value leaves both labels empty.
                if (scanMode == "Full")
                {
                    lblHead.Text = "Full Scan";
                    lblDescrip.Text = "Complete scan of all drives. This may take 30+ minutes.";
                }
                else if (scanMode == "Quick")
                {
                    lblHead.Text = "Quick Scan";
                    lblDescrip.Text = "Fast scan of common locations. Takes 5-10 minutes.";
                }
            }
        }

        /// <summary>
        /// Quick and Full send an empty path because no target is chosen on this screen. Manual, or
        /// any other mode, sends nothing here; manual scans start from btnBrowse_Click or
        /// btnScanFile_Click instead.
        /// </summary>
        public void StartScan()
        {
            // Trigger scan directly based on requested type
            if (scanMode == "Quick")
            {
                SendScanRequest("Quick", "");
            }
            else if (scanMode == "Full")
            {
                SendScanRequest("Full", "");
            }
        }

        /// <summary>
        /// Async void override. For Quick and Full, 800 ms in total (300 ms, then 500 ms more) pass
        /// between load and StartScan. In every mode, the cancel and pause buttons are hidden after
        /// the first delay.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            await Task.Delay(300);

            // These buttons stay hidden until scan actually starts
            btnCancelScan.Visible = false;
            btnpauseresume.Visible = false;

            // Auto-start scan for Quick and Full
            if (scanMode == "Quick" || scanMode == "Full")
            {
                // Only the automatic modes reach StartScan. Manual stays on the ready screen until
                // a target is picked.
                await Task.Delay(500); // Small delay to ensure UI is fully loaded
                StartScan();
            }
        }

        /// <summary>
        /// Picking a folder starts the scan at once, and cancelling the dialog changes nothing.
        /// txtPath keeps the choice, so btnCreateEicar_Click can drop its test file into the same
        /// folder.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select a folder to scan";
                dlg.ShowNewFolderButton = false;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txtPath.Text = dlg.SelectedPath;
                    SendScanRequest("Manual", dlg.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Same flow as the folder button, with a single file as the Manual target. For a file
        /// path, btnCreateEicar_Click later uses its parent folder.
        /// </summary>
        private void btnScanFile_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Select a file to scan";
                dlg.Filter = "All Files (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txtPath.Text = dlg.FileName;
                    SendScanRequest("Manual", dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Async void, so every failure has to be handled inside. The catch clears the running
        /// flag, so a failed start does not block later scans.
        /// </summary>
        private async void SendScanRequest(string scanType, string path)
        {
            try
            {
                // Check if a scan is already running
                if (MainForm.IsScanRunning)
                {
                    // A request made while any scan is running is dropped silently, with no
                    // message and no change to the screen.
                    return;
                }

                // Set before the first await, so a second click that arrives while this method is
                // paused already finds it true.
                MainForm.IsScanRunning = true;

                MainForm.LastClamdUse = DateTime.Now;

                // Generate unique session ID
                currentSessionId = DateTime.Now.Ticks.ToString();
                // The session id above comes from DateTime.Now.Ticks, so each request gets a new
                // one and SaveScanToServer can turn it back into the start time. The tick counter
                // restarts so that throttled logging and the 'Initializing' delay count from this
                // scan.
                monitorCallCount = 0;

                LogToFile($"=== UI: STARTING SCAN REQUEST ===");
                LogToFile($"Session ID: {currentSessionId}");
                LogToFile($"Scan Type: {scanType}");
                LogToFile($"Path: {path}");

                // Fire-and-forget. EventId is filled in whenever the API answers, and a failure
                // leaves it at 0, which later skips the DONE log. Because the event is created
                // only while EventId is 0, later scans on the same control reuse the first event
                // id.
                if (EventId == 0)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var id = await EventLogger.CreateEventAPI(
                                Program.ClientId, "SCAN", "PROCESSING",
                                scanType + " Scan started manually"
                            );
                            EventId = id;
                        }
                        catch { }
                    });
                }

                // Write command file
                string cmdFile = Path.Combine(commandDir, $"scan_{currentSessionId}.txt");
                // Three lines: session id, scan type, and target path (empty for Quick and Full).
                // The file is named by the session id, so requests never overwrite each other.
                File.WriteAllText(cmdFile, $"{currentSessionId}\n{scanType}\n{path}");
                LogToFile($"Command file written: {cmdFile}");

                // Reset UI
                if (this.InvokeRequired)
                {
                    // ResetUIForScan touches controls, so it always runs on the UI thread, and it
                    // finishes before the timer below exists.
                    this.Invoke(new Action(() => ResetUIForScan()));
                }
                else
                {
                    ResetUIForScan();
                }

                // Start progress monitoring
                await Task.Delay(200); // Wait before starting monitor
                // The first tick fires after 100 ms, then one every 200 ms on thread-pool threads.
                // Polling continues until a result is found, the user cancels, or
                // UpdateUIWithResults disposes the timer.
                progressMonitor = new System.Threading.Timer(MonitorScanProgress, null, 100, 200);
                LogToFile("Progress monitor started");
            }
            catch (Exception ex)
            {
                MainForm.IsScanRunning = false;
                LogToFile($"ERROR in SendScanRequest: {ex}");
                MessageBox.Show($"Failed to start scan: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Puts the screen into its scanning state and clears the previous scan's figures.
        /// SendScanRequest calls it before creating the timer, so no tick sees stale values.
        /// </summary>
        private void ResetUIForScan()
        {
            // Ensure panels and labels have correct starting widths/positions
            pnlmessagebox1.Width = pnlmessagebox.Width;
            pnlmessagebox2.Visible = false;
            btnAcknowledge.Visible = false; // Ensure Got it button is hidden during scan
            lblNextScan.Visible = false;    // Ensure Next scan label is hidden during scan

            // Reset positions and widths for central column
            lblStatusBanner.AutoSize = false;
            lblStatusBanner.Width = pnlmessagebox1.Width - 40;
            lblStatusBanner.Height = 60;
            lblStatusRemarks.Width = pnlmessagebox1.Width - 40;
            lblStatusRemarks1.Width = pnlmessagebox1.Width - 40;
            fastScanLabel.Width = pnlmessagebox1.Width - 40;

            // With these cleared, a cancel before the first progress tick reports zeros instead of
            // the previous scan's totals.
            lastScannedCount = 0;
            lastInfectedCount = 0;
            lastInfectedFiles.Clear();
            lstInfectedFiles.Items.Clear();

            lstInfectedFiles.Visible = false;
            lblThreatHeader.Visible = false;

            // The ring and the check icon sit on the same spot (50,35), so only one is made
            // visible at a time.
            circularProgress.Visible = true;
            circularProgress.Value = 0;
            circularProgress.Text = "0%";
            check.Visible = false;

            btnCancelScan.Visible = true; // Visibility is controlled here
            btnpauseresume.Visible = true;
            // The pause state restarts for every scan, so the button always begins as Pause.
            btnpauseresume.Text = "⏸️ Pause";
            isPaused = false;

            lblItemsScanned.Text = $"0\n/ 0 Items";
            lblThreatsFixed.Text = $"0 Threats";

            lblStatusBanner.Text = "🛡️ Scanning your PC for threats...";
            lblStatusBanner.ForeColor = Color.FromArgb(37, 99, 235);
            lblStatusRemarks.Text = "We are checking your system files and active processes. This may take a few minutes.";
            lblStatusRemarks.ForeColor = Color.FromArgb(71, 85, 105);
            lblStatusRemarks.Visible = true;
        }



        /// <summary>
        /// Timer callback on a thread-pool thread. A result file ends polling. Otherwise the
        /// progress file, shaped 'scanned|total|infected|currentFile', drives the ring and
        /// counters. Ticks can overlap when one takes longer than the 200 ms period, which is why
        /// the result path claims the timer atomically.
        /// </summary>
        private async void MonitorScanProgress(object state)
        {
            monitorCallCount++;
            try
            {
                // Both file names come from currentSessionId, so it must be set before the timer
                // starts.
                string progressFile = Path.Combine(progressDir, $"{currentSessionId}_progress.txt");
                string resultFile = Path.Combine(resultsDir, $"{currentSessionId}_result.txt");

                // Reduce dense logging: only log every 4th check unless something happens
                bool shouldLog = (monitorCallCount % 4 == 0);

                // Ticks 4, 8 and 12 log here, for example, while ticks 1 to 3 do not.
                if (shouldLog)
                {
                    LogToFile($"[Monitor #{monitorCallCount}] " +
                        $"progress={File.Exists(progressFile)} " +
                        $"result={File.Exists(resultFile)}");
                }

                // Check if completed
                if (File.Exists(resultFile))
                {
                    // Only the tick that takes the monitor goes on, so overlapping ticks process
                    // the result once.
                    var monitor = System.Threading.Interlocked.Exchange(ref progressMonitor, null);
                    if (monitor == null) return;
                    LogToFile("*** RESULT FILE FOUND ***");
                    // A result found in a tick takes priority over any progress file for the same
                    // tick.
                    monitor.Dispose();

                    // The sleep blocks only this pool thread, giving the service time to close the
                    // file. ProcessScanResult still retries if the file is locked.
                    System.Threading.Thread.Sleep(300); // Wait for file to be released

                    // Process results in background to avoid blocking UI
                    _ = Task.Run(() => ProcessScanResult(resultFile));
                    // The progress file is no longer read once the result path has been taken.
                    return;
                }

                // Check for progress
                if (File.Exists(progressFile))
                {
                    try
                    {
                        // Read whole and trimmed, so a trailing newline from the service does not
                        // reach the last field.
                        string content = File.ReadAllText(progressFile).Trim();
                        if (shouldLog)
                        {
                            LogToFile($"Progress: {content}");
                        }

                        string[] parts = content.Split('|');
                        // With fewer than four fields, or a count that is not a number, the tick
                        // returns and the screen keeps its previous values.
                        if (parts.Length >= 4)
                        {
                            if (!int.TryParse(parts[0], out int scanned))
                                return;
                            if (!int.TryParse(parts[1], out int total))
                                return;
                            if (!int.TryParse(parts[2], out int infected))
                                return;
                            // The current file name is taken from the fourth field. A path that
                            // itself contains '|' is cut at that point.
                            string currentFile = parts[3];

                            // Stored even before the UI update, so a cancel shows the figures from
                            // the last tick that parsed.
                            lastScannedCount = scanned;
                            lastInfectedCount = infected;

                            // Capped at 99, so 100% never appears from progress alone. With a
                            // total, 450 of 1000 gives 45. With a total of 0, the scanned count is
                            // divided by 200 as a rough estimate: 5000 files shows 25, and 19800
                            // or more shows 99.
                            int percent = total > 0
                                ? Math.Min(99, (scanned * 100) / total)
                                : Math.Min(99, scanned / 200); // Fallback progress estimation

                            // CRITICAL: Update UI on main thread
                            if (this.InvokeRequired)
                            {
                                // Applied only through Invoke. On this pool thread InvokeRequired
                                // is true once the control has a handle, and Invoke holds the tick
                                // until the UI thread has run the update.
                                this.Invoke(new Action(() =>
                                {
                                    circularProgress.Value = percent;
                                    circularProgress.Text = percent + "%";
                                    lblItemsScanned.Text = $"{scanned}\nItems scanned";
                                    lblThreatsFixed.Text = $"{infected} Threats";
                                    // When paused, the counts still move, but this return keeps
                                    // the 'Paused' banner set by btnpauseresume_Click.
                                    if (isPaused) return;
                                    lblStatusBanner.Text = "🛡️ Scanning your PC for threats...";
                                    lblStatusBanner.ForeColor = Color.FromArgb(37, 99, 235);
                                }));
                            }
                        }
                    }
                    catch (IOException)
                    {
                        // File locked, try again next tick
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Other read or parse errors are logged, and polling goes on with the next
                        // tick. A locked file (IOException) just waits for the next tick without
                        // logging.
                        LogToFile($"Error reading progress: {ex.Message}");
                    }
                }
                else
                {
                    // No progress file yet - show waiting
                    if (monitorCallCount > 20 && this.InvokeRequired)
                    {
                        // More than 20 ticks means about 4.1 s after the start (100 ms, then 200
                        // ms per tick) with no progress file yet.
                        this.Invoke(new Action(() =>
                        {
                            lblStatusBanner.Text = "🛡️ Initializing file checks...";
                            lblStatusBanner.ForeColor = Color.FromArgb(37, 99, 235);
                            lblStatusRemarks.Text = "Please wait while we prepare the scanning engine.";
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFile($"ERROR in MonitorScanProgress: {ex}");
            }
        }

        /// <summary>
        /// Runs on a pool thread. Expects STATUS, SCANNED and INFECTED lines written as 'KEY:
        /// value', then an 'INFECTED_FILES:' header followed by one entry per line, each either a
        /// path or 'path|threat name'. Shows the outcome on the UI thread, starts the server
        /// upload, and deletes the file.
        /// </summary>
        private void ProcessScanResult(string resultFile)
        {
            try
            {
                LogToFile($"Processing result file: {resultFile}");

                string content = null;
                // Each failed read waits 200 ms, so the method gives up after at most five tries,
                // about 1 s, with content still null.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        content = File.ReadAllText(resultFile);
                        break;
                    }
                    catch (IOException)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }

                // An empty file is treated the same as an unreadable one. The monitor starts again,
                // so a later tick reads the file once the service has written it.
                if (string.IsNullOrEmpty(content))
                {
                    LogToFile("ERROR: Failed to read result file after 5 attempts");
                    // A new timer is needed because MonitorScanProgress has already nulled and
                    // disposed the old one. The result file is still there, so the next tick takes
                    // the result path again.
                    progressMonitor = new System.Threading.Timer(MonitorScanProgress, null, 200, 200);
                    return;
                }

                LogToFile($"Result content ({content.Length} chars):");
                LogToFile(content);

                // Splitting on both '\n' and '\r' and dropping empty entries handles '\r\n'
                // endings without producing blank lines.
                string[] lines = content.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                var data = new Dictionary<string, string>();

                foreach (var line in lines)
                {
                    // Splits at the first colon only: 'STATUS: completed' gives key STATUS and
                    // value 'completed', and a value that contains colons stays whole. List
                    // entries whose paths contain a colon also land in the dictionary, but only
                    // STATUS, SCANNED and INFECTED are read from it.
                    if (line.Contains(":") && !line.StartsWith("INFECTED_FILES"))
                    {
                        var parts = line.Split(new[] { ':' }, 2);
                        if (parts.Length == 2)
                        {
                            data[parts[0].Trim()] = parts[1].Trim();
                        }
                    }
                }

                // Missing keys fall back to 'unknown' and 0. A SCANNED or INFECTED value that is
                // not a number throws into the outer catch, so the screen is not updated and the
                // file is not deleted.
                string status = data.ContainsKey("STATUS") ? data["STATUS"] : "unknown";
                int scanned = data.ContainsKey("SCANNED") ? int.Parse(data["SCANNED"]) : 0;
                int infected = data.ContainsKey("INFECTED") ? int.Parse(data["INFECTED"]) : 0;

                LogToFile($"Parsed results: status={status}, scanned={scanned}, infected={infected}");

                var infectedFiles = new List<string>();
                // Every non-blank line after the 'INFECTED_FILES:' header counts as an entry, so
                // that header has to be the last section of the file.
                bool inList = false;
                foreach (var line in lines)
                {
                    if (line.Trim() == "INFECTED_FILES:")
                    {
                        inList = true;
                        continue;
                    }
                    if (inList && !string.IsNullOrWhiteSpace(line))
                    {
                        infectedFiles.Add(line.Trim());
                    }
                }

                // Recorded in the shared fields that the cancel path reads.
                lastScannedCount = scanned;
                lastInfectedCount = infected;
                lastInfectedFiles = infectedFiles;

                LogToFile($"Found {infectedFiles.Count} infected files");

                // Update UI on main thread
                if (this.InvokeRequired)
                {
                    // Invoke waits for UpdateUIWithResults to finish, including its modal dialog.
                    // The server upload and the file delete below therefore run only after the
                    // user closes that dialog.
                    try
                    {
                        this.Invoke(new Action(() =>
                        {
                            UpdateUIWithResults(status, scanned, infected, infectedFiles);
                        }));
                    }
                    catch (Exception invokeEx)
                    {
                        LogToFile($"Error invoking UpdateUIWithResults: {invokeEx}");
                    }
                }
                else
                {
                    UpdateUIWithResults(status, scanned, infected, infectedFiles);
                }

                // Save to server in background
                _ = Task.Run(() => SaveScanToServer(scanned, infected, infectedFiles, status));

                // Clean up
                try
                {
                    // The upload above runs fire-and-forget, so the file is deleted without
                    // waiting for it. A failure to delete is only logged.
                    File.Delete(resultFile);
                    LogToFile("Result file deleted");
                }
                catch (Exception ex)
                {
                    LogToFile($"Could not delete result file: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                LogToFile($"ERROR in ProcessScanResult: {ex}");
            }
        }

        /// <summary>
        /// Builds a JSON summary and POSTs it to 'api/client/save-scan', appended straight onto
        /// Program.GetApiHost(), so the host string has to end in '/'. Any failure, including a
        /// non-success status, is only logged. A new HttpClient is created and disposed for each
        /// call.
        /// </summary>
        private async Task SaveScanToServer(int scanned, int infected, List<string> infectedFiles, string status)
        {
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    // An entry 'path|threat' becomes a path and a threat name. A bare path gets
                    // the threat name 'Malware'. Category, risk, action and method are the same
                    // fixed strings for every threat.
                    var threatsWithStatus = infectedFiles.Select(f =>
                    {
                        var parts = f.Split('|');
                        string path = parts[0];
                        string threatName = parts.Length > 1 ? parts[1] : "Malware";

                        return new
                        {
                            FilePath = path,
                            FileName = Path.GetFileName(path),
                            ThreatName = threatName,
                            ThreatCategory = "Virus",
                            RiskLevel = "High",
                            ActionTaken = "Quarantined",
                            DetectionMethod = "Detected",
                            DetectedBy = Environment.UserName,
                            DetectedAt = DateTime.Now
                        };
                    }).ToList();

                    // Threats carries only the paths, while DetailedThreats carries the full
                    // records, both in the same order.
                    var scanData = new
                    {
                        ClientId = Program.ClientId,
                        SessionId = currentSessionId,
                        ScanType = scanMode,  // Use actual scan type (Quick/Full/Manual)
                        FilesScanned = scanned,
                        ThreatsFound = infected,
                        Status = status,
                        StartedAt = new DateTime(long.Parse(currentSessionId)), // the session id is the start time in ticks
                        Threats = threatsWithStatus.Select(t => t.FilePath).ToList(),
                        DetailedThreats = threatsWithStatus
                    };

                    // Serialized with Newtonsoft.Json and sent as UTF-8 application/json. The
                    // anonymous property names become the JSON keys.
                    var content = new System.Net.Http.StringContent(
                        Newtonsoft.Json.JsonConvert.SerializeObject(scanData),
                        System.Text.Encoding.UTF8,
                        "application/json");

                    var response = await client.PostAsync(
                        $"{Program.GetApiHost()}api/client/save-scan", content);

                    // Only the HTTP status is checked. The response body is not read.
                    if (response.IsSuccessStatusCode)
                    {
                        LogToFile("✅ Scan saved to server");
                    }
                    else
                    {
                        LogToFile("❌ Failed to save scan");
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFile($"ERROR saving scan: {ex.Message}");
            }
        }

        /// <summary>
        /// Must run on the UI thread. Every status clears the global running flag; "completed",
        /// "cancelled" and "error" also log DONE. Only "completed" and "cancelled" get their own
        /// styling; any other status, including "unknown", takes the error branch. The monitor is
        /// stopped here as well, because the cancel path calls this directly.
        /// </summary>
        private void UpdateUIWithResults(string status, int scanned, int infected,
            List<string> infectedFiles)
        {
            try
            {
                // Cleared before anything else, so an exception later in this method cannot leave
                // a new scan blocked.
                MainForm.IsScanRunning = false;
                if (status == "completed" || status == "cancelled" || status == "error")
                {
                    if (EventId > 0)
                        EventLogger.LogEventAPI(
                            EventId, "SCAN", "DONE", "Scan " + status
                        );
                }
                LogToFile("Updating UI with final results");

                // Stop monitoring
                progressMonitor?.Dispose();
                progressMonitor = null;

                // The ring, scan controls and fast-scan option are hidden for every outcome.
                // ResetUIForScan shows the ring and scan buttons again for the next scan.
                circularProgress.Visible = false;
                btnCancelScan.Visible = false;
                btnpauseresume.Visible = false;
                chkFastScan.Visible = false;

                lblStatusRemarks1.Visible = false;

                // Update scan count
                string formattedCount = scanned.ToString("N0");

                // The check icon is reused for every outcome, and only its ring colour changes.
                // Completed is red when infected > 0 and green otherwise. Cancelled is amber, and
                // anything else is red. The counts in the text are formatted with N0, so 1234567
                // shows as '1,234,567' under en-US.
                if (status == "completed")
                {
                    check.Visible = true;
                    check.TickStyle = SuccessIcon.CheckmarkStyle.SharpAngle;
                    check.CheckmarkColor = Color.White;
                    check.OuterCircleColor = infected > 0 ? Color.FromArgb(239, 68, 68) : Color.FromArgb(34, 197, 94);

                    lblThreatsFixed.Text = infected > 0 ? "Threats detected!" : "Scan's done";
                    lblThreatsFixed.ForeColor = infected > 0 ? Color.FromArgb(239, 68, 68) : Color.FromArgb(30, 41, 59);

                    lblStatusBanner.Text = infected > 0 ? "Threats found — action required!" : "No threats found — you're protected!";
                    lblStatusBanner.ForeColor = infected > 0 ? Color.FromArgb(239, 68, 68) : Color.FromArgb(30, 41, 59);
                    lblStatusRemarks.Text = "We'll keep protecting you with real-time scans every time you use a file and with regular scheduled scans.";
                }
                else if (status == "cancelled")
                {
                    check.Visible = true;
                    check.TickStyle = SuccessIcon.CheckmarkStyle.SharpAngle;
                    check.CheckmarkColor = Color.White;
                    check.OuterCircleColor = Color.FromArgb(245, 158, 11);

                    lblThreatsFixed.Text = "Scan cancelled";
                    lblThreatsFixed.ForeColor = Color.FromArgb(245, 158, 11);
                    lblStatusBanner.Text = "Scan was cancelled";
                    lblStatusBanner.ForeColor = Color.FromArgb(245, 158, 11);
                    lblStatusRemarks.Text = "You cancelled the scan before it finished. Run a new scan to ensure your system is clean.";
                }
                else // error
                {
                    check.Visible = true;
                    check.TickStyle = SuccessIcon.CheckmarkStyle.SharpAngle;
                    check.CheckmarkColor = Color.White;
                    check.OuterCircleColor = Color.FromArgb(239, 68, 68);

                    lblThreatsFixed.Text = "Scan error";
                    lblThreatsFixed.ForeColor = Color.FromArgb(239, 68, 68);
                    lblStatusBanner.Text = "An error occurred";
                    lblStatusBanner.ForeColor = Color.FromArgb(239, 68, 68);
                    lblStatusRemarks.Text = "The scan was interrupted by a system error. Please check your antivirus logs.";
                }

                // Item Count Footer
                lblItemsScanned.Text = $"{formattedCount} Items scanned";
                // The font is replaced because the count now fits on one line instead of the two
                // lines used while scanning.
                lblItemsScanned.Font = new Font("Segoe UI", 12F, FontStyle.Bold);

                // --- NEXT SCAN CALCULATION ---
                DateTime today = DateTime.Today;
                // Days until the next Sunday: (7 − day number) mod 7. A Wednesday (3) gives 4. A
                // Sunday (0) gives 0, which the next line pushes a full week ahead, so the label
                // never shows today.
                DateTime nextSunday = today.AddDays(((int)DateTime.Today.DayOfWeek * -1 + 7) % 7);
                if (nextSunday == today) nextSunday = nextSunday.AddDays(7);

                // 3:00 AM on that Sunday, written with the current culture's day and month names.
                DateTime nextSunday3am = nextSunday.AddHours(3);
                string nextScanText = nextSunday3am.ToString("dddd, MMMM d 'at' h:mm tt");

                lblNextScan.Text = $"🕒 Next scheduled scan: {nextScanText}";
                lblNextScan.Visible = true;

                // --- GOT IT BUTTON ---
                btnAcknowledge.Visible = true;
                // Size, position and style are set again on every result. The 160x38 size replaces
                // the 100x35 set in CreateScanPanel.
                btnAcknowledge.Size = new Size(160, 38);
                btnAcknowledge.Location = new Point(20, 220);
                btnAcknowledge.FlatStyle = FlatStyle.Flat;
                btnAcknowledge.BackColor = Color.FromArgb(37, 99, 235);
                btnAcknowledge.ForeColor = Color.White;
                btnAcknowledge.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold);

                // Threats narrow the left panel to 345 px, so pnlmessagebox2 at x 360 shows beside
                // it with a 15 px gap. Without threats, the left panel takes the full 770 px.
                if (infectedFiles.Count > 0)
                {
                    pnlmessagebox1.Width = 345;
                    pnlmessagebox2.Visible = true;
                    lblThreatHeader.Visible = true;
                    lstInfectedFiles.Visible = true;

                    lstInfectedFiles.Items.Clear();

                    foreach (var f in infectedFiles)
                    {
                        // Only the path part is listed, so the context-menu actions receive a
                        // plain file path.
                        string displayPath = f.Contains("|") ? f.Split('|')[0] : f;
                        lstInfectedFiles.Items.Add(displayPath);
                    }
                }
                else
                {
                    // Hides a threat panel left over from an earlier scan on the same control.
                    pnlmessagebox1.Width = pnlmessagebox.Width;
                    pnlmessagebox2.Visible = false;
                }

                lblStatusBanner.AutoSize = false;
                // Label widths follow the panel: 345 − 40 = 305 px with threats, or 730 px
                // without.
                lblStatusBanner.Width = pnlmessagebox1.Width - 40;
                lblStatusBanner.Height = 60;
                lblStatusRemarks.Width = pnlmessagebox1.Width - 40;
                lblNextScan.Width = pnlmessagebox1.Width - 40;

                // Raised before the modal dialog below opens and blocks this method until it is
                // dismissed.
                ScanCompleted?.Invoke();

                // Any status other than completed or cancelled is titled 'Scan Error'.
                new DynamicMessageBox(
                    status == "completed" ? "Scan Completed!" :
                    status == "cancelled" ? "Scan Cancelled" : "Scan Error",
                    $"Files Scanned: {formattedCount}\nThreats Found: {infected}",
                    new[] { "OK" },
                    SystemIcons.Information.ToBitmap(),
                    new Size(480, 220)
                ).ShowDialog();

                LogToFile("UI update completed successfully");
            }
            catch (Exception ex)
            {
                LogToFile($"ERROR in UpdateUIWithResults: {ex}");
            }
        }

        private void BtnCancelScan_Click(object sender, EventArgs e)
        {
            // Index 1 is 'Yes, Cancel'. Choosing 'Continue Scanning' leaves the scan and polling
            // untouched.
            var dialog = new DynamicMessageBox("Cancel Scan?",
                "Are you sure you want to cancel the ongoing scan?",
                new[] { "Continue Scanning", "Yes, Cancel" },
                SystemIcons.Warning.ToBitmap(),
                new Size(480, 220));
            dialog.ShowDialog();

            if (dialog.SelectedActionIndex == 1)
            {
                try
                {
                    // Create cancel file for the service to pick up
                    string cancelFile = Path.Combine(progressDir, $"{currentSessionId}_cancel.txt");
                    // The cancel marker is written next to this session's progress file. A failure
                    // to write it is only logged, and the screen still switches to cancelled.
                    File.WriteAllText(cancelFile, "cancel");
                    LogToFile($"Cancel signal sent: {cancelFile}");
                }
                catch (Exception ex)
                {
                    LogToFile($"Error sending cancel: {ex.Message}");
                }

                // Stop UI monitoring immediately
                MainForm.IsScanRunning = false;
                // The screen does not wait for the service to confirm. Polling stops now, so any
                // result file written later for this session is not read by this control.
                progressMonitor?.Dispose();
                progressMonitor = null;

                // Shows the partial totals from the last progress tick. The infected list stays
                // empty unless a result was already processed, because ResetUIForScan cleared it.
                UpdateUIWithResults("cancelled", lastScannedCount, lastInfectedCount, lastInfectedFiles);
            }
        }

        /// <summary>
        /// A pause marker file that exists means paused, and removing it means resume. isPaused and
        /// the button flip only after the file operation succeeds, so a failed write or delete
        /// leaves both unchanged.
        /// </summary>
        private void btnpauseresume_Click(object sender, EventArgs e)
        {
            try
            {
                // Named by currentSessionId like the other marker files, so the button acts only
                // on the current session.
                string pauseFile = Path.Combine(progressDir, $"{currentSessionId}_pause.txt");

                if (isPaused)
                {
                    // RESUME
                    if (File.Exists(pauseFile))
                        File.Delete(pauseFile);

                    btnpauseresume.Text = "⏸️ Pause";
                    lblStatusBanner.Text = "▶️ Scanning...";
                    lblStatusBanner.ForeColor = Color.LimeGreen;
                    isPaused = false;

                    LogToFile($"Scan resumed, deleted: {pauseFile}");
                }
                else
                {
                    // PAUSE
                    File.WriteAllText(pauseFile, "pause");

                    // The banner set here stays in place because progress ticks skip their banner
                    // update while isPaused is true.
                    btnpauseresume.Text = "▶️ Resume";
                    lblStatusBanner.Text = "⏸️ Paused";
                    lblStatusBanner.ForeColor = Color.Orange;
                    isPaused = true;

                    LogToFile($"Scan paused, created: {pauseFile}");
                }
            }
            catch (Exception ex)
            {
                LogToFile($"Error in pause/resume: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the EICAR test string into a file named eicar.com, so detection can be checked by
        /// scanning that file.
        /// </summary>
        private void btnCreateEicar_Click(object sender, EventArgs e)
        {
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Target folder: the desktop when txtPath is empty, the file's folder when txtPath
            // holds an existing file, and otherwise txtPath itself, taken as a folder.
            string folderPath = string.IsNullOrWhiteSpace(txtPath.Text)
                ? desktopPath
                : (File.Exists(txtPath.Text)
                    ? Path.GetDirectoryName(txtPath.Text)
                    : txtPath.Text);

            try
            {
                // Creates the folder if it is missing and does nothing if it exists, so a typed or
                // stale path still works.
                Directory.CreateDirectory(folderPath);
                string testFile = Path.Combine(folderPath, "eicar.com");
                File.WriteAllText(testFile, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
                MessageBox.Show(this, $"EICAR test file created at:\n{testFile}\n\nScan it to verify detection.",
                    "Test File Created", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to create EICAR file: {ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends one line per message, with a millisecond timestamp and the session id. All
        /// errors are swallowed, so logging never interrupts a scan. It is called from both the UI
        /// thread and pool threads.
        /// </summary>
        private void LogToFile(string msg)
        {
            try
            {
                Directory.CreateDirectory(@"C:\DORMEVEL");
                File.AppendAllText(@"C:\DORMEVEL\ui.log",
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{currentSessionId}] {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// CreateScanPanel must run first, because it creates pnlprogress and pnlmessagebox1, the
        /// panels that InitializeScanUI adds its controls to.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Name = "frmScan";
            this.Size = new Size(988, 639);
            this.ResumeLayout(false);

            CreateScanPanel();
            InitializeScanUI();
        }

        /// <summary>
        /// Builds the left progress column and the controls in the left message panel. The
        /// containers must already exist.
        /// </summary>
        private void InitializeScanUI()
        {
            // Circular Progress
            circularProgress = new CircularProgressBar.CircularProgressBar
            {
                Width = 150,
                Height = 150,
                Location = new Point(50, 35),
                Value = 0,
                Maximum = 100,
                InnerColor = Color.White,
                OuterColor = Color.FromArgb(241, 245, 249),
                ProgressColor = Color.FromArgb(37, 99, 235),
                ProgressWidth = 10,
                SecondaryFont = new Font("Segoe UI", 10F),
                Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                Text = "0%",
                SubscriptText = "",
                SuperscriptText = "",
                AnimationFunction = WinFormAnimation.KnownAnimationFunctions.Cubic_EaseOut,
                AnimationSpeed = 1
            };
            // Value runs from 0 to 100, and MonitorScanProgress never sets more than 99.
            pnlprogress.Controls.Add(circularProgress);

            // Success Icon (Check Mark)
            check = new DORMEVEL.WinForms.Editable.SuccessIcon
            {
                Location = new Point(50, 35),
                Size = new Size(150, 150),
                Visible = false,
                BackColor = Color.White,

                OuterCircleColor = Color.FromArgb(226, 232, 240)
            };
            // Added after the ring at the same location and size. Only the Visible flags decide
            // which of the two shows.
            pnlprogress.Controls.Add(check);

            // Scan Info 
            lblThreatsFixed = new Label
            {
                Text = "0 Threats found",
                Location = new Point(15, 195),
                Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59),
                AutoSize = false,
                Size = new Size(220, 35),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Placeholder text. ResetUIForScan and each progress tick replace it.
            pnlprogress.Controls.Add(lblThreatsFixed);

            lblItemsScanned = new Label
            {
                Text = $"0\n/ 0 Items scanned",
                Location = new Point(15, 235),
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                AutoSize = false,
                Size = new Size(220, 55),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Two lines tall (55 px), because the scanning text puts the count and the word
            // 'Items' on separate lines.
            pnlprogress.Controls.Add(lblItemsScanned);

            // Pause / Resume button
            btnpauseresume = new DORMEVEL.WinForms.Editable.RoundButton
            {
                Text = "⏸️ Pause Scan",
                Location = new Point(45, 310),
                AutoSize = false,
                Size = new Size(160, 38),
                ForeColor = Color.FromArgb(37, 99, 235),
                BorderThickness = 1,
                BorderColor = Color.FromArgb(191, 219, 254),
                BackColor = Color.FromArgb(239, 246, 255),
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                Visible = false
            };
            // Starts hidden. ResetUIForScan shows it when a scan starts, and UpdateUIWithResults
            // hides it again.
            pnlprogress.Controls.Add(btnpauseresume);
            btnpauseresume.Click += btnpauseresume_Click;

            // Status Banner (Alert)
            lblStatusBanner = new Label
            {
                Text = "System Status: Ready to Scan",
                Location = new Point(20, 40),
                Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold),
                ForeColor = Color.FromArgb(37, 99, 235),
                AutoSize = true
            };
            // AutoSize starts as true, but the constructor and ResetUIForScan switch it off and
            // set a fixed 60 px height, so long messages wrap.
            pnlmessagebox1.Controls.Add(lblStatusBanner);

            // Status Remarks
            lblStatusRemarks = new Label
            {
                AutoSize = false,
                Size = new Size(310, 100),
                Location = new Point(20, 105),
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = Color.FromArgb(71, 85, 105),
                TextAlign = ContentAlignment.TopLeft,
                Text = "Select a scan type above to check your system for threats.",
                Visible = true
            };
            // Sits below the banner at y 105, so the banner's 60 px height starting at y 40 just
            // clears it.
            pnlmessagebox1.Controls.Add(lblStatusRemarks);

            // Cancel button
            btnCancelScan = new DORMEVEL.WinForms.Editable.RoundButton
            {
                Text = "Cancel Scan",
                FlatStyle = FlatStyle.Flat,
                BorderThickness = 0,
                BackColor = Color.FromArgb(239, 68, 68),
                ForeColor = Color.White,
                BorderColor = Color.Transparent,
                BorderRadius = 8,
                HoverBackColor = Color.FromArgb(220, 38, 38),
                // Positioned specifically in central column for consistency
                Location = new Point(20, 210),
                Size = new Size(140, 38),
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                Visible = false
            };
            // Sits at y 210 in the left message panel, the same row that btnAcknowledge uses after
            // the scan, so only one of the two is shown at a time.
            pnlmessagebox1.Controls.Add(btnCancelScan);
            btnCancelScan.Click += BtnCancelScan_Click;

            // Fast Scan Checkbox
            chkFastScan = new RoundedRadioButton
            {
                Text = "Fast scanning",
                // Positioned specifically in central column for consistency
                Location = new Point(20, 275),
                Checked = true,
                Size = new Size(140, 30),
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 59)
            };
            // Checked is set in the initializer, before CheckedChanged is attached below, so the
            // handler does not run for this first value and useFastScan keeps its default until
            // the user toggles the option.
            pnlmessagebox1.Controls.Add(chkFastScan);
            chkFastScan.CheckedChanged += chkFastScan_CheckedChanged;

            // Fast Scan Description
            fastScanLabel = new RichTextBox
            {
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                BackColor = Color.White,
                Size = new Size(310, 80),
                Location = new Point(20, 310),
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 116, 139),
                ScrollBars = RichTextBoxScrollBars.None
            };
            // Read-only with no border or scrollbars, so it looks like a label while still
            // wrapping long text.
            fastScanLabel.Text = "We'll use all available system resources for a faster scan. You might want this turned off if you need greater PC performance.";
            pnlmessagebox1.Controls.Add(fastScanLabel);

            // Status Remarks (Fast Scan Feedback)
            lblStatusRemarks1 = new Label
            {
                AutoSize = false,
                Size = new Size(310, 60),
                Location = new Point(20, 400),
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 101, 52),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "⚡ Fast scanning enabled. Using all system resources for quicker results.",
            };
            // Its starting text matches the checked state, because the change handler has not run
            // yet.
            pnlmessagebox1.Controls.Add(lblStatusRemarks1);
        }

        private void chkFastScan_CheckedChanged(object sender, System.EventArgs e)
        {
            // Only the flag and the feedback line change. The scan request written by
            // SendScanRequest does not include this setting.
            useFastScan = chkFastScan.Checked;

            // Helper text for fast scanning
            lblStatusRemarks1.Text = useFastScan
                ? "⚡ Fast scanning enabled. Using all system resources for quicker results."
                : "🛡️ Normal scanning mode. Preserving system performance.";

            // Green for fast mode and orange for normal mode. These colours differ from the RGB
            // green used when the label is first created.
            lblStatusRemarks1.ForeColor = useFastScan
                ? Color.DarkGreen
                : Color.Orange;
        }

        /// <summary>
        /// Builds the fixed layout: a 250 px progress column on the left, a 70 px top bar, and the
        /// 770 px message area holding two side-by-side panels (345 px at x 0 and 410 px at x 360).
        /// It also builds the threat list with its row drawing, context menu, action button,
        /// next-scan label and acknowledge button.
        /// </summary>
        private void CreateScanPanel()
        {
            panelScan = new Panel
            {
                Name = "panelScan",
                Location = new Point(0, 0),
                Size = new Size(1035, 645),
                BackColor = Color.FromArgb(245, 248, 250),
                BorderStyle = BorderStyle.None,
                Padding = new Padding(20)
            };
            // Every other container is added to panelScan, so this panel must exist first.
            this.Controls.Add(panelScan);

            // Scan Progress Panel (Left)
            pnlprogress = new DORMEVEL.WinForms.Editable.RoundedPanel
            {
                Name = "pnlprogress",
                Location = new Point(5, 80),
                Size = new Size(250, 560),
                BackColor = Color.White,
                BorderRadius = 16,
                BorderColor = Color.FromArgb(226, 232, 240),
                BorderThickness = 1,
                Padding = new Padding(10),
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = LinearGradientMode.Vertical
            };
            panelScan.Controls.Add(pnlprogress);

            // Controls Panel (Right - Top)
            pnlbrowse = new DORMEVEL.WinForms.Editable.RoundedPanel
            {
                Name = "pnlbrowse",
                Location = new Point(5, 5),
                Size = new Size(1025, 70),
                BackColor = Color.White,
                BorderRadius = 16,
                BorderColor = Color.FromArgb(226, 232, 240),
                BorderThickness = 1,
                Padding = new Padding(10),
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = LinearGradientMode.Vertical
            };
            panelScan.Controls.Add(pnlbrowse);

            // Messages Panel (Right - Main)
            pnlmessagebox = new Panel
            {
                Name = "pnlmessagebox",
                Location = new Point(260, 80),
                Size = new Size(770, 560),
                BackColor = Color.Transparent
            };
            // Transparent holder. Its width is what the constructor, ResetUIForScan and
            // UpdateUIWithResults use for the single-column layout.
            panelScan.Controls.Add(pnlmessagebox);

            pnlmessagebox1 = new DORMEVEL.WinForms.Editable.RoundedPanel
            {
                Name = "pnlmessagebox1",
                Location = new Point(0, 0),
                Size = new Size(345, 560),
                BackColor = Color.White,
                BorderRadius = 16,
                BorderColor = Color.FromArgb(226, 232, 240),
                BorderThickness = 1,
                Padding = new Padding(10),
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = LinearGradientMode.Vertical
            };
            pnlmessagebox.Controls.Add(pnlmessagebox1);

            // Hidden or shown by UpdateUIWithResults depending on whether infected entries were
            // found.
            pnlmessagebox2 = new DORMEVEL.WinForms.Editable.RoundedPanel
            {
                Name = "pnlmessagebox2",
                Location = new Point(360, 0),
                Size = new Size(410, 560),
                BackColor = Color.White,
                BorderRadius = 16,
                BorderColor = Color.FromArgb(226, 232, 240),
                BorderThickness = 1,
                Padding = new Padding(10),
                GradientStartColor = Color.White,
                GradientEndColor = Color.White,
                GradientMode = LinearGradientMode.Vertical
            };
            pnlmessagebox.Controls.Add(pnlmessagebox2);

            // Created hidden and never shown by the code in this class.
            lblScanSummary = new Label
            {
                Width = 980,
                Height = 40,
                Location = new Point(20, 110),
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                ForeColor = Color.SeaGreen,
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
            panelScan.Controls.Add(lblScanSummary);

            // Controls inside Panel (Scan Type buttons above the progress)
            int panelWidth = 580;
            // The buttons line up after the path box: btnBrowse at 20 + 580 + 10 = 610, then
            // btnScanFile at 610 + 150 + 10 = 770, using the 150 px width from CreateStyledButton.
            int spacing = 10;
            int leftMargin = 20;
            int buttonTop = 18;

            // Read-only and disabled, so it only displays the chosen target. The pick dialogs fill
            // it in.
            txtPath = new TextBox
            {
                Size = new Size(panelWidth, 30),
                Location = new Point(leftMargin, 20),
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.FixedSingle,
                ReadOnly = true,
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Color.FromArgb(100, 116, 139),
                Enabled = false
            };

            btnBrowse = CreateStyledButton("🗂 Scan Folder", new Point(leftMargin + panelWidth + spacing, buttonTop), Color.FromArgb(37, 99, 235));
            btnScanFile = CreateStyledButton("📄 Scan File", new Point(btnBrowse.Right + spacing, buttonTop), Color.FromArgb(22, 163, 74));

            // The constructor hides these three controls for Quick and Full.
            pnlbrowse.Controls.AddRange(new Control[] { txtPath, btnBrowse, btnScanFile });

            btnBrowse.Click += btnBrowse_Click;
            btnScanFile.Click += btnScanFile_Click;

            // Threats Panel for Infected Files
            // ----------(Right) Infected Files 
            // --- Threat Header
            lblThreatHeader = new Label
            {
                Text = "🛑 Infected Files",
                Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 38, 38),
                AutoSize = true,
                Location = new Point(20, 20),
                Visible = false // Hidden until threats exist
            };
            pnlmessagebox2.Controls.Add(lblThreatHeader);

            // --- Threats List 
            lstInfectedFiles = new ListBox
            {
                Width = 390,
                Height = 415,
                Location = new Point(10, 70),
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                ForeColor = Color.Black,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 32,
                HorizontalScrollbar = true,
                Visible = false
            };

            // Owner-drawn with a fixed 32 px row height, so each entry is painted by the DrawItem
            // handler below.
            pnlmessagebox2.Controls.Add(lstInfectedFiles);

            // Styled ListBox Rows
            lstInfectedFiles.DrawItem += (s, e) =>
            {
                // DrawItem can be raised with index −1, for example when the list is empty and
                // only the focus area is painted.
                if (e.Index < 0) return;

                e.DrawBackground();
                string text = lstInfectedFiles.Items[e.Index].ToString();
                // A selected row gets a pale red background, red text and a 4 px red bar on the
                // left. Other rows get white with dark text.
                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

                using (SolidBrush bg = new SolidBrush(selected
                    ? Color.FromArgb(254, 242, 242)
                    : Color.White))
                using (SolidBrush brush = new SolidBrush(selected
                    ? Color.FromArgb(220, 38, 38)
                    : Color.FromArgb(30, 41, 59)))
                using (Font font = new Font("Segoe UI", 9.5F, FontStyle.Regular))
                {
                    e.Graphics.FillRectangle(bg, e.Bounds);

                    // Add a left red accent bar when selected
                    if (selected)
                    {
                        using (SolidBrush accent = new SolidBrush(Color.FromArgb(239, 68, 68)))
                            e.Graphics.FillRectangle(accent, e.Bounds.Left, e.Bounds.Top, 4, e.Bounds.Height);
                    }

                    // Text starts 12 px in, which leaves room for the 4 px accent bar, and 6 px
                    // down within the 32 px row.
                    e.Graphics.DrawString(text, font, brush, e.Bounds.Left + 12, e.Bounds.Top + 6);
                    e.DrawFocusRectangle();
                }
            };

            // Custom context menu for threats
            ContextMenuStrip infectedFileMenu = new ContextMenuStrip();
            // Each action reads lstInfectedFiles.SelectedItem when clicked, so a row must be
            // selected first.
            infectedFileMenu.Items.Add(new ToolStripMenuItem("Quarantine", CreateEmojiIcon("🧼", Color.OrangeRed), (s, e) => QuarantineSelectedFile()));
            infectedFileMenu.Items.Add(new ToolStripMenuItem("Delete", CreateEmojiIcon("🗑", Color.Firebrick), (s, e) => DeleteSelectedFile()));
            infectedFileMenu.Items.Add(new ToolStripMenuItem("Open Location", CreateEmojiIcon("📁", Color.SteelBlue), (s, e) => OpenFileLocation()));
            infectedFileMenu.Items.Add(new ToolStripMenuItem("Copy Path", CreateEmojiIcon("📋", Color.DarkSlateGray), (s, e) => CopyFilePath()));

            lstInfectedFiles.ContextMenuStrip = infectedFileMenu;

            lstInfectedFiles.MouseDown += (s, e) =>
            {
                // A right-click selects the row under the cursor before the context menu opens, so
                // menu actions apply to that row. IndexFromPoint returns −1 below the last item,
                // and the selection then stays as it was.
                if (e.Button == MouseButtons.Right)
                {
                    int index = lstInfectedFiles.IndexFromPoint(e.Location);
                    if (index != -1)
                        lstInfectedFiles.SelectedIndex = index;
                }
            };
            // Take Action Button
            var btnTakeAction = new RoundButton
            {
                Text = "Take Action",
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                Size = new Size(150, 35),
                Location = new Point(lstInfectedFiles.Right - 150, 500),
                BackColor = Color.FromArgb(220, 38, 38),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                BorderColor = Color.Transparent,
                BorderThickness = 0,
                BorderRadius = 8,
                Enabled = false,
                Visible = false
            };

            // The take-action button is created hidden and disabled. The handlers below tie its
            // visibility to the list and its enabled state to the selection.
            btnTakeAction.FlatAppearance.BorderSize = 0;
            pnlmessagebox2.Controls.Add(btnTakeAction);

            // Event handlers
            lstInfectedFiles.SelectedIndexChanged += (s, e) =>
            {
                // Enabled only while a row is selected.
                btnTakeAction.Enabled = lstInfectedFiles.SelectedIndex >= 0;
            };

            lstInfectedFiles.VisibleChanged += (s, e) =>
            {
                // Follows the list's visibility, so the button appears and disappears with the
                // threat panel.
                btnTakeAction.Visible = lstInfectedFiles.Visible;
                btnTakeAction.Enabled = lstInfectedFiles.SelectedIndex >= 0;
            };

            btnTakeAction.Click += (s, e) =>
            {
                if (lstInfectedFiles.SelectedItem != null)
                {
                    // The offset places the menu's top at the button's bottom minus the menu
                    // height, so the menu's bottom edge lines up with the button's bottom.
                    Point screenLocation = btnTakeAction.PointToScreen(
                        new Point(0, btnTakeAction.Height - infectedFileMenu.Height));
                    infectedFileMenu.Show(screenLocation);
                }
            };

            // This text is replaced by UpdateUIWithResults before the label is first shown.
            lblNextScan = new Label
            {
                Text = "🕒 Next scheduled scan: Sunday, 2 November 2025 at 4:19 AM",
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = Color.DimGray,
                AutoSize = true,
                Location = new Point(20, 170),
                Visible = false // shown only after scan
            };
            pnlmessagebox1.Controls.Add(lblNextScan);

            btnAcknowledge = new Button
            {
                Text = "Got it",
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                Size = new Size(100, 35),
                Location = new Point(20, 220),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Visible = false
            };
            // Size and colours are restyled in UpdateUIWithResults each time a scan ends.
            btnAcknowledge.FlatAppearance.BorderSize = 0;

            btnAcknowledge.Click += (s, e) =>
            {
                // Looks for frmScanDashboard first as the parent of the panel that holds this
                // control, then as the direct parent. If neither matches, the click does nothing.
                var parentPanel = this.Parent as Panel;
                if (parentPanel is not null && parentPanel.Parent is not null)
                {
                    var dashboard = parentPanel.Parent as frmScanDashboard;
                    if (dashboard is not null)
                    {
                        dashboard.ShowSelectors(); return;
                    }
                }
                var parentDashboard = this.Parent as frmScanDashboard;
                if (parentDashboard is not null)
                {
                    parentDashboard.ShowSelectors();
                }
            };
            pnlmessagebox1.Controls.Add(btnAcknowledge);
        }

        // HELPER: Create an emoji "icon" for context menu instead of image
        private Image CreateEmojiIcon(string emoji, Color tint)
        {
            // Draws the emoji centred on a transparent 32x32 bitmap in the given tint. The bitmap
            // is handed to the caller, here a menu item.
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent); // transparent background
                using (Font emojiFont = new Font("Segoe UI Emoji", 18, GraphicsUnit.Pixel))
                {
                    TextRenderer.DrawText(g, emoji, emojiFont, new Rectangle(0, 0, 32, 32),
                        tint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            return bmp;
        }
        /// <summary>
        /// Quarantine storage under ProgramData: a folder for moved files and one XML file holding
        /// the list of items.
        /// </summary>
        private const string QuarantineFolder = @"C:\ProgramData\EltavikAV\Quarantine";
        private const string QuarantineXmlPath = @"C:\ProgramData\EltavikAV\QuarantineItems.xml";

        /// <summary>
        /// Creates the folder only when it is missing. EnsureQuarantineEnvironment does the same
        /// and also creates the list file.
        /// </summary>
        private void EnsureQuarantineFolder()
        {
            if (!Directory.Exists(QuarantineFolder))
                Directory.CreateDirectory(QuarantineFolder);
        }

        private void SaveToXml(List<QuarantineItem> items)
        {
            var serializer = new XmlSerializer(typeof(List<QuarantineItem>));
            // FileMode.Create overwrites any existing file, so the whole list is written each
            // time.
            using (var stream = new FileStream(QuarantineXmlPath, FileMode.Create))
            {
                serializer.Serialize(stream, items);
            }
        }

        private List<QuarantineItem> LoadFromXml()
        {
            // A missing file reads as an empty list rather than an error.
            if (!File.Exists(QuarantineXmlPath))
                return new List<QuarantineItem>();

            var serializer = new XmlSerializer(typeof(List<QuarantineItem>));
            using (var stream = new FileStream(QuarantineXmlPath, FileMode.Open))
            {
                return (List<QuarantineItem>)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Creates the folder and, if the XML file is missing, writes an empty serialized list, so
        /// a later LoadFromXml finds a readable document. An existing file is left untouched.
        /// </summary>
        private void EnsureQuarantineEnvironment()
        {
            if (!Directory.Exists(QuarantineFolder))
            {
                Directory.CreateDirectory(QuarantineFolder);
            }

            if (!File.Exists(QuarantineXmlPath))
            {
                var emptyList = new List<QuarantineItem>();
                XmlSerializer serializer = new XmlSerializer(typeof(List<QuarantineItem>));
                using (FileStream fs = new FileStream(QuarantineXmlPath, FileMode.Create))
                {
                    serializer.Serialize(fs, emptyList);
                }
            }
        }

        /// <summary>
        /// The list item must still exist on disk. RealtimeGuard.TryQuarantine returns the new
        /// location, and a null or empty result counts as failure. Only a successful move is
        /// recorded in the quarantine database, by TryQuarantine itself.
        /// </summary>
        private void QuarantineSelectedFile()
        {
            // Create an instance of RealtimeGuard
            _realtimeGuard = new RealtimeGuard();

            // List entries hold only the path part (the text before '|'), so they can be checked
            // on disk directly.
            string filePath = lstInfectedFiles.SelectedItem?.ToString();

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                MessageBox.Show("Select a valid infected file.", "Quarantine", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both the folder and the list file exist before the move is attempted.
            EnsureQuarantineEnvironment();

            // Use the instance for quarantine
            string quarantinedPath = _realtimeGuard.TryQuarantine(filePath, "Detected by RealtimeGuard");

            // The list entry stays in place after a successful move.
            if (string.IsNullOrEmpty(quarantinedPath))
            {
                MessageBox.Show("Failed to quarantine the file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MessageBox.Show($"✅ File moved to quarantine:\n{quarantinedPath}", "Quarantine", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DeleteSelectedFile()
        {
            string fileToDelete = lstInfectedFiles.SelectedItem?.ToString();
            // Nothing happens when no row is selected.
            if (!string.IsNullOrEmpty(fileToDelete))
            {
                if (MessageBox.Show($"Are you sure you want to delete:\n{fileToDelete}",
                    "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    try
                    {
                        // The row is removed only after the delete returns. Any exception keeps
                        // the row and shows the error message.
                        File.Delete(fileToDelete);
                        lstInfectedFiles.Items.Remove(fileToDelete);
                        MessageBox.Show("File deleted.", "Delete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error deleting file:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void OpenFileLocation()
        {
            string filePath = lstInfectedFiles.SelectedItem?.ToString();
            if (!string.IsNullOrEmpty(filePath))
            {
                // The path is checked before Explorer is started, so a missing file gets a message
                // instead of an empty Explorer window.
                if (File.Exists(filePath))
                {
                    try
                    {
                        // Use /select, to highlight the selected file in Explorer
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
                    }
                    catch
                    {
                        // Fallback: open parent folder if something fails
                        string folder = Path.GetDirectoryName(filePath);
                        // The fallback opens the parent folder, and only if that folder still
                        // exists.
                        if (Directory.Exists(folder))
                        {
                            System.Diagnostics.Process.Start("explorer.exe", folder);
                        }
                    }
                }
                else
                {
                    MessageBox.Show($"File not found:\n{filePath}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }


        private void CopyFilePath()
        {
            string filePath = lstInfectedFiles.SelectedItem?.ToString();
            if (!string.IsNullOrEmpty(filePath))
            {
                // Runs from a menu click on the UI thread. Nothing is copied when no row is
                // selected.
                Clipboard.SetText(filePath);
                MessageBox.Show("File path copied to clipboard.", "Copy Path", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Flat button with no built-in border, hover and press shades, and a 1 px outline drawn in
        /// Paint.
        /// </summary>
        private Button CreateStyledButton(string text, Point location, Color foreColor)
        {
            Button btn = new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = foreColor,
                Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
                Size = new Size(150, 34),
                Location = location,
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 245, 249);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 232, 240);

            
            btn.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The rectangle is one pixel smaller than the button, so the outline's right and
                // bottom edges stay inside the drawn area.
                var rect = new Rectangle(0, 0, btn.Width - 1, btn.Height - 1);
                using (Pen p = new Pen(Color.FromArgb(226, 232, 240)))
                {
                    g.DrawRectangle(p, rect);
                }
            };

            return btn;
        }
    }
}
