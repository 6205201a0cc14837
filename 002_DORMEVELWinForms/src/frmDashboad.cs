/*
 * Builds a dashboard user control that starts a local clamd process, asks it for engine version
 * and definition statistics, and runs a signature update. The constructor builds the controls,
 * then resolves and creates the database directory, then creates one ClamAvClient from the
 * configured host and port and a SignatureUpdater that shares that client and directory. On Load
 * it clicks Start Clamd and then refreshes the labels. Log lines from clamd's output streams, from
 * update progress and from the actions all go through AppendLog, which re-posts itself to the UI
 * thread when called from another thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using DORMEVEL.WinForms.Core;

namespace DORMEVEL.WinForms
{
    public class frmDashboad : UserControl
    {
        public frmDashboad()
        {
            // InitializeComponent runs first so the components container exists before any control
            // is built.
            InitializeComponent();
            CreateDashboardPanel();
            // The region is built from the current Width and Height, so it is rebuilt on every
            // resize. The call below covers the size at construction.
            Resize += (s, e) => ApplyRoundedCorners();
            ApplyRoundedCorners(); 

            _dbDir = Program.Config.ResolveDbDirectory();
            // CreateDirectory is a no-op when the folder already exists, so the updater and the
            // VERSION.txt lookup always get a real path.
            Directory.CreateDirectory(_dbDir);

            _clam = new ClamAvClient(Program.Config.ClamAV.Host, Program.Config.ClamAV.Port);
            _updater = new SignatureUpdater(_dbDir, _clam);

            // PerformClick runs the async void click handler only until its first await, so the
            // refresh starts then and does not wait for clamd to be ready.
            Load += async (s, e) => {
                btnStartClamd.PerformClick();
                await RefreshInfoAsync();
            };
        }

        private void ApplyRoundedCorners()
        {
            // The value is used as the width and height of each arc's bounding box, so the corner
            // curves are 25 pixels across. For a control 400 wide, the top-right box starts at x =
            // 375.
            int radius = 25; 
            Rectangle bounds = new Rectangle(0, 0, this.Width, this.Height);

            using GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.X, bounds.Y, radius, radius, 180, 90);               
            path.AddArc(bounds.Right - radius, bounds.Y, radius, radius, 270, 90);  
            path.AddArc(bounds.Right - radius, bounds.Bottom - radius, radius, radius, 0, 90);  
            path.AddArc(bounds.X, bounds.Bottom - radius, radius, radius, 90, 90);   
            // The four arcs run clockwise from the top-left at 180 degrees, each sweeping 90.
            // CloseFigure adds the straight edges between them.
            path.CloseFigure();

            this.Region = new Region(path);
        }
        // ---------- Actions ----------
        private async Task RefreshInfoAsync()
        {
            // The message is logged before the null check, so it appears even when no client
            // exists.
            AppendLog("Querying clamd VERSION/STATS…");
            try
            {
                if (_clam == null) return;
                var (version, statsLine) = await _clam.GetVersionInfoAsync();
                if (version != null)
                    version = version.Replace("ClamAV", "SecureNxG");
                // A null version concatenates as empty, giving just "Engine: ".
                lblEngine.Text = "Engine: " + version;
                lblDb.Text = "Definitions: " + (string.IsNullOrWhiteSpace(statsLine) ? "(STATS not available)" : statsLine);

                // Optional: show VERSION.txt from DB dir if present
                var versionFile = Path.Combine(_dbDir, "VERSION.txt");
                if (File.Exists(versionFile))
                {
                    // The whole file is read and only its last line is kept. An empty file yields
                    // null, which the whitespace check skips.
                    var line = File.ReadAllLines(versionFile).LastOrDefault();
                    if (!string.IsNullOrWhiteSpace(line))
                        AppendLog("VERSION.txt → " + line);
                }
            }
            catch (Exception ex)
            {
                // Any failure, either from the query or from reading the file, resets both labels
                // to unavailable.
                lblEngine.Text = "Engine: (unavailable)";
                lblDb.Text = "Definitions: (unavailable)";
                AppendLog("ERROR reading engine info: " + ex.Message);
                AppendLog("Is clamd running and DatabaseDirectory matches?");
            }
        }

        private async void btnRefresh_Click(object? sender, EventArgs e)
        {
            await RefreshInfoAsync();
        }

        private async void btnUpdate_Click(object? sender, EventArgs e)
        {
            if (_updater == null) return;
            // Both buttons are disabled so that a refresh cannot overlap the update.
            btnUpdate.Enabled = false;
            btnRefresh.Enabled = false;

            AppendLog("Starting signature update…");
            try
            {
                // Progress is created on the UI thread, so its callback is posted back to that
                // thread.
                var progress = new Progress<string>(msg => AppendLog(msg));
                var res = await _updater.UpdateAsync(progress);
                AppendLog("Updated: " + string.Join(", ", res.Files));
                AppendLog("clamd reload → " + res.ReloadResponse.Trim());
            }
            catch (Exception ex)
            {
                AppendLog("ERROR: " + ex.Message);
            }
            finally
            {
                btnUpdate.Enabled = true;
                btnRefresh.Enabled = true;
                // This runs after success or failure. The buttons are re-enabled before the
                // refresh is awaited.
                await RefreshInfoAsync();
            }
        }

        private async void btnStartClamd_Click(object? sender, EventArgs e)
        {
            // Earlier instances are closed with a 4000 ms grace period before a new clamd is
            // started, using the same executable and config paths.
            await ClamdShutdown.CloseEarlierInstancesAsync(clamdPath: @"C:\Program Files\ClamAV\clamd.exe", clamdConfPath: @"C:\ProgramData\Eltavik\SEM\clam.conf", graceMs: 4000);

            try
            {
                _clamd = await StartClamdAsync(@"C:\Program Files\ClamAV\clamd.exe", @"C:\ProgramData\Eltavik\SEM\clam.conf");
                AppendLog("clamd started.");
            }
            catch (Exception ex)
            {
                AppendLog("Anti-virus Engine failed to start. " + ex.Message);
            }
        }

        /// <summary>
        /// --foreground keeps clamd attached so its output can be redirected, which needs
        /// UseShellExecute to be false. The method has no await, so it completes as soon as Start
        /// returns.
        /// </summary>
        private async Task<Process> StartClamdAsync(string clamdExe, string confPath)
        {
            var psi = new ProcessStartInfo
            {
                FileName = clamdExe,
                Arguments = $"--config-file=\"{confPath}\" --foreground",
                WorkingDirectory = Path.GetDirectoryName(clamdExe)!,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // A null Data signals the end of the stream and is skipped.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) AppendLog(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) AppendLog("[ERR] " + e.Data); };
            if (!p.Start()) throw new InvalidOperationException("Failed to start clamd.");
            // Asynchronous reads may only begin after Start. They raise events on background
            // threads.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        private void AppendLog(string line)
        {
            // Once the control is disposed, a line is dropped rather than invoking on a dead
            // handle.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(() => AppendLog(line));
                return;
            }
        }


        protected override void Dispose(bool disposing)
        {
            // Only the components container is disposed here. Child controls are disposed by the
            // base class.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();

            // === Form Settings ===
            AutoScaleMode = AutoScaleMode.Font;
        }

        private void CreateDashboardPanel()
        {
            panelDashboard = new Panel
            {
                Name = "panelDashboard",

                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 240)
            };
            Controls.Add(panelDashboard);

            {
                // === Labels ===
                lblEngine = new Label { Text = "Engine: (—)", Location = new Point(24, 40), AutoSize = true };
                lblDb = new Label { Text = "Definitions: (—)", Location = new Point(24, 72), AutoSize = true };
                btnUpdate = new Button() { Text = "Update", Location = new Point(24, 120), Size = new Size(110, 27) };
                btnRefresh = new Button() { Text = "Refresh Info", Location = new Point(140, 120), Size = new Size(126, 27) };
                btnStartClamd = new Button() { Text = "Start Clamd", Location = new Point(272, 120), Size = new Size(106, 27) };
                var lblClamdCommand = new Label() { Text = @"clamd.exe --config-file=""C:\ProgramData\Eltavik\SEM\freshclam.conf"" --foreground --debug", Location = new Point(27, 216), AutoSize = true };
                // lblClamdCommand is a local, so this collection holds its only reference.
                panelDashboard.Controls.AddRange(new Control[]
                {
                    lblEngine, lblDb, btnUpdate, btnRefresh, btnStartClamd, lblClamdCommand
                });
                btnUpdate.Click += this.btnUpdate_Click;
                btnRefresh.Click += this.btnRefresh_Click;
                btnStartClamd.Click += this.btnStartClamd_Click;

            }
        }

        // === Controls ===
        private string _dbDir = "";
        private IContainer components;
        private Label lblScanSummary;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private Label label1;
        private Button btnStartClamd;
        private Label lblScanCount;
        private ProgressBar progressBar;
        private ListBox lstInfectedFiles;
        private Label lblEngine;
        private Label lblDb;
        private Button btnUpdate;
        private Button btnRefresh;
        private Panel panelDashboard;
        private ClamAvClient? _clam;
        private SignatureUpdater? _updater;

        private Process? _clamd;
    }
}
