/*
 * Runs the client's main window: a borderless form that shows pages inside pnlMain, hides to a
 * tray icon and drives the background protection work. MainForm_Load builds the dashboard, log and
 * sidebar panels, then starts the realtime guard, a USB poll, a clamd supervisor and a five-second
 * server policy poll. Each fetched PolicyModel goes through ApplyPolicy to per-feature Apply
 * methods. Several of them turn changes into command files in a shared folder for another process
 * to act on, and all of them push status text to FeatureSettingsManager for the rebuilt submenu.
 * Local marker and XML files can pause protection or replace server settings, and
 * CheckSubscriptionExpiry lifts or restores everything when the subscription state changes.
 * AppendLog is the common sink: it writes each step to a log file and to the on-screen log.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DORMEVEL.WinForms;
using DORMEVEL.WinForms.Core;
using DORMEVEL.WinForms.Editable;
using DORMEVEL.WinForms.Feature;
using DORMEVEL.WinForms.Halper;
using DORMEVEL.WinForms.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using Windows.UI.Notifications;

namespace DORMEVEL.WinForms
{
    /// <summary>
    /// Single top-level form. Besides hosting pages, it owns the guard, the clamd child process it
    /// starts, the tray icon and the timers, so a real close of this form is what ends protection.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Set near the end of the synchronous part of MainForm_Load, after the Home page is shown.
        /// Until then, static callers see null and IsRealtimeActive reports false.
        /// </summary>
        public static MainForm Instance { get; private set; }

        // ═══════════════════════════════════════════════════════════
        // DESIGN SYSTEM — Color Palette
        // ═══════════════════════════════════════════════════════════

        // Backgrounds
        private static readonly Color BgDark        = Color.FromArgb(15, 23, 42);
        private static readonly Color BgDarkHover   = Color.FromArgb(30, 41, 59);
        private static readonly Color BgDarkAccent  = Color.FromArgb(51, 65, 85);
        private static readonly Color BgLight       = Color.FromArgb(248, 250, 252);
        private static readonly Color BgCard        = Color.FromArgb(255, 255, 255);
        private static readonly Color BgMuted       = Color.FromArgb(241, 245, 249);

        // Primary — Indigo
        private static readonly Color PrimaryColor  = Color.FromArgb(99, 102, 241);
        private static readonly Color PrimaryHover  = Color.FromArgb(79, 70, 229);
        private static readonly Color PrimaryLight  = Color.FromArgb(165, 180, 252);
        /// <summary>
        /// The first argument is alpha, 20 of 255, so the fill in DrawCustomBorder only tints the
        /// sidebar button instead of covering it.
        /// </summary>
        private static readonly Color PrimarySubtle = Color.FromArgb(20, 99, 102, 241);

        // Success — Emerald
        private static readonly Color SuccessColor  = Color.FromArgb(16, 185, 129);
        private static readonly Color SuccessHover  = Color.FromArgb(5, 150, 105);
        private static readonly Color SuccessDark   = Color.FromArgb(6, 78, 59);
        private static readonly Color SuccessLight  = Color.FromArgb(52, 211, 153);
        private static readonly Color SuccessTerminal = Color.FromArgb(110, 231, 183);

        // Danger
        private static readonly Color DangerColor   = Color.FromArgb(239, 68, 68);
        private static readonly Color DangerBgLight  = Color.FromArgb(254, 242, 242);

        // Text
        private static readonly Color TextPrimary   = Color.FromArgb(15, 23, 42);
        private static readonly Color TextSecondary = Color.FromArgb(100, 116, 139);
        private static readonly Color TextMuted     = Color.FromArgb(148, 163, 184);
        private static readonly Color TextLight     = Color.FromArgb(226, 232, 240);
        private static readonly Color TextOnDark    = Color.FromArgb(203, 213, 225);

        // Borders
        private static readonly Color BorderLight   = Color.FromArgb(226, 232, 240);
        private static readonly Color BorderDark    = Color.FromArgb(51, 65, 85);

        // Settings Row Gradient
        private static readonly Color RowGradientStart = Color.FromArgb(22, 33, 50);
        private static readonly Color RowGradientEnd   = Color.FromArgb(30, 41, 59);
        /// <summary>
        /// Hover pair for feature rows. Row_MouseEnter switches a row's gradient to these, and
        /// Row_MouseLeave restores RowGradientStart and RowGradientEnd.
        /// </summary>
        private static readonly Color RowHoverStart    = Color.FromArgb(36, 48, 68);
        private static readonly Color RowHoverEnd      = Color.FromArgb(42, 55, 75);

        // ═══════════════════════════════════════════════════════════
        // DESIGN SYSTEM — Typography
        // ═══════════════════════════════════════════════════════════

        private static readonly Font FontTitle      = new Font("Segoe UI", 20, FontStyle.Bold);
        private static readonly Font FontSubtitle   = new Font("Segoe UI", 11, FontStyle.Regular);
        private static readonly Font FontButton     = new Font("Segoe UI", 10, FontStyle.Bold);
        private static readonly Font FontButtonRegular = new Font("Segoe UI", 10, FontStyle.Regular);
        private static readonly Font FontCode       = new Font("Cascadia Code", 8, FontStyle.Regular);

        private static readonly Font FontIcon           = new Font("Segoe UI", 18, FontStyle.Regular);
        private static readonly Font FontIconSidebar    = new Font("Segoe UI", 17, FontStyle.Regular);
        private static readonly Font FontSidebarLabel   = new Font("Segoe UI", 10, FontStyle.Regular);
        private static readonly Font FontSectionTitle   = new Font("Segoe UI", 8, FontStyle.Bold);
        private static readonly Font FontFeatureLabel    = new Font("Segoe UI", 9, FontStyle.Regular);
        private static readonly Font FontStatusLabel     = new Font("Segoe UI", 8, FontStyle.Bold);
        private static readonly Font FontStatusBar       = new Font("Segoe UI", 9, FontStyle.Regular);
        private static readonly Font FontCloseBtn        = new Font("Segoe UI", 13, FontStyle.Regular);
        private static readonly Font FontTerminal        = new Font("Cascadia Code", 10);
        private static readonly Font FontScanButton      = new Font("Segoe UI", 10, FontStyle.Bold);
        private static readonly Font FontAccountBtn      = new Font("Segoe UI", 12, FontStyle.Regular);

        /// <summary>
        /// Read by OnLoad. When true, the window is sent to the tray right after its first load.
        /// </summary>
        private readonly bool _startMinimized;
        private readonly NotifyIcon _tray;
        private readonly ContextMenuStrip _trayMenu;
        /// <summary>
        /// Gate for closing. While false, a user close is turned into hiding to the tray.
        /// ExitFromTray sets it so that the next close really ends the app.
        /// </summary>
        private bool _reallyExit;
        /// <summary>
        /// Limits the tray balloon to the first minimize of each run. It also lets OnLoad skip its
        /// own minimize once a balloon has already been shown.
        /// </summary>
        private bool _balloonShown;
        private ClamAvClient? _clam;
        private SignatureUpdater? _updater;
        private frmRealTimeScan _realtimePage;
        private frmScanDashboard _scanDashboardPage;
        private HubConnection? _hubConnection;
        private System.Windows.Forms.Timer policyTimer;
        /// <summary>
        /// Re-entrancy flag for CheckForUpdate. It is set on entry and cleared in the finally
        /// block, so a second call that arrives while a check or download is in flight returns at
        /// once.
        /// </summary>
        private bool _isUpdating = false;

        /// <summary>
        /// Created lazily by StartScheduledScan and set back to null by StopScheduledScan.
        /// </summary>
        private System.Windows.Forms.Timer scheduledScanTimer;
        private TimeSpan scheduledTime;
        private string scheduledType;
        private string scheduledDays;
        private string scheduledScanTime;
        private string scheduledScanType;
        private bool scheduledScanExecuted = false;

        /// <summary>
        /// Last policy fully applied. ApplyPolicy assigns it only after every Apply method has run,
        /// so during ApplyFirewallPolicy this field still holds the previous policy for comparison.
        /// </summary>
        private PolicyModel _policy;
        /// <summary>
        /// Cached device states used for edge detection. The camera, screen and autorun Apply
        /// methods send a command and a toast only when the incoming policy differs from these, so
        /// the five-second refresh does not repeat them.
        /// </summary>
        private bool _cameraDisabled = false;
        private bool _screenCaptureBlocked = false;
        private bool _blockAutorun = false;

        private FileSystemWatcher _realtimePolicyWatcher;

        public bool RealtimePolicyEnabled { get; private set; } = true;
        /// <summary>
        /// Backing value for RealtimeEnabled. ApplyRealtimePolicy and CheckSubscriptionExpiry
        /// always write it together with RealtimePolicyEnabled.
        /// </summary>
        private bool _realtimeEnabled = true;

        /// <summary>
        /// Shared drop folder for command files. Each writer gives every command its own file,
        /// named by a prefix plus the current tick count.
        /// </summary>
        private string serviceCommandDir = @"C:\ProgramData\DORMEVEL\commands";
        /// <summary>
        /// Time of the last scheduled scan. MinValue means no scan yet, so the first matching
        /// minute passes both the once-a-minute check and the once-a-day check.
        /// </summary>
        private DateTime lastScanRun = DateTime.MinValue;

        /// <summary>
        /// Becomes true only through SetUserFirewallOverride. ApplyFirewallPolicy clears it when
        /// the relevant server state changes, so a user choice lasts until then.
        /// </summary>
        private bool _userOverriddenFirewall = false;
        /// <summary>
        /// Firewall state as last commanded; it starts true. It is shown in the feature panel and
        /// returned by IsFirewallOn.
        /// </summary>
        private bool _currentFirewallState = true;
        /// <summary>
        /// String form of the hash of the last web payload sent. An equal hash means the same JSON,
        /// so no new web command file is written. CheckSubscriptionExpiry empties it to force a
        /// resend later.
        /// </summary>
        private string _lastWebPolicyHash = "";

        private readonly string _quarantineFolder = @"C:\ProgramData\EltavikAV\Quarantine";
        private readonly string quarantineXmlPath = @"C:\ProgramData\EltavikAV\QuarantineItems.xml";

        private ManagementEventWatcher processWatcher;
        /// <summary>
        /// Seeded with the removable, ready drives present when the form is constructed, so drives
        /// already inserted at startup are never treated as new by DetectNewUsb. The comparer makes
        /// drive roots match regardless of letter case.
        /// </summary>
        private HashSet<string> _knownUsbDrives = new HashSet<string>(DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
            .Select(d => d.RootDirectory.FullName),
            StringComparer.OrdinalIgnoreCase);

        private System.Windows.Forms.Timer usbTimer;

        /// <summary>
        /// Last USB block state that was acted on; it starts false. A first policy that allows USB
        /// therefore sends nothing, while one that blocks it sends a block command.
        /// </summary>
        private bool _usbAccessBlocked = false;
        private System.Windows.Forms.Timer policyRefreshTimer;

        private System.ComponentModel.IContainer components;

        // UI components
        private Label lblScanSummary;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private Label label1;
        private Button btnStartClamd;
        private Label lblScanCount;
        private ProgressBar progressBar;
        private ListBox lstInfectedFiles;
        private Panel toolbarPanel;
        private Panel submenuPanel;
        private System.Windows.Forms.Timer animationTimer;
        private bool isExpandingToolbar;
        private bool isToolbarExpanded;
        private bool isExpandingSubmenu;
        private bool isSubmenuVisible;
        /// <summary>
        /// The three slots match the three sidebar entries built in SetupUI. ShowLabels walks
        /// menuLabels, so every slot must be filled before the toolbar animates.
        /// </summary>
        private Button[] toolbarButtons = new Button[3];
        private Label[] menuLabels = new Label[3];
        /// <summary>
        /// Width targets in pixels. AnimatePanels moves the panels toward these in 25-pixel steps
        /// and clamps the last step.
        /// </summary>
        private int toolbarExpandedWidth = 200;
        private int toolbarCollapsedWidth = 60;
        private int submenuCollapsedWidth = 0;
        private int submenuTargetWidth = 300;
        private Label lblEngine, lblDb;
        private Button btnUpdate, btnRefresh;
        private Panel panelDashboard;
        private RichTextBox txtLog;
        private Panel panelLogs;
        private Button activeButton;

        private List<FeatureSetting> _featureSettings;

        private RoundedPanel pnlMain;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Win32 message values. Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat a
        /// mouse press as a press on the caption, which lets TitleBar_MouseDown drag this
        /// borderless window.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        private string _dbDir = "";
        /// <summary>
        /// Realtime file guard. The closing handlers set it to null, so the code checks it for null
        /// before use.
        /// </summary>
        private RealtimeGuard _guard = new RealtimeGuard();
        /// <summary>
        /// Static timestamp used by the auto-stop watcher. Once more than ten seconds have passed
        /// since it, and no scan or realtime protection needs clamd, clamd is stopped.
        /// </summary>
        public static DateTime LastClamdUse = DateTime.Now;
        private Process? _clamd;
        /// <summary>
        /// Static flag. While it is set, the auto-stop watcher leaves clamd as it is.
        /// </summary>
        public static bool IsScanRunning = false;
        /// <summary>
        /// Construction order: a leftover pause-until-restart marker is removed, feature settings
        /// are loaded, controls are created, then the tray menu and tray icon are built. The
        /// heavier startup work waits for MainForm_Load.
        /// </summary>
        public MainForm(bool startMinimized = false)
        {
            try
            {
                // If explorer restarts (or Secure NxG restarts), clear old snooze so protection returns.
                var snoozeFile = @"C:\ProgramData\SecureNxG\realtime_pause.until";
                if (File.Exists(snoozeFile))
                {
                    var snoozeVal = File.ReadAllText(snoozeFile).Trim();
                    // Only the literal value restart is cleared here. A timed pause value is left
                    // for ApplyRealtimePolicy to honour or expire.
                    if (snoozeVal == "restart") File.Delete(snoozeFile);
                }
            }
            catch { }

            // Loads feature settings before InitializeComponent. PopulateFeaturePanel reloads them
            // later anyway, so this first load only fills _featureSettings early.
            LoadSettings();

            InitializeComponent();
            _startMinimized = startMinimized;

            // Tray menu entries: Open restores the window, Pause Protection toggles the guard
            // through TogglePause (which also renames this item), Scan Now opens a file picker,
            // and Exit ends the app for real.
            _trayMenu = new ContextMenuStrip();
            _trayMenu.Items.Add("Open", null, (_, __) => RestoreFromTray());
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add("Pause Protection", null, TogglePause);
            _trayMenu.Items.Add("Scan Now", null, ScanNow);
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add("Exit", null, (_, __) => ExitFromTray());

            // Icon lookup falls back in order: the icon embedded in the running executable, then
            // two file-name spellings in the startup folder, then the system shield icon. The tray
            // therefore always gets a non-null icon.
            Icon? trayIcon = null;

            try
            {
                trayIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            if (trayIcon == null)
            {
                try
                {
                    string icoPath = Path.Combine(Application.StartupPath, "SecureNxG.ico");
                    if (File.Exists(icoPath))
                    {
                        trayIcon = new Icon(icoPath);
                    }
                    else
                    {
                        string altPath = Path.Combine(Application.StartupPath, "secureNXG.ico");
                        if (File.Exists(altPath))
                        {
                            trayIcon = new Icon(altPath);
                        }
                    }
                }
                catch { }
            }

            if (trayIcon == null)
            {
                trayIcon = SystemIcons.Shield;
            }

            // The same icon is used for the window and for the tray entry.
            this.Icon = trayIcon;

            // Visible from construction, so the tray icon appears even before the form is shown,
            // including when it starts minimized.
            _tray = new NotifyIcon
            {
                Icon = trayIcon,
                Text = "Secure NxG",
                Visible = true,
                ContextMenuStrip = _trayMenu
            };
            _tray.DoubleClick += (_, __) => RestoreFromTray();
        }

        // =====================================================
        // STATIC PROPERTIES FOR CROSS-CLASS ACCESS
        // =====================================================
        public PolicyModel? ActivePolicy => _policy;

        /// <summary>
        /// Static check for code that has no form reference. It reports false until Instance is set
        /// during load.
        /// </summary>
        public static bool IsRealtimeActive()
        {
            return Instance != null && Instance.RealtimeEnabled;
        }

        /// <summary>
        /// Runs a quick scan for the server command watcher. When called from another thread, it
        /// reposts itself to the UI thread, because the scan page has to be created and hosted
        /// there.
        /// </summary>
        public void StartQuickScanFromServer()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => StartQuickScanFromServer()));
                return;
            }

            frmScan frm = new frmScan("Quick");
            // The page carries the event id of the server command it serves.
            frm.EventId = DORMEVEL.WinForms.Helper.ScanCommandWatcher.CurrentEventId;
            PageCall(frm);

            // The completion handler is attached before StartScan is called. When the scan
            // finishes, it tells the command watcher that the current command is done.
            frm.ScanCompleted += () =>
            {
                DORMEVEL.WinForms.Helper.ScanCommandWatcher.MarkDone();
            };
            
            frm.StartScan();
        }


        /// <summary>
        /// Startup sequence. The panels are built before SetupUI and before any PageCall, because
        /// PageCall hides panelDashboard and panelLogs. The synchronous part wires the engine
        /// client, subscription handling, USB polling, the guard and the XML watcher, opens Home
        /// and sets Instance. The awaited part then reports the version, checks for an update
        /// (which can end the process) and loads the policy before the refresh timer starts.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            Load -= MainForm_Load; // once: Mono raises Load again when ShowInTaskbar re-creates the window
            CreateDashboardPanel();
            CreateLogsPanel();
            SetupUI() ;
            // Clips the window to a rounded rectangle. Each corner arc uses a 25 by 25 bounding
            // box, which gives a radius of about 12 pixels. The region is computed from the size
            // at load time.
            int cornerRadius = 25;
            var r = new Rectangle(0, 0, this.Width, this.Height);

            using (var gp = new System.Drawing.Drawing2D.GraphicsPath())
            {
                gp.AddArc(r.X, r.Y, cornerRadius, cornerRadius, 180, 90);
                gp.AddArc(r.Right - cornerRadius, r.Y, cornerRadius, cornerRadius, 270, 90);
                gp.AddArc(r.Right - cornerRadius, r.Bottom - cornerRadius, cornerRadius, cornerRadius, 0, 90);
                gp.AddArc(r.X, r.Bottom - cornerRadius, cornerRadius, cornerRadius, 90, 90);
                gp.CloseFigure();
                this.Region = new Region(gp);
            }

          


            // The supervisor's first tick fires ten seconds after this call.
            StartClamdAutoStopWatcher();

            // The signature database folder is created if it is missing, so SignatureUpdater has a
            // place to write.
            _dbDir = Program.Config.ResolveDbDirectory();
            Directory.CreateDirectory(_dbDir);

            // The client and the updater share the host and port from Program.Config.
            // StartClamdWithRetryAsync may later replace _clam with a fresh client to the same
            // endpoint.
            _clam = new ClamAvClient(Program.Config.ClamAV.Host, Program.Config.ClamAV.Port);
            _updater = new SignatureUpdater(_dbDir, _clam);


            // The event can arrive on any thread, so the re-check is posted to the UI thread, and
            // only once the window handle exists. The isExpired argument is not passed on:
            // CheckSubscriptionExpiry rereads Program.IsSubscriptionExpired itself, and true makes
            // it show the dialog.
            Program.OnSubscriptionStatusChanged += (isExpired) =>
            {
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        CheckSubscriptionExpiry(true);
                    }));
                }
            };

            // First check, without a dialog. The USB and policy timers do not exist yet, so their
            // null-conditional calls do nothing. DetectNewUsb and GetPolicyFromServer test the
            // expiry flag themselves.
            CheckSubscriptionExpiry(false);

            // Polls removable drives every five seconds on the UI thread.
            usbTimer = new System.Windows.Forms.Timer();
            usbTimer.Interval = 5000; // 5 seconds
            usbTimer.Tick += (s, ev) =>
            {
                DetectNewUsb();
            };
            usbTimer.Start();

            // start realtime guard and hook up logging to UI
            if (_guard != null)
            {
                // The guard reports results from its own thread, so UI work goes through Invoke,
                // which waits for the UI thread to run it. Only Infected and Clean verdicts are
                // handled; other verdicts produce nothing.
                _guard.OnScanResult = (path, verdict, sig) =>
                {
                    if (verdict == Verdict.Infected)
                    {
                        this.Invoke(new Action(() =>
                        {
                            AppendLog("⚠ Threat Detected: " + Path.GetFileName(path) + " | " + sig);
                            ShowToast("Threat Detected", Path.GetFileName(path));
                        }));

                        // Send REAL-TIME SCAN Alert report
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                using (var client = new HttpClient())
                                {
                                    var scanItems = new List<object> {
                                        new {
                                            fullPath = path,
                                            fileName = Path.GetFileName(path),
                                            threatName = sig ?? "Malware",
                                            threatType = "Virus",
                                            risk = "High",
                                            action = "Quarantined",
                                            status = "Detected",
                                            scannerUser = Environment.UserName,
                                            time = DateTime.Now
                                        }
                                    };

                                    // Report for a single realtime detection. The event id is RT_
                                    // plus the current tick count, and the counters are fixed at
                                    // one item and one issue.
                                    var payload = new
                                    {
                                        clientId = Program.ClientId,
                                        eventId = "RT_" + DateTime.Now.Ticks.ToString(),
                                        scanType = "Real-Time",
                                        totalItems = 1,
                                        issuesFound = 1,
                                        status = "completed",
                                        scanTime = DateTime.Now,
                                        threats = new List<string> { path },
                                        scanResults = scanItems
                                    };

                                    var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
                                    // Runs in a discarded task and swallows every exception, so
                                    // detection handling never waits on the network.
                                    await client.PostAsync($"{Program.GetApiHost()}api/client/save-scan", content);
                                }
                            }
                            catch { }
                        });
                    }
                    else if (verdict == Verdict.Clean)
                    {
                        this.Invoke(new Action(() =>
                        {
                            AppendLog("Clean: " + Path.GetFileName(path));
                        }));
                    }
                };
                // Started only after OnScanResult is assigned, so the first results already reach
                // the log.
                _guard.Start();
            }

            // Monitor the realtime XML policy so the protection state stays in sync
            StartRealtimePolicyWatcher();

            // Open default page
            OpenHome();

            // Assigned after OpenHome, so IsRealtimeActive starts reporting true only from here
            // on.
            Instance = this;

            // These run one after another. If CheckForUpdate stages an update, it calls
            // Environment.Exit and the policy fetch never runs.
            await UpdateClientVersion();
            await CheckForUpdate();
            await GetPolicyFromServer();

            // Polls the server policy every five seconds. The async tick runs on the UI thread,
            // and awaiting the request keeps the window responsive while it is in flight.
            policyRefreshTimer = new System.Windows.Forms.Timer();
            policyRefreshTimer.Interval = 5000;
            policyRefreshTimer.Tick += async (s, ev) =>
            {
                await GetPolicyFromServer();
            };
            policyRefreshTimer.Start();
        }

        /// <summary>
        /// Starts clamd only when no process named clamd exists. The fixed two-second wait gives
        /// the daemon time to start before callers use it; failures are only logged.
        /// </summary>
        private async Task EnsureClamdRunning()
        {
            try
            {
                // running ho to dobara start mat karo
                if (Process.GetProcessesByName("clamd").Any())
                    return;

                AppendLog("Starting clamd (on-demand)...");

                _clamd = await StartClamdAsync(
                    @"C:\Program Files\ClamAV\clamd.exe",
                    @"C:\ProgramData\SecureNxG\SEM\clam.conf"
                );

                await Task.Delay(2000);

                AppendLog("clamd ready.");
            }
            catch (Exception ex)
            {
                AppendLog("clamd start error: " + ex.Message);
            }
        }

        // =====================================================
        // AUTO CLAMD MANAGER
        // =====================================================
        private void StartClamdAutoStopWatcher()
        {
            // Ten-second supervisor for clamd. The checks run in priority order: an expired
            // subscription always stops clamd, a running scan freezes the decision, realtime
            // protection keeps clamd alive, and otherwise clamd is stopped once LastClamdUse is
            // more than ten seconds old.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 10000; // every 10 sec

            t.Tick += (s, e) =>
            {
                try
                {
                    // 🔥 SUBSCRIPTION EXPIRED -> CLAMD OFF
                    if (Program.IsSubscriptionExpired)
                    {
                        StopClamdSafe();
                        return;
                    }

                    // scan running -> ignore
                    if (IsScanRunning)
                        return;

                    // realtime ON -> keep clamd alive
                    if (IsRealtimeActive())
                    {
                        // Not awaited. EnsureClamdRunning returns at once when a clamd process
                        // exists, so repeating this on every tick costs little.
                        _ = EnsureClamdRunning();
                        return;
                    }

                    // idle -> stop after 10 sec
                    if ((DateTime.Now - LastClamdUse).TotalSeconds > 10)
                    {
                        StopClamdSafe();
                    }
                }
                catch { }
            };

            t.Start();
        }

        /// <summary>
        /// Two independent stop paths, each in its own try block: a SHUTDOWN command over the local
        /// clamd socket, then a stop-request file in the command folder. A failure in the first
        /// does not skip the second.
        /// </summary>
        private void StopClamdSafe()
        {
            // 🔥 1. SEND SHUTDOWN to clamd
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                // Connects to the local clamd port with a one-second limit. When nothing is
                // listening, the wait times out and no command is sent.
                var connectTask = tcp.BeginConnect("127.0.0.1", 3310, null, null);
                if (connectTask.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
                {
                    tcp.EndConnect(connectTask);
                    using var stream = tcp.GetStream();
                    // The leading n selects clamd's newline-terminated command form, which is why
                    // the string ends in a newline.
                    byte[] cmd = Encoding.ASCII.GetBytes("nSHUTDOWN\n");
                    stream.Write(cmd, 0, cmd.Length);
                }
            }
            catch { }

            // 🔥 3. CLAMD STOP REQUEST FILE
            try
            {
                string stopFile =
                @"C:\ProgramData\DORMEVEL\commands\clamd_stop.txt";

                // Keeps at most one pending stop file: while an earlier request is still present,
                // no new one is written. The command folder must already exist; otherwise the
                // write throws and the error is logged.
                if (!File.Exists(stopFile))
                    File.WriteAllText(stopFile, "stop");
            }
            catch (Exception ex)
            {
                AppendLog("Stop request error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sixty-second variant of the policy poll. It assigns policyTimer, which
        /// CheckSubscriptionExpiry stops and restarts through null-conditional calls.
        /// </summary>
        private void StartPolicyTimer()
        {
            policyTimer = new System.Windows.Forms.Timer();
            policyTimer.Interval = 60000;
            policyTimer.Tick += async (s, e) =>
            {
                await GetPolicyFromServer();
            };
            policyTimer.Start();
        }

        /// <summary>
        /// Creates a fresh Home page each time and routes its navigation keys through
        /// NavigateToPage.
        /// </summary>
        private void OpenHome()
        {
            frmHome frm = new frmHome();
            frm.OnNavigateTo = (key) => { NavigateToPage(key); };
            PageCall(frm);
        }

        /// <summary>
        /// Keeps one scan dashboard alive across navigations. PageCall skips disposing it, and a
        /// new one is made only when none exists or the old one was disposed.
        /// </summary>
        public frmScanDashboard GetScanDashboardPage()
        {
            if (_scanDashboardPage == null || _scanDashboardPage.IsDisposed)
            {
                _scanDashboardPage = new frmScanDashboard();
            }
            return _scanDashboardPage;
        }

        /// <summary>
        /// Every navigation from Home is refused while the subscription is expired. Keys other than
        /// scan, shredder and web_protection do nothing.
        /// </summary>
        private void NavigateToPage(string key)
        {
            if (Program.IsSubscriptionExpired)
            {
                MessageBox.Show("Your 1-Year Secure NxG Antivirus subscription has expired.\n\nPlease contact your administrator to renew your license.", "Secure NxG - Subscription Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (key == "scan")
            {
                PageCall(GetScanDashboardPage());
            }
            else if (key == "shredder")
            {
                PageCall(new frmFileShredder());
            }
            else if (key == "web_protection")
            {
                PageCall(new frmWebProtection());
            }
        }

        /// <summary>
        /// Tries up to maxRetries times to get clamd running and connected. With the defaults, a
        /// missing executable costs five waits of 3000 ms, 15 seconds in all, before the final
        /// failure message. An exception waits only between attempts, so four waits. A clamd that
        /// is already running just gets a new client and an info refresh.
        /// </summary>
        private async Task StartClamdWithRetryAsync(int maxRetries = 5, int delayMs = 3000)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Check if clamd.exe exists at known path
                    string clamdPath = @"C:\Program Files\ClamAV\clamd.exe";
                    string confPath = @"C:\ProgramData\SecureNxG\SEM\clam.conf";

                    if (!File.Exists(clamdPath))
                    {
                        AppendLog($"[Attempt {attempt}/{maxRetries}] clamd.exe not found, waiting...");
                        await Task.Delay(delayMs);
                        continue;
                    }

                    // Check if already running
                    if (Process.GetProcessesByName("clamd").Any())
                    {
                        AppendLog("✅ clamd is already running. Connecting...");
                        _clam = new ClamAvClient(Program.Config.ClamAV.Host, Program.Config.ClamAV.Port);
                        await RefreshInfoAsync();
                        return;
                    }

                    // Start the process
                    await ClamdShutdown.CloseEarlierInstancesAsync(clamdPath, confPath, graceMs: 3000);
                    // Earlier instances are closed first, with a three-second grace, so that only
                    // one listener holds the port. The two-second pause lets the new daemon start
                    // before RefreshInfoAsync queries it.
                    _clamd = await StartClamdAsync(clamdPath, confPath);
                    AppendLog("✅ clamd started successfully.");
                    await Task.Delay(2000);
                    await RefreshInfoAsync();
                    return; // success - exit loop
                }
                catch (Exception ex)
                {
                    AppendLog($"[Attempt {attempt}/{maxRetries}] Failed: {ex.Message}");
                    // There is no wait after the last failed attempt, so the final message follows
                    // at once.
                    if (attempt < maxRetries)
                        await Task.Delay(delayMs);
                }
            }

            AppendLog("❌ clamd could not start. Please check ClamAV installation.");
        }

        /// <summary>
        /// Checks for an update and stages it. Only a server version strictly newer than
        /// Application.ProductVersion proceeds. The package is downloaded, size-checked and written
        /// to disk, then a command file naming it is dropped for another process to install, after
        /// which this process exits. Every step is appended to a log file in the temp folder.
        /// </summary>
        private async Task CheckForUpdate()
        {
            if (_isUpdating)
                return;

            _isUpdating = true;

            // The update log lives in the user's temp folder and is appended to on every check, so
            // it grows across runs.
            string logPath = Path.Combine(
                Path.GetTempPath(),
                "SecureNxG_update_log.txt"
            );

            try
            {
                File.AppendAllText(
                    logPath,
                    "\n==== CHECK UPDATE START ====\n"
                );

                using (HttpClient client = new HttpClient())
                {
                    // API URL
                    string apiUrl =
                        $"{Program.GetApiHost()}api/checkupdate?clientId={Program.ClientId}";

                    File.AppendAllText(
                        logPath,
                        "API URL: " + apiUrl + "\n"
                    );

                    // API Response
                    string json = await client.GetStringAsync(apiUrl);

                    File.AppendAllText(
                        logPath,
                        "API RESPONSE: " + json + "\n"
                    );

                    // Read dynamically. A missing update field does not equal true, which takes
                    // the no-update branch. A missing version or fileUrl surfaces as an exception
                    // that the catch block logs.
                    dynamic result =
                        JsonConvert.DeserializeObject(json);

                    // NEW UPDATE AVAILABLE
                    if (result.update == true)
                    {
                        // Versions
                        string serverVersion =
                            result.version;

                        string localVersion =
                            Application.ProductVersion;

                        File.AppendAllText(
                            logPath,
                            "Server Version: " + serverVersion + "\n"
                        );

                        File.AppendAllText(
                            logPath,
                            "Local Version: " + localVersion + "\n"
                        );

                        // no update
                        if (new Version(serverVersion) <=
                            new Version(localVersion))
                        {
                            File.AppendAllText(
                                logPath,
                                "No update required\n"
                            );

                            return;
                        }

                        // Download URL
                        string fileUrl = result.fileUrl;

                        // A relative download path is joined to the API host after the host's
                        // trailing slash is trimmed, so a path that starts with a slash yields a
                        // single separator.
                        if (!fileUrl.StartsWith("http"))
                        {
                            fileUrl =
                                Program.GetApiHost().TrimEnd('/') + fileUrl;
                        }

                        File.AppendAllText(
                            logPath,
                            "Download URL: " + fileUrl + "\n"
                        );

                        // update folder
                        string updateFolder =
                            @"C:\ProgramData\SecureNxG";

                        Directory.CreateDirectory(updateFolder);

                        string zipPath =
                            Path.Combine(
                                updateFolder,
                                "update.zip"
                            );

                        File.AppendAllText(
                            logPath,
                            "Downloading update...\n"
                        );

                        // download update
                        byte[] data =
                            await client.GetByteArrayAsync(
                                fileUrl
                            );

                        File.AppendAllText(
                            logPath,
                            "Downloaded Size: " +
                            data.Length +
                            "\n"
                        );

                        // Packages under 100000 bytes are rejected before anything is written, so
                        // a short response never replaces update.zip.
                        if (data.Length < 100000)
                        {
                            File.AppendAllText(
                                logPath,
                                "Invalid package\n"
                            );

                            return;
                        }

                        // Overwrites any earlier update.zip in the same folder.
                        File.WriteAllBytes(
                            zipPath,
                            data
                        );

                        File.AppendAllText(
                            logPath,
                            "ZIP saved: " +
                            zipPath +
                            "\n"
                        );

                        // service command folder
                        string commandFolder = serviceCommandDir;

                        Directory.CreateDirectory(
                            commandFolder
                        );

                        // repeatable unique command file
                        string cmdPath =
                            Path.Combine(
                                commandFolder,
                                $"update_{DateTime.Now.Ticks}.txt"
                            );

                        // The file content is the client id, a pipe, then the zip path. The tick
                        // count in the file name keeps successive update commands apart.
                        File.WriteAllText(
                            cmdPath,
                            $"{Program.ClientId}|{zipPath}"
                        );

                        // Right after this line, Environment.Exit ends the process at once,
                        // without going through the form's closing logic.
                        File.AppendAllText(
                            logPath,
                            "Command created: " +
                            cmdPath +
                            "\n"
                        );

                        // close UI
                        Environment.Exit(0);
                    }
                    else
                    {
                        File.AppendAllText(
                            logPath,
                            "No update available\n"
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(
                    logPath,
                    "ERROR: " +
                    ex.ToString() +
                    "\n"
                );
            }
            finally
            {
                File.AppendAllText(
                    logPath,
                    "==== CHECK UPDATE END ====\n"
                );

                // Cleared on every path, so a later call, such as one from the ReceiveUpdate
                // handler, can check again.
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Fetches the current policy for this client and hands it to ApplyPolicy. It is skipped
        /// entirely while the subscription is expired. Network and parse failures are logged and
        /// leave the last applied state in place.
        /// </summary>
        private async Task GetPolicyFromServer()
        {
            if (Program.IsSubscriptionExpired)
            {
                return;
            }

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string url =
                        $"{Program.GetApiHost()}api/clientpolicy/get?clientId={Program.ClientId}";

                    string json =
                        await client.GetStringAsync(url);

                    dynamic result =
                        JsonConvert.DeserializeObject<dynamic>(json);

                    // The envelope carries success, policy and message. Only the policy object is
                    // re-serialized and read as a PolicyModel.
                    if (result.success == true)
                    {
                        PolicyModel policy =
                            JsonConvert.DeserializeObject<PolicyModel>(
                                result.policy.ToString()
                            );

                        ApplyPolicy(policy);
                    }
                    else
                    {
                        AppendLog(
                            "Policy error: " +
                            result.message
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog(
                    "Policy fetch error: " +
                    ex.Message
                );
            }
        }

        public bool RealtimeEnabled => _realtimeEnabled;

        /// <summary>
        /// Applies one policy snapshot. Order matters: every Apply method sees the new policy while
        /// _policy still holds the previous one, which ApplyFirewallPolicy compares against. The
        /// submenu is then rebuilt so the statuses written through FeatureSettingsManager appear,
        /// and an open web protection page reloads its exclusions. Any exception is shown in a
        /// message box.
        /// </summary>
        private void ApplyPolicy(PolicyModel policy)
        {
            if (Program.IsSubscriptionExpired)
            {
                return;
            }

            try
            {
                ApplyRealtimePolicy(policy);
                ApplyScheduledScanPolicy(policy);

                ApplyUsbPolicy(policy);
                ApplyCameraPolicy(policy);
                ApplyScreenPolicy(policy);
                ApplyAutorunPolicy(policy);
                ApplyFirewallPolicy(policy);
                ApplyWebPolicy(policy);
                // Assigned last, after ApplyFirewallPolicy has read the previous value.
                _policy = policy;

                // Rebuilding reloads settings from FeatureSettingsManager, so the status changes
                // made by the Apply methods above show up in the submenu.
                PopulateFeaturePanel();

                // Refresh open frmWebProtection page if exists to show updated exclusions immediately
                var webProtectionPage = pnlMain.Controls.OfType<frmWebProtection>().FirstOrDefault();
                // Only a web protection page currently hosted in pnlMain is found.
                if (webProtectionPage != null)
                {
                    webProtectionPage.RefreshPolicyExclusions();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        // =====================================================
        // REALTIME POLICY EXECUTION
        // =====================================================

        public bool IsRealtimeOverrideAllowed()
        {
            // Always allows a realtime override.
            return true;
        }

        public void InvokeApplyRealtimePolicy()
        {
            // With no server policy yet, a default that enables realtime and allows overrides is
            // used, so the pause file and the user XML still take effect.
            ApplyRealtimePolicy(_policy ?? new PolicyModel { realtimeEnabled = true, allowClientOverride = true });
        }

        /// <summary>
        /// Resolves the realtime state from three sources in priority order: an active pause file
        /// turns protection off; otherwise the user XML file decides; otherwise the server value
        /// stands. The result updates both flags, the feature status, the guard and, if one exists,
        /// the realtime page.
        /// </summary>
        private void ApplyRealtimePolicy(PolicyModel policy)
        {
            try
            {
                string xmlPath =
                @"C:\ProgramData\EltavikAV\RealtimePolicy.xml";

                string pauseFile =
                @"C:\ProgramData\SecureNxG\realtime_pause.until";

                // Pause file rules: the literal text restart pauses until the app restarts. Any
                // text that DateTime.TryParse accepts pauses until that moment, and the file is
                // deleted once that moment has passed. Any other text is ignored, and the file is
                // left in place.
                bool isPaused = false;
                if (File.Exists(pauseFile))
                {
                    try
                    {
                        string pauseVal = File.ReadAllText(pauseFile).Trim();
                        if (pauseVal == "restart")
                        {
                            isPaused = true;
                        }
                        else if (DateTime.TryParse(pauseVal, out DateTime pauseUntil))
                        {
                            if (DateTime.Now < pauseUntil)
                            {
                                isPaused = true;
                            }
                            else
                            {
                                File.Delete(pauseFile);
                            }
                        }
                    }
                    catch { }
                }

                // The server value is the default, which the pause branch or the XML branch may
                // replace.
                bool enabled = policy.realtimeEnabled;

                if (isPaused)
                {
                    enabled = false;
                    AppendLog("⏸️ Realtime protection temporarily paused by user");
                }
                else if (File.Exists(xmlPath))
                {
                    try
                    {
                        XDocument doc =
                        XDocument.Load(xmlPath);

                        // A missing Enabled element reads as false, so an XML file without it
                        // turns protection off. A value that bool.Parse rejects throws; the error
                        // is logged and the server value stays in effect.
                        enabled =
                        bool.Parse(
                            doc.Root.Element(
                                "Enabled")?.Value
                                ?? "false"
                        );

                        AppendLog(
                        "✅ Using USER realtime policy (XML)"
                        );
                    }
                    catch (Exception ex)
                    {
                        AppendLog(
                        "Realtime XML error: " +
                        ex.Message
                        );
                    }
                }
                else
                {
                    AppendLog(
                    "Using SERVER realtime policy"
                    );
                }

                // Both fields are written together, so RealtimeEnabled and RealtimePolicyEnabled
                // agree after every apply.
                _realtimeEnabled = enabled;
                RealtimePolicyEnabled = enabled;
                FeatureSettingsManager.UpdateStatus("Real-Time Scanning", enabled ? "On" : "Off");

                if (enabled)
                {
                    _guard?.Resume();
                    AppendLog("Realtime protection ENABLED");
                }
                else
                {
                    _guard?.Pause();
                    AppendLog("Realtime protection DISABLED");
                }

                // Update UI toggle
                _realtimePage?.UpdateRealtimeUI(enabled);
            }
            catch (Exception ex)
            {
                AppendLog(
                "Realtime policy error: " +
                ex.Message
                );
            }
        }

        /// <summary>
        /// Watches the realtime XML file and re-runs ApplyRealtimePolicy with the last server
        /// policy on each write. The folder is created first, because FileSystemWatcher needs an
        /// existing directory.
        /// </summary>
        private void StartRealtimePolicyWatcher()
        {
            string folder =
            @"C:\ProgramData\EltavikAV";

            string file =
            "RealtimePolicy.xml";

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            _realtimePolicyWatcher =
            new FileSystemWatcher(folder, file);

            // Only last-write changes raise events. Deleting or renaming the file does not trigger
            // a reapply; the next policy refresh picks that up.
            _realtimePolicyWatcher.NotifyFilter =
            NotifyFilters.LastWrite;

            // Runs on a thread-pool thread. The short sleep lets the writer finish before the file
            // is read. One save may raise several events, and each of them reapplies. Changes are
            // ignored until a server policy has arrived.
            _realtimePolicyWatcher.Changed += (s, e) =>
            {
                try
                {
                    System.Threading.Thread.Sleep(200);

                    // server policy reload
                    if (_policy != null)
                    {
                        AppendLog(
                        "🔄 Realtime XML changed → applying..."
                        );

                        ApplyRealtimePolicy(_policy);
                    }
                }
                catch { }
            };

            _realtimePolicyWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Re-evaluates only the scheduled scan part of the last policy. Nothing happens before a
        /// first policy has been applied.
        /// </summary>
        public void RefreshPolicy()
        {

            if (_policy != null)
            {
                ApplyScheduledScanPolicy(_policy);
            }
        }

        /// <summary>
        /// With no policy yet, overrides count as allowed.
        /// </summary>
        public bool IsScheduledScanOverrideAllowed()
        {
            return _policy?.allowClientOverride ?? true;
        }

        /// <summary>
        /// Chooses the scan schedule. When the policy allows client override and the user XML
        /// exists, that file wins: disabled stops the scheduler, and a parseable time starts it. An
        /// unreadable file or time falls through to the server schedule, which stops the scheduler
        /// for an empty or Disabled type and starts it when its time parses.
        /// </summary>
        private void ApplyScheduledScanPolicy(PolicyModel policy)
        {
            AppendLog("Scheduled Scan Type: " + policy.ScheduledScanType);
            bool clientOverride = policy.allowClientOverride;
            string xmlPath = @"C:\ProgramData\EltavikAV\ScanSchedule.xml";

            // =========================
            // 1. USER CUSTOM SCHEDULE
            // =========================
            if (clientOverride && File.Exists(xmlPath))
            {
                try
                {
                    XDocument doc = XDocument.Load(xmlPath);

                    // Check if enabled
                    bool enabled = bool.Parse(doc.Root.Element("Enabled")?.Value ?? "false");
                    if (!enabled)
                    {
                        StopScheduledScan();
                        AppendLog("User disabled scheduled scan");
                        return;
                    }

                    string freq = doc.Root.Element("CustomSchedule")?.Element("Frequency")?.Value;
                    string time = doc.Root.Element("CustomSchedule")?.Element("Time")?.Value;

                    // Day codes come from Day elements whose set attribute is true, as the first
                    // three letters of their name, upper-cased: a day named Monday becomes MON. A
                    // name shorter than three letters throws, which sends control to the catch
                    // block.
                    var days = doc.Root
                        .Element("CustomSchedule")?
                        .Element("Days")?
                        .Elements("Day")
                        .Where(d => (string)d.Attribute("set") == "true")
                        .Select(d => d.Attribute("name")?.Value.Substring(0, 3).ToUpper());

                    // Days are joined with commas, for example MON,WED. The timer later tests
                    // membership with a substring search.
                    string daysStr = string.Join(",", days ?? new List<string>());

                    // TimeSpan.TryParse reads a value like 14:30 as 14 hours 30 minutes. If
                    // parsing fails, the user file is ignored and the server schedule is used
                    // instead.
                    if (TimeSpan.TryParse(time, out TimeSpan t))
                    {
                        StartScheduledScan(t, freq, daysStr);
                        AppendLog("✅ Using USER custom schedule (XML)");
                        FeatureSettingsManager.UpdateStatus("Scheduled Scans", "On");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    AppendLog("User schedule error: " + ex.Message);
                }
            }

            // Reached when no user schedule applies. An empty or Disabled type turns the scheduler
            // off and marks the feature Off.
            if (string.IsNullOrEmpty(policy.ScheduledScanType) || policy.ScheduledScanType == "Disabled")
            {
                StopScheduledScan();
                FeatureSettingsManager.UpdateStatus("Scheduled Scans", "Off");
                AppendLog("Policy disabled scheduled scan");
                return;
            }

            // Only the time of day is used: 02:30 parses to today at 02:30 and yields 02:30:00. If
            // the time does not parse, the scheduler keeps whatever it was running before.
            if (DateTime.TryParse(policy.ScheduledScanTime, out DateTime dt))
            {
                StartScheduledScan(dt.TimeOfDay, policy.ScheduledScanType, policy.ScheduledDays);
                FeatureSettingsManager.UpdateStatus("Scheduled Scans", "On");
                AppendLog("Using POLICY schedule");
            }
        }

        /// <summary>
        /// Records the time, type and days that ScheduledScanTimer_Tick reads. The timer is created
        /// and started only when none exists; later calls just replace these fields.
        /// </summary>
        public void StartScheduledScan(TimeSpan time, string type, string days)
        {
            scheduledTime = time;
            scheduledType = type;
            scheduledDays = days;

            if (scheduledScanTimer == null)
            {
                scheduledScanTimer = new System.Windows.Forms.Timer();
                // Ticks every 30 seconds, so each minute gets at least one tick. The tick
                // handler's one-minute guard prevents a second run within the same minute.
                scheduledScanTimer.Interval = 30000;
                scheduledScanTimer.Tick += ScheduledScanTimer_Tick;
                scheduledScanTimer.Start();
            }

            AppendLog($"Scheduler started → {type} at {time}");
        }

        /// <summary>
        /// Stops the timer, releases it and nulls the field, so the next StartScheduledScan creates
        /// a fresh one.
        /// </summary>
        private void StopScheduledScan()
        {
            if (scheduledScanTimer != null)
            {
                scheduledScanTimer.Stop();
                scheduledScanTimer.Dispose();
                scheduledScanTimer = null;
            }

            AppendLog("Scheduled scan disabled");
        }

        /// <summary>
        /// Starts the scan when the current hour and minute equal the scheduled time. Example:
        /// scheduled 02:30, type Weekly, days MON,WED. On a Wednesday, the tick at 02:30:10 runs
        /// the scan and records lastScanRun; the tick at 02:30:40 is stopped by the one-minute
        /// guard. Any type other than Daily, Weekly or Monthly is limited only by that guard.
        /// </summary>
        private void ScheduledScanTimer_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;

            // Time match
            if (now.Hour != scheduledTime.Hours || now.Minute != scheduledTime.Minutes)
                return;

            // Prevent multiple runs same minute
            if ((now - lastScanRun).TotalMinutes < 1)
                return;

            // The DayOfWeek name is cut to three letters and upper-cased, so Wednesday becomes
            // WED, to match the stored day codes.
            string today = now.DayOfWeek.ToString().Substring(0, 3).ToUpper();

            if (scheduledType == "Daily")
            {
                if (lastScanRun.Date == now.Date)
                    return;
            }
            else if (scheduledType == "Weekly")
            {
                // Weekly and Monthly both require today's code in the days string and allow one
                // run per date, so both need a non-null days string.
                if (!scheduledDays.ToUpper().Contains(today))
                    return;

                if (lastScanRun.Date == now.Date)
                    return;
            }
            else if (scheduledType == "Monthly")
            {
                if (!scheduledDays.ToUpper().Contains(today))
                    return;

                // run only once per day
                if (lastScanRun.Date == now.Date)
                    return;
            }

            // Recorded before the scan starts, so a scan that throws still counts as this slot's
            // run.
            lastScanRun = now;

            AppendLog("Scheduled scan triggered");
            RunScheduledScan();
        }

        /// <summary>
        /// Hosts a visible quick scan page. It reposts itself to the UI thread when needed, and any
        /// error while starting is logged.
        /// </summary>
        private void RunScheduledScan()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => RunScheduledScan()));
                return;
            }

            try
            {
                AppendLog("Scheduled scan starting visual Quick Scan...");
                frmScan frm = new frmScan("Quick");
                PageCall(frm);
                frm.StartScan();
                AppendLog("Scheduled scan visual UI started successfully.");
            }
            catch (Exception ex)
            {
                AppendLog("Scheduled scan error: " + ex.Message);
            }
        }

        /// <summary>
        /// Scans a folder tree depth first, files before subfolders, and quarantines each infected
        /// file. An error on one file or folder is swallowed, so the walk continues. Requires _clam
        /// to be set.
        /// </summary>
        private async Task ScanDirectory(string path)
        {
            try
            {
                foreach (string file in Directory.GetFiles(path))
                {
                    try
                    {
                        if (!File.Exists(file))
                            continue;

                        var (infected, signature) =
                        await _clam.ScanAndParseAsync(file);

                        if (infected)
                        {
                            AppendLog("Threat detected: " + file);

                            QuarantineSelectedFile(file);
                        }
                    }
                    catch { }
                }

                foreach (string dir in Directory.GetDirectories(path))
                {
                    try
                    {
                        await ScanDirectory(dir);
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes a USB command file named usb_ plus the tick count. The calling thread then sleeps
        /// 200 ms and logs whether the file is still there, which shows whether it had already been
        /// consumed.
        /// </summary>
        private void SendUsbCommand(string command)
        {
            try
            {
                if (!Directory.Exists(serviceCommandDir))
                {
                    Directory.CreateDirectory(serviceCommandDir);
                    AppendLog("Directory created: " + serviceCommandDir);
                }

                string file = "usb_" + DateTime.Now.Ticks.ToString() + ".txt";
                string fullPath = Path.Combine(serviceCommandDir, file);

                // 🔴 File write karo
                File.WriteAllText(fullPath, command);

                // 🔥 200ms baad check karo - exist karta hai ya service ne lele liya
                System.Threading.Thread.Sleep(200);
                if (File.Exists(fullPath))
                {
                    // File abhi bhi hai — service ne abhi tak process nahi ki
                    AppendLog("✅ File confirmed exists: " + fullPath);
                }
                else
                {
                    // Service ne file delete kar di — means it worked!
                    AppendLog("❌ File was deleted immediately — service picked it up already");
                }

                AppendLog("USB command sent: " + fullPath + " | " + command);
            }
            catch (Exception ex)
            {
                AppendLog("❌ ERROR: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only when the block flag changes, so the five-second policy refresh does not repeat
        /// commands or toasts. Example: false then true sends block once; a later true sends
        /// nothing; a return to false sends unblock.
        /// </summary>
        private void ApplyUsbPolicy(PolicyModel policy)
        {
            if (_usbAccessBlocked != policy.usbAccessBlocked)
            {
                _usbAccessBlocked =
                policy.usbAccessBlocked;

                if (policy.usbAccessBlocked)
                {
                    SendUsbCommand("block");
                    AppendLog("USB storage BLOCKED by admin policy");

                    ShowToast(
                    "USB Blocked",
                    "Pen drive access is disabled by your organization policy."
                    );
                    FeatureSettingsManager.UpdateStatus("USB Access", "Blocked");
                }
                else
                {
                    SendUsbCommand("unblock");
                    AppendLog("USB storage ALLOWED by admin policy");

                    ShowToast(
                    "USB Allowed",
                    "Pen drive access is now allowed. Please unplug and replug your pen drive."
                    );
                    FeatureSettingsManager.UpdateStatus("USB Access", "Allowed");
                }
            }
        }

        /// <summary>
        /// Shared writer for the camera, screen and autorun commands. The file name starts with the
        /// device type plus the tick count, and the content is the command word.
        /// </summary>
        private void SendDeviceCommand(string deviceType, string command)
        {
            try
            {
                if (!Directory.Exists(serviceCommandDir))
                    Directory.CreateDirectory(serviceCommandDir);

                string file = $"{deviceType}_{DateTime.Now.Ticks}.txt";
                string fullPath = Path.Combine(serviceCommandDir, file);

                File.WriteAllText(fullPath, command);

                AppendLog($"{deviceType} command sent: {fullPath} | {command}");
            }
            catch (Exception ex)
            {
                AppendLog("❌ SendDeviceCommand ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Same change-only pattern as ApplyUsbPolicy, applied to the webcam flag.
        /// </summary>
        private void ApplyCameraPolicy(PolicyModel policy)
        {
            if (_cameraDisabled != policy.cameraDisabled)
            {
                _cameraDisabled = policy.cameraDisabled;

                if (policy.cameraDisabled)
                {
                    SendDeviceCommand("camera", "block");
                    AppendLog("Camera BLOCKED by admin policy");
                    ShowToast("Webcam Blocked", "Webcam access is disabled by organization policy.");
                    FeatureSettingsManager.UpdateStatus("Webcam Access", "Blocked");
                }
                else
                {
                    SendDeviceCommand("camera", "unblock");
                    AppendLog("Camera ALLOWED by admin policy");
                    ShowToast("Webcam Allowed", "Webcam access is now allowed.");
                    FeatureSettingsManager.UpdateStatus("Webcam Access", "Allowed");
                }
            }
        }


        /// <summary>
        /// Change-only handling for the screen capture flag.
        /// </summary>
        private void ApplyScreenPolicy(PolicyModel policy)
        {
            if (_screenCaptureBlocked != policy.screenCaptureBlocked)
            {
                _screenCaptureBlocked = policy.screenCaptureBlocked;

                if (policy.screenCaptureBlocked)
                {
                    SendDeviceCommand("screen", "block");
                    AppendLog("Screen Capture BLOCKED by admin policy");
                    ShowToast("Screen Capture Blocked", "Screenshots and video recording are disabled.");
                    FeatureSettingsManager.UpdateStatus("Screen Capture", "Blocked");
                }
                else
                {
                    SendDeviceCommand("screen", "unblock");
                    AppendLog("Screen Capture ALLOWED by admin policy");
                    ShowToast("Screen Capture Allowed", "Screenshots and video recording are now allowed.");
                    FeatureSettingsManager.UpdateStatus("Screen Capture", "Allowed");
                }
            }
        }



        /// <summary>
        /// Change-only handling for the autorun flag.
        /// </summary>
        private void ApplyAutorunPolicy(PolicyModel policy)
        {
            if (_blockAutorun != policy.blockAutorun)
            {
                _blockAutorun = policy.blockAutorun;

                if (policy.blockAutorun)
                {
                    SendDeviceCommand("autorun", "block");
                    AppendLog("USB AutoRun BLOCKED by admin policy");
                    ShowToast("USB Autorun Blocked", "AutoRun is disabled by organization policy.");
                    FeatureSettingsManager.UpdateStatus("USB Autorun", "Blocked");
                }
                else
                {
                    SendDeviceCommand("autorun", "unblock");
                    AppendLog("USB AutoRun ALLOWED by admin policy");
                    ShowToast("USB Autorun Allowed", "AutoRun is now allowed.");
                    FeatureSettingsManager.UpdateStatus("USB Autorun", "Allowed");
                }
            }
        }

        /// <summary>
        /// Firewall handling has two modes. When the new policy allows client override, the local
        /// block list is rebuilt from the user's rules and no command is sent. Otherwise the server
        /// state is applied: while the user has not overridden it, an enable or disable command is
        /// written on every call, followed by the server's block list.
        /// </summary>
        private void ApplyFirewallPolicy(PolicyModel policy)
        {
            if (policy == null) return;

            // Strict server override based on Policy
            if (policy.allowClientOverride)
            {
                SyncBlockedAppsWithLocalRules();
                FeatureSettingsManager.UpdateStatus("Advanced Firewall", _currentFirewallState ? "On" : "Off");
                return; // Skip applying local firewall changes entirely!
            }

            // Resets the user override in three cases: the first policy, a previous policy that
            // allowed overrides, or a change in the server's firewall flag.
            if (_policy == null || _policy.allowClientOverride || _policy.firewallEnabled != policy.firewallEnabled)
            {
                _userOverriddenFirewall = false; // Sync server on first run, when override is withdrawn or if server state changed
            }

            if (!_userOverriddenFirewall)
            {
                _currentFirewallState = policy.firewallEnabled;
                
                string action = _currentFirewallState ? "enable" : "disable";
                // In this branch the command is sent on every call, not only when the state
                // changes.
                SendFirewallCommand(action);
                AppendLog($"Policy firewall applied: {_currentFirewallState}");

                if (_currentFirewallState && !string.IsNullOrEmpty(policy.BlockedExecutablesList))
                {
                    // Names may be separated by line breaks or semicolons. For example, a;b
                    // followed by c on a new line gives a, b and c, after trimming and dropping
                    // blanks.
                    var appsToBlock = policy.BlockedExecutablesList.Split(new[] { '\r','\n',';'}, StringSplitOptions.RemoveEmptyEntries)
                               .Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                    
                    try
                    {
                        string dormevelDir = @"C:\ProgramData\DORMEVEL";
                        if (!Directory.Exists(dormevelDir)) Directory.CreateDirectory(dormevelDir);
                        // The list file is replaced with exactly the server's names, so entries
                        // added through AddBlockedAppLocal do not survive this write.
                        File.WriteAllLines(@"C:\ProgramData\DORMEVEL\blocked_apps.txt", appsToBlock);
                    }
                    catch (Exception ex)
                    {
                        AppendLog("Error writing blocked_apps.txt: " + ex.Message);
                    }

                    foreach (var app in appsToBlock)
                    {
                        BlockAppByName(app);
                    }
                }
                else
                {
                    // When the firewall is off or the server gives no list, the block list file is
                    // deleted.
                    try
                    {
                        string blockedFile = @"C:\ProgramData\DORMEVEL\blocked_apps.txt";
                        if (File.Exists(blockedFile)) File.Delete(blockedFile);
                    }
                    catch { }
                }
            }
            FeatureSettingsManager.UpdateStatus("Advanced Firewall", _currentFirewallState ? "On" : "Off");
        }

        /// <summary>
        /// Rebuilds the block list file from the local rules JSON, keeping the names of rules whose
        /// Action is Block, compared without case. Nothing changes when the rules file is absent,
        /// empty or parses to null.
        /// </summary>
        public void SyncBlockedAppsWithLocalRules()
        {
            try
            {
                string rulesFile = @"C:\ProgramData\DORMEVEL\firewall_rules.json";
                if (!File.Exists(rulesFile)) return;

                string json = "";
                // Opened with FileShare.ReadWrite, so the read succeeds while another writer holds
                // the file open.
                using (var fs = new FileStream(rulesFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                    json = sr.ReadToEnd();

                if (string.IsNullOrEmpty(json)) return;

                // Parse the JSON to get rules
                var rules = JsonConvert.DeserializeObject<List<FirewallRuleModel>>(json);
                // A rule whose Action is null throws inside the query below. Control then ends in
                // the catch block, and the old list file is kept.
                if (rules == null) return;

                // Extract blocked apps (rules with action="Block")
                var appsToBlock = rules
                    .Where(r => r.Action.Equals("Block", StringComparison.OrdinalIgnoreCase))
                    .Select(r => r.Name)
                    .Where(name => !string.IsNullOrEmpty(name))
                    .ToList();

                // Write the blocked apps list
                File.WriteAllLines(@"C:\ProgramData\DORMEVEL\blocked_apps.txt", appsToBlock);
            }
            catch (Exception ex)
            {
                AppendLog("Error syncing blocked apps: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one executable name to the block list file unless it is already there, ignoring
        /// case. The file is rewritten trimmed and without blank lines.
        /// </summary>
        public void AddBlockedAppLocal(string exeName)
        {
            try
            {
                string blockedAppsFile = @"C:\ProgramData\DORMEVEL\blocked_apps.txt";
                List<string> currentApps = new List<string>();
                if (File.Exists(blockedAppsFile))
                {
                    currentApps = File.ReadAllLines(blockedAppsFile)
                        .Select(s => s.Trim())
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToList();
                }

                if (!currentApps.Contains(exeName, StringComparer.OrdinalIgnoreCase))
                {
                    currentApps.Add(exeName);
                    File.WriteAllLines(blockedAppsFile, currentApps);
                }
            }
            catch (Exception ex)
            {
                AppendLog("Error adding blocked app local: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes every entry equal to the name, ignoring case, and rewrites the file only if
        /// something was removed.
        /// </summary>
        public void RemoveBlockedAppLocal(string exeName)
        {
            try
            {
                string blockedAppsFile = @"C:\ProgramData\DORMEVEL\blocked_apps.txt";
                if (File.Exists(blockedAppsFile))
                {
                    var currentApps = File.ReadAllLines(blockedAppsFile)
                        .Select(s => s.Trim())
                        .Where(s => !string.IsNullOrEmpty(s))
                        .ToList();
                    
                    if (currentApps.RemoveAll(s => s.Equals(exeName, StringComparison.OrdinalIgnoreCase)) > 0)
                    {
                        File.WriteAllLines(blockedAppsFile, currentApps);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog("Error removing blocked app local: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends path-based block commands for an executable name. It covers the main module of
        /// each running process with that name, then each of several standard install locations
        /// where the file exists. The rule name is Blocked_ plus the name without its extension.
        /// </summary>
        private void BlockAppByName(string exeName)
        {
            try
            {
                // 1. Block the executables of running processes if found
                string procName = System.IO.Path.GetFileNameWithoutExtension(exeName);
                foreach (var proc in Process.GetProcessesByName(procName))
                {
                    try
                    {
                        // Reading MainModule can throw for processes this one cannot inspect; such
                        // processes are skipped.
                        string fullPath = proc.MainModule.FileName;
                        if (!string.IsNullOrEmpty(fullPath))
                        {
                            SendFirewallCommand("block", "Blocked_" + procName, fullPath);
                        }
                    }
                    catch { }
                }

                // 2. Add common isolated or portable installation paths
                List<string> searchPaths = new List<string>
                {
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), exeName),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), exeName),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), exeName),
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), exeName)
                };

                // Specific portable check for AnyDesk (very common evasion path)
                if (exeName.ToLower().Contains("anydesk"))
                {
                    // For the two name fragments checked here, vendor subfolders under the program
                    // and app data folders are added to the search list.
                    searchPaths.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "AnyDesk", "AnyDesk.exe"));
                    searchPaths.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AnyDesk", "AnyDesk.exe"));
                    searchPaths.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnyDesk", "AnyDesk.exe"));
                }
                
                // Specific portable check for TeamViewer
                if (exeName.ToLower().Contains("teamviewer"))
                {
                    searchPaths.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TeamViewer", "TeamViewer.exe"));
                    searchPaths.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeamViewer", "TeamViewer.exe"));
                }

                foreach (var path in searchPaths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        SendFirewallCommand("block", "Blocked_" + procName, path);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog("Error blocking app " + exeName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a three-line command file: the command, the rule name and the executable path,
        /// with empty lines when the last two are not given. The command folder is created if
        /// needed. Write errors propagate to the caller.
        /// </summary>
        public void SendFirewallCommand(string command, string ruleName = "", string exePath = "")
        {
            if (!Directory.Exists(serviceCommandDir))
                Directory.CreateDirectory(serviceCommandDir);

            string file = "fw_" + DateTime.Now.Ticks.ToString() + ".txt";
            File.WriteAllLines(Path.Combine(serviceCommandDir, file),
                new string[] { command, ruleName, exePath });

            AppendLog("FW command → " + command + " | " + ruleName);
        }

        /// <summary>
        /// Applies a user firewall choice only when the current policy allows client override; with
        /// no policy yet, it is refused. The choice stays in force until ApplyFirewallPolicy resets
        /// the override.
        /// </summary>
        public void SetUserFirewallOverride(bool enabled)
        {
            if (!(_policy?.allowClientOverride ?? false))
            {
                AppendLog("Override blocked by policy");
                return;
            }

            _userOverriddenFirewall = true;
            _currentFirewallState = enabled;
            SendFirewallCommand(enabled ? "enable" : "disable");
            AppendLog("User override firewall: " + enabled);
        }

        public bool IsFirewallOn()
        {
            return _currentFirewallState;
        }

        /// <summary>
        /// Returns true when no policy has been received yet.
        /// </summary>
        public bool IsFirewallOverrideAllowed()
        {
            return _policy?.allowClientOverride ?? true;
        }

        private string CleanDomain(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";

            string d = input.Trim().ToLower();

            if (d.StartsWith("http://")) d = d.Substring(7);
            else if (d.StartsWith("https://")) d = d.Substring(8);

            int slashIdx = d.IndexOf('/');
            if (slashIdx >= 0) d = d.Substring(0, slashIdx);

            int colonIdx = d.IndexOf(':');
            if (colonIdx >= 0) d = d.Substring(0, colonIdx);

            return d;
        }

        /// <summary>
        /// Builds the combined web filter payload: the server's block and trust lists cleaned by
        /// CleanDomain, plus the local config lists when override is allowed. A new command file is
        /// written only when the serialized payload differs from the last one sent, while the
        /// feature status is updated on every call.
        /// </summary>
        private void ApplyWebPolicy(PolicyModel policy)
        {
            try
            {
                // 1. Server's Blocked Sites
                List<string> finalBlocked = new List<string>();
                if (!string.IsNullOrEmpty(policy.BlockedWebsitesList))
                {
                    // Server entries are cleaned but not de-duplicated; duplicates are removed
                    // only in the merge below.
                    finalBlocked = policy.BlockedWebsitesList.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Select(s => CleanDomain(s)).Where(s => !string.IsNullOrEmpty(s)).ToList();
                }

                // 2. Server's Trusted Sites
                List<string> finalTrusted = new List<string>();
                if (!string.IsNullOrEmpty(policy.TrustedWebsitesList))
                {
                    finalTrusted = policy.TrustedWebsitesList.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                               .Select(s => CleanDomain(s)).Where(s => !string.IsNullOrEmpty(s)).ToList();
                }

                // 3. Merge local config if override is allowed
                if (policy.allowClientOverride)
                {
                    try
                    {
                        // Local lists are appended after the server lists and de-duplicated
                        // without case, so server entries keep their place at the front.
                        var localConfig = ConfigManager.Load();
                        if (localConfig != null)
                        {
                            // Merge local blocked sites into final lists
                            finalBlocked = finalBlocked.Concat(localConfig.BlockedSites)
                                                       .Select(s => CleanDomain(s))
                                                       .Where(s => !string.IsNullOrEmpty(s))
                                                       .Distinct(StringComparer.OrdinalIgnoreCase)
                                                       .ToList();

                            // Merge local trusted sites into final lists
                            finalTrusted = finalTrusted.Concat(localConfig.TrustedSites)
                                                       .Select(s => CleanDomain(s))
                                                       .Where(s => !string.IsNullOrEmpty(s))
                                                       .Distinct(StringComparer.OrdinalIgnoreCase)
                                                       .ToList();
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog("Error loading local config during merge: " + ex.Message);
                    }
                }

                // Enabled is taken straight from the policy, and the lists are sent alongside it
                // in either case.
                var payload = new
                {
                    Enabled = policy.webFilterEnabled,
                    Blocked = finalBlocked,
                    Trusted = finalTrusted
                };

                string webJson = JsonConvert.SerializeObject(payload);
                
                // Check if hash changed to avoid unnecessary service reload
                string newHash = webJson.GetHashCode().ToString();
                // Compares hash strings of the JSON rather than the JSON itself. Identical
                // payloads in the same process give identical hashes.
                if (_lastWebPolicyHash == newHash)
                {
                    AppendLog("Web policy unchanged, skipping...");
                }
                else
                {
                    _lastWebPolicyHash = newHash;

                    // Send to service command folder
                    string webFile = Path.Combine(serviceCommandDir, "web_" + DateTime.Now.Ticks.ToString() + ".json");
                    File.WriteAllText(webFile, webJson);
                    AppendLog("Web policy sent to service");
                }

                FeatureSettingsManager.UpdateStatus("Web Protection", policy.webFilterEnabled ? "On" : "Off");
            }
            catch (Exception ex)
            {
                AppendLog("Web policy error: " + ex.Message);
                FeatureSettingsManager.UpdateStatus("Web Protection", "Error");
            }
        }


        // =====================================================
        // SIGNALR
        // =====================================================

        private async Task ConnectToSignalR()
        {
            // Connects to the update hub with automatic reconnect. A ReceiveUpdate push runs
            // CheckForUpdate without using the pushed version. After connecting, the client
            // registers its id.
            _hubConnection = new HubConnectionBuilder()
            .WithUrl(Program.GetApiHost() + "updateHub")
            .WithAutomaticReconnect()
            .Build();

            _hubConnection.On<string>(
            "ReceiveUpdate",
            async (version) =>
            {
                await CheckForUpdate();
            });

            await _hubConnection.StartAsync();

            await _hubConnection.InvokeAsync(
            "RegisterClient",
            Program.ClientId
            );
        }

        /// <summary>
        /// Reports this build's ProductVersion to the server through query parameters, with no
        /// body. Every failure is swallowed.
        /// </summary>
        private async Task UpdateClientVersion()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string version =
                    Application.ProductVersion;

                    string url =
                    $"{Program.GetApiHost()}api/updateclientversion?clientId={Program.ClientId}&version={version}";

                    await client.PostAsync(
                    url,
                    null
                    );
                }
            }
            catch { }
        }


        private void DB()
        {
            var db = new DatabaseHelper("users.db", "<db-password>");
            var users = db.Table<UserInfo>();
            users.Insert(new UserInfo { Name = "SampleUser", Email = "user@example.com" });
            var list = users.Where(u => u.Name == "SampleUser").ToList();
            users.Update(u => u.Name == "SampleUser", u => u.Email = "new.user@example.com");
            users.Delete(u => u.Email == "new.user@example.com");
        }

        /// <summary>
        /// Moves a detected file into quarantine through the guard, records it in
        /// QuarantineDatabase, reports it to the server and shows a toast. If the file is gone, or
        /// the guard returns no path, it logs and stops before recording anything.
        /// </summary>
        private void QuarantineSelectedFile(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    AppendLog("Quarantine failed: file does not exist");
                    return;
                }

                // Makes sure the quarantine folder and XML file exist before the guard moves the
                // file.
                EnsureQuarantineEnvironment();

                // With _guard null, this yields null and the quarantine is logged as failed.
                string? quarantinedPath = _guard?.TryQuarantine(file, "Detected by RealtimeGuard");

                if (string.IsNullOrEmpty(quarantinedPath))
                {
                    AppendLog("Failed to quarantine file: " + file);
                    return;
                }

                // Location is the path returned by the guard, and OriginalLocation is the file's
                // former path.
                var item = new QuarantineItem
                {
                    FileName = Path.GetFileName(file),
                    ThreatId = "Detected threat",
                    QuarantinedAt = DateTime.Now,
                    Location = quarantinedPath,
                    OriginalLocation = file,
                    Details = "File quarantined by antivirus engine"
                };

                // STORE IN QUARANTINE DATABASE
                QuarantineDatabase.InsertItem(item);

                AppendLog("File quarantined: " + quarantinedPath);

                // REPORT TO SERVER
                ThreatReporter.ReportThreatAsync(
                    "Scheduled/USB Scan",
                    file,
                    "Detected threat",
                    "Quarantined"
                );

                // SAFE UI UPDATE
                if (this.InvokeRequired)
                {
                    // When called off the UI thread, the toast is posted to the UI thread instead
                    // of being shown directly.
                    this.BeginInvoke(new Action(() =>
                    {
                        ShowToast(
                            "Threat quarantined",
                            Path.GetFileName(file)
                        );
                    }));
                }
                else
                {
                    ShowToast(
                        "Threat quarantined",
                        Path.GetFileName(file)
                    );
                }
            }
            catch (Exception ex)
            {
                AppendLog("Quarantine error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the quarantine list from XML. A missing file and any read or parse error both
        /// yield an empty list.
        /// </summary>
        private List<QuarantineItem> LoadFromXml()
        {
            try
            {
                if (!File.Exists(quarantineXmlPath))
                    return new List<QuarantineItem>();

                XmlSerializer serializer = new XmlSerializer(typeof(List<QuarantineItem>));
                using (var fs = new FileStream(quarantineXmlPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
                {
                    return (List<QuarantineItem>)serializer.Deserialize(fs);
                }
            }
            catch
            {
                return new List<QuarantineItem>();
            }
        }

        /// <summary>
        /// FileMode.Create truncates, so the file ends up holding exactly the given list.
        /// FileShare.None keeps other openers out during the write.
        /// </summary>
        private void SaveToXml(List<QuarantineItem> items)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<QuarantineItem>));
                using (var fs = new FileStream(quarantineXmlPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(fs, items);
                }
            }
            catch (Exception ex)
            {
                AppendLog("Error saving quarantine XML: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the quarantine folder and, if absent, an XML file holding an empty list, so
        /// LoadFromXml finds a valid document.
        /// </summary>
        private void EnsureQuarantineEnvironment()
        {
            try
            {
                if (!Directory.Exists(_quarantineFolder))
                {
                    Directory.CreateDirectory(_quarantineFolder);
                }

                if (!File.Exists(quarantineXmlPath))
                {
                    var empty = new List<QuarantineItem>();

                    XmlSerializer serializer = new XmlSerializer(typeof(List<QuarantineItem>));

                    using (FileStream fs = new FileStream(
                        quarantineXmlPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        serializer.Serialize(fs, empty);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendLog("Quarantine setup error: " + ex.Message);
            }
        }

        /// <summary>
        /// Subscribes to WMI process start events and hands each one to ProcessStarted. A setup
        /// failure is logged and leaves the watcher off.
        /// </summary>
        private void StartProcessProtection()
        {
            try
            {
                // Win32_ProcessStartTrace raises one event per started process.
                WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");

                processWatcher = new ManagementEventWatcher(query);
                processWatcher.EventArrived += new EventArrivedEventHandler(ProcessStarted);

                processWatcher.Start();

                AppendLog("Process protection started");
            }
            catch (Exception ex)
            {
                AppendLog("Process protection error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a WMI thread for each new process. It resolves the executable, scans it with the
        /// clamd client and, on a hit, kills the process, quarantines the file and shows a toast.
        /// Any error, for example when the process has already exited, ends the handler silently.
        /// </summary>
        private async void ProcessStarted(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // The event's ProcessID property identifies the new process.
                int pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);
                Process proc = Process.GetProcessById(pid);

                string path = proc.MainModule.FileName;

                if (!File.Exists(path))
                    return;

                AppendLog("Process started: " + path);

                var (infected, signature) =
                await _clam.ScanAndParseAsync(path);

                if (infected)
                {
                    AppendLog("Threat detected in process: " + path);

                    // The process is killed before quarantine, because Windows keeps the image of
                    // a running executable locked.
                    proc.Kill();

                    QuarantineSelectedFile(path);

                    ShowToast(
                        "⚠ Malware blocked",
                        Path.GetFileName(path) + "\n" + signature
                    );
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares the current removable drives with the known set. A new drive is recorded, then
        /// either blocked by command while USB is blocked, or handed to the guard for watching and
        /// a full scan. Drives no longer present are dropped from the set afterwards, so unplugging
        /// and replugging a drive counts as new.
        /// </summary>
        private void DetectNewUsb()
        {
            if (Program.IsSubscriptionExpired)
            {
                return;
            }

            // Only drives that are removable and ready count; a drive without media reports not
            // ready and is skipped.
            var currentDrives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToList();

            foreach (var drive in currentDrives)
            {
                if (!_knownUsbDrives.Contains(drive))
                {
                    _knownUsbDrives.Add(drive);

                    // AUTO BLOCK USB if Policy or Overridden state is set to Blocked!
                    if (_usbAccessBlocked)
                    {
                        // While blocking is in force, the block command is sent again for each new
                        // drive.
                        SendUsbCommand("block");
                        AppendLog("USB drive blocked and ejected: " + drive);
                        ShowToast("USB Blocked", "Pen drive access is disabled by your organization policy.");
                    }
                    else
                    {
                        // The scan task is discarded, so DetectNewUsb returns at once and the next
                        // tick is not delayed.
                        _guard?.AddWatcher(drive);

                        // START USB FULL SCAN
                        _ = _guard?.ScanUsbDriveAsync(drive);

                        AppendLog("USB detected and scanning: " + drive);
                    }
                }
            }

            // keep known list updated (remove disconnected)
            _knownUsbDrives.RemoveWhere(d =>
            !currentDrives.Contains(d, StringComparer.OrdinalIgnoreCase));
        }

        // TOAST MESSAGE
        private void ShowToast(string title, string message)
        {
            // Short toast whose expiration time is two seconds after it is shown.
            new ToastContentBuilder()
            .AddText(title)
            .AddText(message)
            .SetToastDuration(ToastDuration.Short)
            .Show(toast =>
            {
                toast.ExpirationTime = DateTime.Now.AddSeconds(2);
            });
        }

        /// <summary>
        /// Asks clamd for VERSION and STATS and shows them, with the engine name in the version
        /// text replaced. The last line of VERSION.txt in the database folder is logged when
        /// present. Any failure marks both labels as unavailable.
        /// </summary>
        private async Task RefreshInfoAsync()
        {
            AppendLog("Querying clamd VERSION/STATS…");
            try
            {
                if (_clam is null)
                {
                    return;
                }

                var (version, stats) = await _clam.GetVersionInfoAsync();

                if (version != null)
                {
                    // A null version is left as is, and the label then shows the prefix alone.
                    version = version.Replace("ClamAV", "SecureNxG");
                }

                lblEngine.Text = "Engine: " + version;
                lblDb.Text = "Definitions: " + (string.IsNullOrWhiteSpace(stats) ? "(STATS not available)" : stats);

                
                var versionFile = Path.Combine(_dbDir, "VERSION.txt");
                if (File.Exists(versionFile))
                {
                    var last = File.ReadAllLines(versionFile).LastOrDefault();
                    if (!string.IsNullOrWhiteSpace(last))
                        AppendLog("VERSION.txt → " + last);
                }
            }
            catch (Exception ex)
            {
                lblEngine.Text = "Engine: (unavailable)";
                lblDb.Text = "Definitions: (unavailable)";
                AppendLog("ERROR reading engine info: " + ex.Message);
                AppendLog("Is clamd running and DatabaseDirectory matches?");
            }
        }

        /// <summary>
        /// Event handlers have to be async void; RefreshInfoAsync catches its own errors.
        /// </summary>
        private async void btnRefresh_Click(object sender, EventArgs e) => await RefreshInfoAsync();

        /// <summary>
        /// Runs a signature update with both buttons disabled, so it cannot be started twice.
        /// Progress messages flow into the log. The finally block re-enables the buttons and
        /// refreshes the engine info whether or not the update worked.
        /// </summary>
        private async void btnUpdate_Click(object sender, EventArgs e)
        {
            if (_updater is null) return;

            btnUpdate.Enabled = false;
            btnRefresh.Enabled = false;
            AppendLog("Starting signature update…");
            try
            {
                var progress = new Progress<string>(msg => AppendLog(msg));
                var result = await _updater.UpdateAsync(progress);

                AppendLog("Updated: " + string.Join(", ", result.Files));
                AppendLog("clamd reload → " + result.ReloadResponse.Trim());
            }
            catch (Exception ex)
            {
                AppendLog("ERROR: " + ex.Message);
            }
            finally
            {
                btnUpdate.Enabled = true;
                btnRefresh.Enabled = true;
                await RefreshInfoAsync();
            }
        }
        /// <summary>
        /// Logging sink used throughout. The first call writes a dated line to the client log file.
        /// Off the UI thread, it reposts itself with written set to true, so the repost only
        /// updates txtLog and the file line is not written twice. File errors are swallowed.
        /// </summary>
        private void AppendLog(string line, bool written = false)
        {
            if (!written) try
            {
                string logDir =
                @"C:\ProgramData\DORMEVEL\logs";

                Directory.CreateDirectory(logDir);
                var logFile = Path.Combine(logDir, "client.log");

                File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}" + Environment.NewLine);
            }
            catch { }
            // Returns before touching a disposed form, where BeginInvoke or the text box would
            // throw.
            if (this.IsDisposed) return;

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => AppendLog(line, true)));
                return;
            }

            // Check if txtLog is initialized and not disposed
            if (txtLog != null && !txtLog.IsDisposed)
            {
                // The on-screen line carries only the time. The caret then moves to the end so the
                // box scrolls to the newest entry.
                txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
                txtLog.SelectionStart = txtLog.TextLength;
                txtLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// Manual engine start. Earlier instances are closed with a four-second grace, then clamd
        /// is started with this handler's config path and its output is piped to the log.
        /// </summary>
        private async void btnStartClamd_Click(object sender, EventArgs e)
        {
            // Close any stray/earlier instance so only one listener binds to :3310
            await ClamdShutdown.CloseEarlierInstancesAsync( @"C:\Program Files\ClamAV\clamd.exe", @"C:\ProgramData\Eltavik\SEM\clam.conf", graceMs: 4000);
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
        /// Starts clamd in the foreground with redirected output and no window, and returns the
        /// process so it can be killed on close. The foreground flag keeps the daemon attached to
        /// this process, which is what makes its stdout and stderr readable here.
        /// </summary>
        private async Task<Process> StartClamdAsync(string clamdExe, string confPath)
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = clamdExe,
                Arguments = $"--config-file=\"{confPath}\" --foreground",
                WorkingDirectory = Path.GetDirectoryName(clamdExe)!,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            var p = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };
            // Each output line is logged, and error lines get an [ERR] prefix. These events arrive
            // on background threads, which AppendLog handles.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) AppendLog(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) AppendLog("[ERR] " + e.Data); };

            // Process.Start returns false when no new process was started. That case becomes an
            // exception for the callers' catch blocks.
            if (!p.Start())
                throw new InvalidOperationException("Failed to start clamd.");

            // The asynchronous reads begin only after Start. Without them, the redirected pipes
            // could fill up and stall clamd.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        // ---------- Show in tray on minimize from taskbar ----------
        
        protected override void OnResize(EventArgs e)
        {
            // Minimizing by any means, including the title bar button, sends the window to the
            // tray.
            base.OnResize(e);
            if (WindowState == FormWindowState.Minimized)
                MinimizeToTray();
        }

        /// <summary>
        /// A user close is cancelled and turned into hiding unless _reallyExit is set. Other close
        /// reasons, such as Application.Exit, stop and dispose the guard.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !_reallyExit)
            {
                e.Cancel = true;
                MinimizeToTray();
                return;
            }

            try
            {
                _guard?.Stop();
                _guard?.Dispose();
            }
            catch { }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Hides the window and removes the taskbar entry while the tray icon stays. The balloon
        /// tip appears only on the first call of a run.
        /// </summary>
        private void MinimizeToTray()
        {
            _tray.Visible = true;
            ShowInTaskbar = false;
            Hide();

            if (!_balloonShown)
            {
                _balloonShown = true;
                _tray.BalloonTipTitle = "Eltavik Antivirus";
                _tray.BalloonTipText = "Still running here in the system tray.";
                _tray.ShowBalloonTip(3000);
            }
        }

        /// <summary>
        /// Brings the window back from the tray and makes it the active window.
        /// </summary>
        private void RestoreFromTray()
        {
            // Show comes first, then ShowInTaskbar, then the restacking. Walking the controls from
            // last to first and bringing each to the front leaves the first one on top, which
            // reproduces the original z-order.
            Show();
            ShowInTaskbar = true;
            // Mono re-creates the window for ShowInTaskbar and loses its children's stacking.
            foreach (Control c in Controls.Cast<Control>().Reverse().ToList()) c.BringToFront();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Sets _reallyExit first, so the close that follows is not turned back into hiding. The
        /// tray icon is disposed so no stale icon stays in the notification area.
        /// </summary>
        private void ExitFromTray()
        {
            _reallyExit = true;
            _tray.Visible = false;
            _tray.Dispose();
            Application.Exit();
        }

        // ---------- Tray menu actions ----------
        private void TogglePause(object? sender, EventArgs e)
        {
            // Tray pause toggle. Resuming deletes the pause file. Pausing writes restart into it,
            // which the constructor clears on the next start, so a pause lasts until this app
            // restarts. The clicked menu item's text flips to match.
            if (_guard == null) return;

            if (_guard.IsPaused)
            {
                _guard.Resume();
                // File.Delete does not throw when the file is already absent.
                File.Delete(@"C:\ProgramData\SecureNxG\realtime_pause.until");
                if (sender is ToolStripItem t) t.Text = "Pause Protection";
                _tray.ShowBalloonTip(1500, "Eltavik AV", "Protection resumed", ToolTipIcon.Info);
            }
            else
            {
                _guard.Pause();
                // The policy sync keeps the guard off while the pause file says so.
                File.WriteAllText(@"C:\ProgramData\SecureNxG\realtime_pause.until", "restart");
                if (sender is ToolStripItem t) t.Text = "Resume Protection";
                _tray.ShowBalloonTip(1500, "Eltavik AV", "Protection paused", ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Shows a balloon, then lets the user pick a file. The using declaration disposes the
        /// dialog when the method ends.
        /// </summary>
        private void ScanNow(object? sender, EventArgs e)
        {
            _tray.ShowBalloonTip(1500, "Eltavik AV", "Quick scan started…", ToolTipIcon.Info);
            // Let the user pick a file for a manual scan
            using var ofd = new OpenFileDialog { Title = "Scan a file", Filter = "All files|*.*" };
            // Only an OK result touches the file, setting its last write time to the current UTC
            // time.
            if (ofd.ShowDialog(this) == DialogResult.OK)
            {
                // Touch the file so the realtime guard picks it up
                File.SetLastWriteTimeUtc(ofd.FileName, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// base.OnLoad raises Load first. The minimize is posted so that it runs after loading
        /// finishes, and it is skipped when a balloon has already been shown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (_startMinimized && !_balloonShown) BeginInvoke(new Action(MinimizeToTray));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Dispose errors are swallowed, so the base handler always runs.
            try { _guard?.Dispose(); } catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Wired to FormClosed in InitializeComponent. It stops the guard, clears the field, and
        /// kills the clamd process this form started, waiting up to two seconds for it to exit.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Stop guard
            try { _guard?.Stop(); _guard = null; } catch (Exception) { }

            // Kill clamd
            try
            {
                // Only the process held in _clamd is killed; a clamd started by other means keeps
                // running.
                if (_clamd != null && !_clamd.HasExited)
                {
                    _clamd.Kill();
                    _clamd.WaitForExit(2000);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Close goes through OnFormClosing as a user close, which hides the window to the tray.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Setting Minimized triggers OnResize, which moves the window to the tray.
        /// </summary>
        private void btnMinimize_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Cancels a close and hides to the tray unless _reallyExit is set. Otherwise it stops the
        /// guard and disposes the tray icon.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_reallyExit)
            {
                // Hide to the tray instead of closing
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                _tray.Visible = true;
                return;
            }

            try
            {
                _guard?.Stop();
                _guard = null;
                _tray.Visible = false;
                _tray.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Enforces the subscription state. Expired: realtime is turned off, clamd is asked to
        /// stop, timers stop, and the device, web and firewall restrictions are lifted with their
        /// cached flags reset, so a later blocking policy counts as a change. Active: realtime is
        /// turned on, clamd is ensured, the polling timers restart and the schedule is re-applied.
        /// Errors in either branch are swallowed.
        /// </summary>
        public void CheckSubscriptionExpiry(bool showDialog)
        {
            if (Program.IsSubscriptionExpired)
            {
                try
                {
                    // Pausing first means the guard stops scanning before clamd is shut down
                    // below.
                    _guard?.Pause();
                    _realtimeEnabled = false;
                    RealtimePolicyEnabled = false;
                    _realtimePage?.UpdateRealtimeUI(false);
                    FeatureSettingsManager.UpdateStatus("Real-Time Scanning", "Off");

                    // ClamAV shutdown
                    StopClamdSafe();

                    // Stop timers
                    usbTimer?.Stop();
                    policyRefreshTimer?.Stop();
                    policyTimer?.Stop();
                    scheduledScanTimer?.Stop();

                    // USB unblock & restore
                    UsbBlocker.Unblock();
                    // USB is unblocked both directly through UsbBlocker and through a command
                    // file. The cached flag is then cleared, so the next blocking policy counts as
                    // a change.
                    SendUsbCommand("unblock");
                    _usbAccessBlocked = false;
                    FeatureSettingsManager.UpdateStatus("USB Access", "Allowed");

                    // Camera unblock & restore
                    SendDeviceCommand("camera", "unblock");
                    _cameraDisabled = false;
                    FeatureSettingsManager.UpdateStatus("Webcam Access", "Allowed");

                    // Screen Capture unblock & restore
                    SendDeviceCommand("screen", "unblock");
                    _screenCaptureBlocked = false;
                    FeatureSettingsManager.UpdateStatus("Screen Capture", "Allowed");

                    // Autorun unblock & restore
                    SendDeviceCommand("autorun", "unblock");
                    _blockAutorun = false;
                    FeatureSettingsManager.UpdateStatus("USB Autorun", "Allowed");

                    // Web Filter unblock & restore
                    try
                    {
                        // An empty, disabled web payload is written directly, without going
                        // through the hash check in ApplyWebPolicy.
                        var payload = new
                        {
                            Enabled = false,
                            Blocked = new List<string>(),
                            Trusted = new List<string>()
                        };
                        string webFile = System.IO.Path.Combine(serviceCommandDir, "web_" + DateTime.Now.Ticks.ToString() + ".json");
                        File.WriteAllText(webFile, JsonConvert.SerializeObject(payload));
                    }
                    catch { }
                    // Clearing the hash ensures that the first web policy after renewal is sent,
                    // even if it equals the one sent before expiry.
                    _lastWebPolicyHash = "";
                    FeatureSettingsManager.UpdateStatus("Web Protection", "Off");

                    // Firewall unblock & cleanup
                    SendFirewallCommand("disable");
                    // The firewall is disabled and the block list file deleted, while
                    // _userOverriddenFirewall keeps its value.
                    _currentFirewallState = false;
                    try
                    {
                        string blockedFile = @"C:\ProgramData\DORMEVEL\blocked_apps.txt";
                        if (File.Exists(blockedFile)) File.Delete(blockedFile);
                    }
                    catch { }
                    FeatureSettingsManager.UpdateStatus("Advanced Firewall", "Off");

                    AppendLog("⏸️ Subscription EXPIRED: All policies removed, USB unblocked, Realtime & ClamAV stopped.");
                }
                catch { }

                // The dialog is shown after the teardown, so restrictions are already lifted when
                // the user reads it.
                if (showDialog)
                {
                    MessageBox.Show("Your 1-Year Secure NxG Antivirus subscription has expired.\n\nPlease contact your administrator to renew your license.", "Secure NxG - Subscription Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                // Renewed / Active
                try
                {
                    // Realtime is switched on here regardless of policy. The next policy refresh
                    // may switch it off again through ApplyRealtimePolicy.
                    _realtimeEnabled = true;
                    RealtimePolicyEnabled = true;
                    _guard?.Resume();
                    _realtimePage?.UpdateRealtimeUI(true);
                    FeatureSettingsManager.UpdateStatus("Real-Time Scanning", "On");

                    // Trigger engine & polling restarts
                    _ = EnsureClamdRunning();
                    // Null-conditional Start calls skip timers that were never created, such as
                    // policyTimer when StartPolicyTimer has not run.
                    usbTimer?.Start();
                    policyRefreshTimer?.Start();
                    policyTimer?.Start();

                    // Refresh configurations
                    RefreshPolicy();

                    AppendLog("✅ Subscription ACTIVE: Realtime protection, ClamAV engine, policies, and timers resumed.");
                }
                catch { }
            }
        }

        /// <summary>
        /// Designer-style dispose: releases the components container, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the borderless 1100 by 700 form and the rounded main panel; the rest of the UI
        /// is built in MainForm_Load. pnlMain at (65, 55) with size 1035 by 645 reaches exactly the
        /// right and bottom edges, since 65 + 1035 = 1100 and 55 + 645 = 700.
        /// </summary>
        private void InitializeComponent()
        {
            // Enable double buffering to reduce flickering
            SetStyle(ControlStyles.DoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

            this.btnStartClamd = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();

            // 
            // btnStartClamd
            // 
            this.btnStartClamd.Location = new System.Drawing.Point(0, 0);
            this.btnStartClamd.Name = "btnStartClamd";
            this.btnStartClamd.Size = new System.Drawing.Size(75, 23);
            this.btnStartClamd.TabIndex = 0;

            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 23);
            this.label1.TabIndex = 0;
            this.pnlMain = new DORMEVEL.WinForms.Editable.RoundedPanel();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BorderColor = BorderLight;
            this.pnlMain.BorderRadius = 12;
            this.pnlMain.BorderThickness = 1;
            this.pnlMain.Location = new System.Drawing.Point(65, 55);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(1035, 645);
            this.pnlMain.TabIndex = 0;
            this.pnlMain.AutoScroll = true;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1100, 700);
            this.Controls.Add(this.pnlMain);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Eltavik Endpoint Manager — RootAVS";
           
           
           
            this.FormClosed += new FormClosedEventHandler(MainForm_FormClosed);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Builds the hidden dashboard with engine and definition labels and three buttons. It
        /// replaces the btnStartClamd instance created in InitializeComponent and wires the update,
        /// refresh and start handlers.
        /// </summary>
        private void CreateDashboardPanel()
        {
            panelDashboard = new Panel
            {
                Name = "panelDashboard",
                Location = new Point(0, 0),
                Size = new Size(1035, 645),
                BackColor = BgLight
            };
            // Added as a permanent child of pnlMain. PageCall keeps this panel and panelLogs and
            // only hides them.
            pnlMain.Controls.Add(panelDashboard);

            // Engine Info
            lblEngine = new Label
            {
                Text = "Engine: (—)",
                Location = new Point(24, 40),
                AutoSize = true,
                Font = FontSubtitle,
                ForeColor = TextSecondary,
                BackColor = Color.Transparent
            };

            lblDb = new Label
            {
                Text = "Definitions: (—)",
                Location = new Point(24, 72),
                AutoSize = true,
                Font = FontSubtitle,
                ForeColor = TextSecondary,
                BackColor = Color.Transparent
            };

            // Buttons
            btnUpdate = new Button
            {
                Text = "Update Definitions",
                Location = new Point(24, 120),
                Size = new Size(160, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = PrimaryColor,
                ForeColor = Color.White,
                Font = FontButton,
                Cursor = Cursors.Hand
            };
            btnUpdate.FlatAppearance.BorderSize = 0;
            btnUpdate.FlatAppearance.MouseOverBackColor = PrimaryHover;

            btnRefresh = new Button
            {
                Text = "Refresh",
                Location = new Point(192, 120),
                Size = new Size(100, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = BgCard,
                ForeColor = TextSecondary,
                Font = FontButtonRegular,
                Cursor = Cursors.Hand
            };
            btnRefresh.FlatAppearance.BorderSize = 1;
            btnRefresh.FlatAppearance.BorderColor = BorderLight;
            btnRefresh.FlatAppearance.MouseOverBackColor = BgLight;

            btnStartClamd = new Button
            {
                Text = "Start Engine",
                Location = new Point(300, 120),
                Size = new Size(120, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = SuccessColor,
                ForeColor = Color.White,
                Font = FontButton,
                Cursor = Cursors.Hand
            };
            btnStartClamd.FlatAppearance.BorderSize = 0;
            btnStartClamd.FlatAppearance.MouseOverBackColor = SuccessHover;

            // Code block
            var lblCode = new Label
            {
                Text = "clamd.exe --config-file=\"C:\\ProgramData\\Eltavik\\SEM\\freshclam.conf\" --foreground --debug",
                Location = new Point(24, 178),
                AutoSize = true,
                Font = FontCode,
                ForeColor = TextMuted,
                BackColor = BgMuted,
                Padding = new Padding(10, 6, 10, 6)
            };

            // lblCode only displays a command line as text.
            panelDashboard.Controls.AddRange(new Control[] { lblEngine, lblDb, btnUpdate, btnRefresh, btnStartClamd, lblCode });

            btnUpdate.Click += btnUpdate_Click;
            btnRefresh.Click += btnRefresh_Click;
            btnStartClamd.Click += btnStartClamd_Click;


            // Default visibility
            panelDashboard.Visible = false;
        }

        /// <summary>
        /// Builds the hidden log panel whose text box AppendLog writes to. Until this runs,
        /// AppendLog writes only to the log file.
        /// </summary>
        private void CreateLogsPanel()
        {
            panelLogs = new Panel
            {
                Name = "panelLogs",
                Location = new Point(0, 0),
                Size = new Size(1035, 645),
                BackColor = BgLight,
                Visible = false
            };
            pnlMain.Controls.Add(panelLogs);

            // Monospaced green text on the dark background, filling the whole log panel.
            txtLog = new RichTextBox
            {
                Name = "txtLog",
                Dock = DockStyle.Fill,
                Text = "",
                Font = FontTerminal,
                BackColor = BgDark, // Dark card background
                ForeColor = SuccessTerminal, // Green tech text color
                BorderStyle = BorderStyle.None,
                Padding = new Padding(16)
            };
            panelLogs.Controls.Add(txtLog);
        }
        /// <summary>
        /// Builds the chrome around pnlMain: the status strip, the title bar with drag support,
        /// icon and window buttons, a thin shadow, the dark sidebar with three entries, the feature
        /// submenu and the animation timer.
        /// </summary>
        private void SetupUI()
        {
            // ═══════════════════════════════════════════
            // STATUS BAR — Modern footer
            // ═══════════════════════════════════════════
            StatusStrip statusStrip = new StatusStrip
            {
                SizingGrip = false,
                Padding = new Padding(10, 4, 10, 4),
                Height = 30,
                Cursor = Cursors.Hand,
                RenderMode = ToolStripRenderMode.ManagerRenderMode
            };
            // The status strip is added to the form before the title bar and sidebar.
            Controls.Add(statusStrip);

            ToolStripStatusLabel statusLabel = new ToolStripStatusLabel
            {
                Text = "© Example Vendor 2025  —  SecureNxG v1.2.0",
                Font = FontStatusBar,
                ForeColor = TextMuted,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Spring = true,
                ToolTipText = "Click to visit Example Vendor",
                IsLink = false
            };

            statusStrip.Items.Add(statusLabel);

            // Clicking the status text opens the vendor page in the default browser; errors show a
            // message box.
            statusLabel.Click += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://vendor.example",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to open link:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            statusStrip.Renderer = new GradientStatusRenderer();


            // ═══════════════════════════════════════════
            // TITLE BAR — Clean, minimal, premium
            // ═══════════════════════════════════════════
            Panel titleBar = new Panel
            {
                Height = 56,
                Dock = DockStyle.Top,
                BackColor = BgCard
            };
            // Draws a one-pixel divider along the bottom edge of the title bar on every paint.
            titleBar.Paint += (s, pe) =>
            {
                // Bottom border
                using (var pen = new Pen(BorderLight, 1))
                {
                    pe.Graphics.DrawLine(pen, 0, titleBar.Height - 1, titleBar.Width, titleBar.Height - 1);
                }
            };
            // Pressing the title bar starts a window drag through TitleBar_MouseDown.
            titleBar.MouseDown += TitleBar_MouseDown;
            Controls.Add(titleBar);

            // App icon
            Label icon = new Label
            {
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                BackColor = Color.Transparent,
                ForeColor = TextPrimary,
                Height = 56,
                Width = 60,
                Location = new Point(12, 0),
            };
            titleBar.Controls.Add(icon);
            // Set transparent by default
            icon.BackColor = Color.Transparent;

            // The icon image must exist at this path, because Image.FromFile throws otherwise.
            icon.BackgroundImage = Image.FromFile(@"C:\ProgramData\SecureNxG\Icon\icon.png");
            icon.BackgroundImageLayout = ImageLayout.Zoom;

            // App name
            Label appName = new Label
            {
                Text = "SecureNxG",
                Font = FontTitle,
                BackColor = Color.Transparent,
                ForeColor = TextPrimary,
                Height = 56,
                Width = 160,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Location = new Point(76, 0),
            };
            titleBar.Controls.Add(appName);

            Panel shadowBar = new Panel
            {
                Height = 5,
                Dock = DockStyle.Top,
            };
            shadowBar.Paint += (s, e) =>
            {
                using (System.Drawing.Drawing2D.LinearGradientBrush shadow = new System.Drawing.Drawing2D.LinearGradientBrush(
                    shadowBar.ClientRectangle,
                    Color.FromArgb(12, 0, 0, 0), // semi-transparent gray
                    Color.Transparent,           // fade out
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                {
                    e.Graphics.FillRectangle(shadow, shadowBar.ClientRectangle);
                }
            };

            // SetChildIndex puts the shadow at index 1 in the form's controls, just behind the
            // topmost control; that order decides stacking and docking.
            this.Controls.Add(shadowBar);

            // ensure it comes below titleBar but above pnlMain
            this.Controls.SetChildIndex(shadowBar, 1);


            // Account dropdown
            Button btnAccount = new Button
            {
                Text = "Account ⯆",
                Font = FontAccountBtn,
                ForeColor = Color.White,
                BackColor = SuccessColor,
                FlatStyle = FlatStyle.Flat,
                Width = 100,
                Height = 50,
                Top = 0,
                Left = titleBar.Width - 210,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatAppearance = { BorderSize = 0 }
            };
            btnAccount.Click += ShowAccountDropdown;

            // Window controls
            Button btnClose = new Button
            {
                Text = "✕",
                Font = FontCloseBtn,
                ForeColor = TextMuted,
                BackColor = BgCard,
                FlatStyle = FlatStyle.Flat,
                Width = 48,
                Height = 56,
                Top = 0,
                Left = titleBar.Width - 48,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.FlatAppearance.MouseOverBackColor = DangerBgLight;
            // Hovering turns the close glyph red, and leaving restores the muted color.
            btnClose.MouseEnter += (s, e) => ((Button)s).ForeColor = DangerColor;
            btnClose.MouseLeave += (s, e) => ((Button)s).ForeColor = TextMuted;
            btnClose.Click += btnClose_Click;
            titleBar.Controls.Add(btnClose);

            Button btnMinimize = new Button
            {
                Text = "─",
                Font = FontCloseBtn,
                ForeColor = TextMuted,
                BackColor = BgCard,
                FlatStyle = FlatStyle.Flat,
                Width = 48,
                Height = 56,
                Top = 0,
                Left = titleBar.Width - 96,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            btnMinimize.FlatAppearance.BorderSize = 0;
            btnMinimize.FlatAppearance.MouseOverBackColor = BgLight;
            btnMinimize.MouseEnter += (s, e) => ((Button)s).ForeColor = TextPrimary;
            btnMinimize.MouseLeave += (s, e) => ((Button)s).ForeColor = TextMuted;
            btnMinimize.Click += btnMinimize_Click;
            titleBar.Controls.Add(btnMinimize);

            // ═══════════════════════════════════════════
            // TOOLBAR PANEL (Dark Sidebar)
            // ═══════════════════════════════════════════
            toolbarPanel = new Panel
            {
                Width = toolbarCollapsedWidth,
                Dock = DockStyle.Left,
                BackColor = BgDark
            };
            // Double buffer for smooth animation
            typeof(Panel).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null, toolbarPanel, new object[] { true });

            // Sidebar right border
            toolbarPanel.Paint += (s, pe) =>
            {
                // The right-edge divider is drawn at the current width, so it follows the panel
                // while it animates.
                using (var pen = new Pen(BgDarkHover, 1))
                {
                    pe.Graphics.DrawLine(pen, toolbarPanel.Width - 1, 0, toolbarPanel.Width - 1, toolbarPanel.Height);
                }
            };

            Controls.Add(toolbarPanel);

            // Starts at width zero beside the sidebar; AnimatePanels grows it up to
            // submenuTargetWidth.
            submenuPanel = new Panel
            {
                Width = submenuCollapsedWidth,
                Height = toolbarPanel.Height - 120,
                Left = toolbarPanel.Right,
                Top = 55,
                AutoScroll = true,
                BackColor = BgDark
            };
            // DoubleBuffered is protected on Control, so it is set through reflection to reduce
            // flicker while the widths animate.
            typeof(Panel).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null, submenuPanel, new object[] { true });

            submenuPanel.Controls.Clear();
            PopulateFeaturePanel();
    
            Controls.Add(submenuPanel);

            // Bringing the submenu and then the toolbar to the front leaves the toolbar topmost,
            // with the submenu next below it.
            submenuPanel.BringToFront();
            toolbarPanel.BringToFront();

            // Animation timer
            animationTimer = new System.Windows.Forms.Timer();
            // A 15 ms interval gives roughly 66 ticks a second, and each tick moves the panels by
            // up to 25 pixels.
            animationTimer.Interval = 15;
            animationTimer.Tick += AnimatePanels;

            // ToolTip — clean and fast
            ToolTip toolTip = new ToolTip
            {
                AutoPopDelay = 5000,
                InitialDelay = 500,
                ReshowDelay = 100,
                ShowAlways = true
            };

            // Sidebar Menu Items
            string[] menuNames = { "Home", "Scan", "Settings" };
            string[] menuIcons = { "≣", "🛡", "⚙" };
            Color[] iconColors = { PrimaryColor, TextMuted, TextMuted };

            // Each sidebar row has an icon button and a label that share their index in Tag.
            // MouseClick on either runs SliderMenuClick for navigation. Click toggles the toolbar
            // for Home, toggles the submenu for Settings, and collapses both for Scan.
            for (int i = 0; i < menuNames.Length; i++)
            {
                Panel rowPanel = new Panel
                {
                    Width = 250,
                    Height = 64,
                    Top = i * 64,
                    Left = 0,
                    BackColor = BgDark,
                    Cursor = Cursors.Hand
                };

                Button btn = new Button
                {
                    Width = 60,
                    Height = 60,
                    Top = 2,
                    Left = 0,
                    FlatStyle = FlatStyle.Flat,
                    Font = FontIconSidebar,
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent,
                    ForeColor = iconColors[i],
                    Text = menuIcons[i],
                    Tag = i,
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderSize = 0;
                btn.FlatAppearance.MouseOverBackColor = Color.Transparent;
                btn.MouseClick += SidebarButton_Click;

                Label lbl = new Label
                {
                    Text = menuNames[i],
                    ForeColor = TextSecondary,
                    Font = FontSidebarLabel,
                    Top = 20,
                    Left = 64,
                    Cursor = Cursors.Hand,
                    Width = 200,
                    Height = 60,
                    Tag = i,
                    BackColor = Color.Transparent
                };
                lbl.MouseClick += SidebarLabel_Click;

                btn.MouseEnter += Row_MouseEnter;
                btn.MouseLeave += Row_MouseLeave;

                lbl.MouseEnter += Row_MouseEnter;
                lbl.MouseLeave += Row_MouseLeave;

                // Sidebar row hover is handled here directly, by recoloring the row panel and its
                // label.
                rowPanel.MouseEnter += (s, e) =>
                {
                    ((Panel)s).BackColor = BgDarkHover;
                    lbl.ForeColor = TextLight;
                };
                rowPanel.MouseLeave += (s, e) =>
                {
                    ((Panel)s).BackColor = BgDark;
                    lbl.ForeColor = TextSecondary;
                };

                if (i == 0)
                {
                    btn.Click += ToggleToolbarExpand;
                    lbl.Click += ToggleToolbarExpand;
                }
                else if (i == 2)
                {
                    btn.Click += ToggleSubmenu;
                    lbl.Click += ToggleSubmenu;
                }
                else
                {
                    btn.Click += CollapseBoth;
                    lbl.Click += CollapseBoth;
                }

                // Stored so that ShowLabels can toggle the labels during animation.
                toolbarButtons[i] = btn;
                menuLabels[i] = lbl;
                toolTip.SetToolTip(btn, menuNames[i]);

                rowPanel.Controls.Add(btn);
                rowPanel.Controls.Add(lbl);
                toolbarPanel.Controls.Add(rowPanel);
            }

            // When the form resizes, keeps the submenu at the sidebar's height and attached to its
            // right edge.
            Resize += (s, e) =>
            {
                submenuPanel.Height = toolbarPanel.Height;
                submenuPanel.Left = toolbarPanel.Right;
            };
        }

        /// <summary>
        /// Moves the accent from the previously active button to the clicked one. The old button
        /// loses the Paint handler and is repainted plain; the new one gains DrawCustomBorder.
        /// </summary>
        private void HighlightButton(Button clickedButton)
        {
            if (activeButton != null)
            {
                activeButton.FlatAppearance.BorderSize = 0;
                activeButton.FlatStyle = FlatStyle.Flat;
                activeButton.Paint -= DrawCustomBorder;
                activeButton.BackColor = Color.Transparent;
                activeButton.Invalidate();
            }

            clickedButton.FlatStyle = FlatStyle.Flat;
            clickedButton.FlatAppearance.BorderSize = 0;
            clickedButton.Paint += DrawCustomBorder; // custom left border draw only
            clickedButton.Invalidate();

            activeButton = clickedButton;
        }

        /// <summary>
        /// Paints a 3-pixel accent bar on the left, inset 10 pixels at top and bottom, then a
        /// translucent fill over the rest. It also sets the button colors.
        /// </summary>
        private void DrawCustomBorder(object sender, PaintEventArgs e)
        {
            if (sender is Button btn)
            {
                // Left accent bar
                using (var accentBrush = new SolidBrush(PrimaryColor))
                {
                    e.Graphics.FillRectangle(accentBrush, 0, 10, 3, btn.Height - 20);

                    // Subtle highlight fill
                    using (var fillBrush = new SolidBrush(PrimarySubtle))
                    {
                        e.Graphics.FillRectangle(fillBrush, 4, 0, btn.Width - 4, btn.Height);
                        btn.BackColor = Color.Transparent;
                        btn.ForeColor = PrimaryLight;
                    }
                }
            }
        }

        /// <summary>
        /// Sidebar navigation by Tag: 0 opens Home, and 1 opens the scan dashboard unless the
        /// subscription has expired. Tag 2 matches no case here, because Settings works through
        /// ToggleSubmenu. A sender without an int Tag gets an error box.
        /// </summary>
        private void SliderMenuClick(object sender)
        {
            // Check if sender is a Button
            if (sender is Button btn && btn.Tag is int tag)
            {
                switch (tag)
                {
                    case 0: OpenHome(); break;
                    case 1: 
                        if (Program.IsSubscriptionExpired)
                        {
                            MessageBox.Show("Your 1-Year Secure NxG Antivirus subscription has expired.\n\nPlease contact your administrator to renew your license.", "Secure NxG - Subscription Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            PageCall(GetScanDashboardPage()); 
                        }
                        break;
                
                }
            }
            // Check if sender is a Label
            else if (sender is Label lbl && lbl.Tag is int tag2)
            {
                switch (tag2)
                {
                    case 0: OpenHome(); break;
                    case 1: 
                        if (Program.IsSubscriptionExpired)
                        {
                            MessageBox.Show("Your 1-Year Secure NxG Antivirus subscription has expired.\n\nPlease contact your administrator to renew your license.", "Secure NxG - Subscription Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            PageCall(GetScanDashboardPage()); 
                        }
                        break;
                
                }
            }
            else
            {
                MessageBox.Show("Button tag not set correctly.");
            }
        }

        /// <summary>
        /// Replaces the hosted page. Both built-in panels are hidden, and every other child is
        /// removed and disposed except the cached realtime and scan dashboard pages. The new page
        /// is sized to fill pnlMain before the sidebar collapses.
        /// </summary>
        public void PageCall(UserControl page)
        {
            // Hide both default panels
            panelDashboard.Visible = false;
            panelLogs.Visible = false;

            // Remove any dynamically added controls (keep both panels)
            foreach (Control ctrl in pnlMain.Controls.Cast<Control>().ToList())
            {
                // The list copy allows controls to be removed while iterating.
                if (ctrl != panelDashboard && ctrl != panelLogs)
                {
                    pnlMain.Controls.Remove(ctrl);
                    // The cached realtime and scan dashboard pages survive removal so they can be
                    // shown again; all other pages are disposed.
                    if (ctrl != _realtimePage && ctrl != _scanDashboardPage)
                    {
                        ctrl.Dispose();
                    }
                }
            }

            // Add new user control
            page.Size = new Size(1035, 645);
            page.Location = new Point(0, 0);
            page.BackColor = BgLight;
            pnlMain.Controls.Add(page);
            page.Show();

            // Collapse sidebar
            CollapseLeftMenu();
        }

        /// <summary>
        /// Adds a page on top of whatever pnlMain already holds, without removing, disposing or
        /// collapsing anything.
        /// </summary>
        public void PageCalls(UserControl page)
        {
            // Add new user control
            page.Size = new Size(1035, 645);
            page.Location = new Point(0, 0);
            page.BackColor = BgLight;
            pnlMain.Controls.Add(page);
            page.Show();
        }

        private void SidebarButton_Click(object? sender, EventArgs e) => SliderMenuClick(sender);
        private void SidebarLabel_Click(object? sender, EventArgs e) => SliderMenuClick(sender);

        /// <summary>
        /// Releases the mouse capture and tells Windows the press hit the caption, which starts the
        /// system's window-move loop.
        /// </summary>
        private void TitleBar_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
            }
        }

        private void ShowAccountDropdown(object? sender, EventArgs e)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Profile", null, (s, e2) => MessageBox.Show("Profile clicked"));
            menu.Items.Add("Settings", null, (s, e2) => MessageBox.Show("Settings clicked"));
            menu.Items.Add("Logout", null, (s, e2) => MessageBox.Show("Logged out"));

            Button? b = sender as Button;
            menu.Show(b!, new Point(0, b!.Height));
        }
        /// <summary>
        /// Returns an upper-cased section heading placed at x 12 and the given top.
        /// </summary>
        private Label CreateSectionTitle(string text, string t, int top)
        {
            return new Label
            {
                Text = text.ToUpper(),
                Font = FontSectionTitle,
                ForeColor = BgDarkAccent, // Very dark slate on hover panel
                AutoSize = true,
                BackColor = Color.Transparent,
                Location = new Point(12, top)
            };
        }

        /// <summary>
        /// Builds one feature row: a rounded gradient panel with the feature name and a status
        /// button. On and Off get green or grey styling. Any other status shows an action word
        /// chosen by feature name, so a File Shredder row shows Open. The panel, label and button
        /// all carry the feature name in Tag and share the hover and click handlers.
        /// </summary>
        private Panel CreateFeatureRow(string feature, string status, int top)
        {
            var rowPanel = new RoundedPanel
            {
                Width = 260,
                Height = 46,
                Location = new Point(8, top),
                Cursor = Cursors.Hand,
                Tag = feature,
                BorderRadius = 8,
                BorderColor = BgDarkAccent,
                BorderThickness = 1,
                GradientStartColor = RowGradientStart,
                GradientEndColor = RowGradientEnd,
                GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Horizontal
            };

            var lbl = new Label
            {
                Text = feature,
                Font = FontFeatureLabel,
                ForeColor = TextOnDark,
                Location = new Point(10, 13),
                Width = 148,
                BackColor = Color.Transparent
            };
            lbl.Cursor = Cursors.Hand;
            lbl.Tag = feature;
            lbl.MouseEnter += Row_MouseEnter;
            lbl.MouseLeave += Row_MouseLeave;
            lbl.MouseClick += StatusLabel_MouseClick;

            string btnText = status;
            Color btnFg = TextSecondary;
            Color btnBg = BgDarkHover;
            Color btnHoverBg = BgDarkAccent;

            if (status == "On")
            {
                btnFg = SuccessLight;
                btnBg = SuccessDark;
                btnHoverBg = SuccessDark;
            }
            else if (status == "Off")
            {
                btnFg = TextSecondary;
                btnBg = BgDarkHover;
                btnHoverBg = BgDarkAccent;
            }
            else
            {
                // Action words: View for the report and quarantine rows, Open for the shredder and
                // for the statuses Set up or Get, and Scan and Clean for their features. Anything
                // else keeps the status text.
                if (feature == "Security Report") btnText = "View";
                else if (feature == "Quarantined Items") btnText = "View";
                else if (feature == "File Shredder") btnText = "Open";
                else if (feature == "Virus Scan") btnText = "Scan";
                else if (feature == "Tracker Remover") btnText = "Clean";
                else if (status == "Set up" || status == "Get") btnText = "Open";

                btnFg = Color.FromArgb(147, 197, 253);
                btnBg = Color.FromArgb(30, 41, 59);
                btnHoverBg = Color.FromArgb(15, 23, 42);
            }

            // Placed at x 163 with width 66 inside a 260-wide row, beside the 148-pixel label that
            // starts at x 10.
            var statusLabel = new RoundButton
            {
                Text = btnText,
                Font = FontStatusLabel,
                ForeColor = btnFg,
                Location = new Point(163, 11),
                Size = new Size(66, 24),
                BackColor = btnBg,
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                BorderThickness = 0,
                BorderColor = Color.Transparent,
                BorderRadius = 6
            };
            statusLabel.FlatAppearance.BorderSize = 0;
            statusLabel.FlatAppearance.MouseOverBackColor = btnHoverBg;
            statusLabel.Cursor = Cursors.Hand;
            statusLabel.Tag = feature;
            statusLabel.MouseEnter += Row_MouseEnter;
            statusLabel.MouseLeave += Row_MouseLeave;
            statusLabel.MouseClick += StatusLabel_MouseClick;

            rowPanel.Controls.Add(lbl);
            rowPanel.Controls.Add(statusLabel);

            rowPanel.Cursor = Cursors.Hand;
            rowPanel.Tag = feature;
            rowPanel.MouseEnter += Row_MouseEnter;
            rowPanel.MouseLeave += Row_MouseLeave;
            rowPanel.MouseClick += StatusLabel_MouseClick;

            return rowPanel;
        }

        /// <summary>
        /// Seeds default settings when they are missing, then reads the list the submenu is built
        /// from.
        /// </summary>
        private void LoadSettings()
        {
            FeatureSettingsManager.SeedDefaultsIfMissing();
            _featureSettings = FeatureSettingsManager.Load();
        }

        /// <summary>
        /// Rebuilds the submenu from freshly loaded settings. Old controls are disposed and
        /// cleared, the Run Scan button goes at y 20, then each category gets a heading and
        /// 50-pixel rows. Example with categories of three and two features: headings at 70 and
        /// 250, rows at 100, 150 and 200, then 280 and 330.
        /// </summary>
        public void PopulateFeaturePanel()
        {
            LoadSettings();

            foreach (Control c in submenuPanel.Controls.Cast<Control>().ToList()) c.Dispose();
            this.submenuPanel.Controls.Clear();
            int yOffset = 20;

            // Primary Run Scan Button
            var btnRunScan = new Button
            {
                Text = "Run Scan",
                Font = FontScanButton,
                ForeColor = Color.White,
                BackColor = PrimaryColor,
                FlatStyle = FlatStyle.Flat,
                Height = 40,
                Width = 276,
                Location = new Point(8, yOffset),
                Cursor = Cursors.Hand
            };
            btnRunScan.FlatAppearance.BorderSize = 0;
            btnRunScan.FlatAppearance.MouseOverBackColor = PrimaryHover;
            submenuPanel.Controls.Add(btnRunScan);

            // Opens the scan dashboard and, if a panel is open, starts the animation toward the
            // closed widths.
            btnRunScan.MouseClick += (s, e) =>
            {
                panelDashboard.Visible = false;
                panelLogs.Visible = false;
                PageCall(GetScanDashboardPage());
                if (isToolbarExpanded || isSubmenuVisible)
                {
                    isExpandingToolbar = false;
                    isExpandingSubmenu = false;
                    animationTimer.Start();
                }
            };


            // Leaves 50 pixels for the 40-pixel Run Scan button plus a gap.
            yOffset += 50;

            // Group by Category
            var grouped = _featureSettings.GroupBy(f => f.Category);

            // GroupBy keeps categories in the order they first appear in the settings list.
            foreach (var group in grouped)
            {
                submenuPanel.Controls.Add(CreateSectionTitle(group.Key, "", yOffset));
                yOffset += 30;

                foreach (var feature in group)
                {
                    submenuPanel.Controls.Add(CreateFeatureRow(feature.FeatureName, feature.Status, yOffset));
                    yOffset += 50;
                }
            }
        }

        /// <summary>
        /// Routes a click on any part of a feature row by the feature name held in Tag. Most
        /// features open a fresh page through PageCall, one group only collapses the menu, and
        /// unknown names show a message box.
        /// </summary>
        private void StatusLabel_MouseClick(object sender, MouseEventArgs e)
        {
            var ctrl = sender as Control;

            if (ctrl is Control)
            {
                // Works the same for the panel, its label and its button, since all three hold the
                // feature name.
                string feature = ctrl.Tag as string;

                if (feature != null)
                {
                    switch (feature)
                    {
                        case "Security Report":
                            PageCall(new frmSecurityReport());
                            break;
                        case "Quarantined Items":
                            PageCall(new frmQuarantine());
                            break;
                        case "Advanced Firewall":
                            PageCall(new frmAdvanceFirewall(this));
                            break;
                        case "File Shredder":
                            PageCall(new frmFileShredder());
                            break;
                        case "Scheduled Scans":
                            PageCall(new frmScheduleScan(this));
                            break;
                        case "Real-Time Scanning":
                            // A new realtime page is created on each click and kept in
                            // _realtimePage, which ApplyRealtimePolicy updates and PageCall does
                            // not dispose.
                            _realtimePage = new frmRealTimeScan(_guard, this);
                            PageCall(_realtimePage);
                            break;
                        case "Web Protection":
                            PageCall(new frmWebProtection());
                            break;
                        case "Virus Scan":
                            PageCall(GetScanDashboardPage());
                            break;

                        case "Tracker Remover":
                            PageCall(new frmTrackerRemover());
                            break;
                        // A click on any of these features only collapses the menu.
                        case "Text Scams":
                        case "Social Privacy Manager":
                        case "Online Account Cleanup":
                        case "Password Manager":
                        case "Personal Data Cleanup":
                        case "Identity Monitoring":
                        case "Video Scams":
                        case "Email Scams":
                            this.CollapseLeftMenu();
                            break;



                        // Any feature name not listed above ends here.
                        default:
                            MessageBox.Show("No handler for: " + feature);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Restores the idle gradient of the row, whether the pointer left the panel, its label or
        /// its button.
        /// </summary>
        private void Row_MouseLeave(object? sender, EventArgs e)
        {
            if (sender is RoundedPanel pnl)
            {
                pnl.GradientStartColor = RowGradientStart;
                pnl.GradientEndColor = RowGradientEnd;
                pnl.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Horizontal;
                pnl.Invalidate();
            }
            else if (sender is Label lbl && lbl.Parent is RoundedPanel parentPnl)
            {
                parentPnl.GradientStartColor = RowGradientStart;
                parentPnl.GradientEndColor = RowGradientEnd;
                parentPnl.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Horizontal;
                parentPnl.Invalidate();
            }
            else if (sender is RoundButton btn && btn.Parent is RoundedPanel btnParentPnl)
            {
                btnParentPnl.GradientStartColor = RowGradientStart;
                btnParentPnl.GradientEndColor = RowGradientEnd;
                btnParentPnl.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Horizontal;
                btnParentPnl.Invalidate();
                btn.FlatAppearance.BorderSize = 0;
            }
        }

        /// <summary>
        /// Applies the hover gradient to the row, whether the pointer entered the panel itself or
        /// its label or button.
        /// </summary>
        private void Row_MouseEnter(object? sender, EventArgs e)
        {
            if (sender is RoundedPanel pnl)
            {
                pnl.GradientStartColor = RowHoverStart;
                pnl.GradientEndColor = RowHoverEnd;
                pnl.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Horizontal;
                pnl.Invalidate();
            }
            else if (sender is Label lbl && lbl.Parent is RoundedPanel parentPnl)
            {
                parentPnl.GradientStartColor = RowHoverStart;
                parentPnl.GradientEndColor = RowHoverEnd;
                parentPnl.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Horizontal;
                parentPnl.Invalidate();
            }
            else if (sender is RoundButton btn && btn.Parent is RoundedPanel btnParentPnl)
            {
                btnParentPnl.GradientStartColor = RowHoverStart;
                btnParentPnl.GradientEndColor = RowHoverEnd;
                btnParentPnl.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Horizontal;
                btnParentPnl.Invalidate();
                btn.FlatAppearance.BorderSize = 0;
            }
        }

        /// <summary>
        /// Toggles the wide sidebar; an open submenu is set to close in the same animation.
        /// </summary>
        private void ToggleToolbarExpand(object sender, EventArgs e)
        {
            if (isSubmenuVisible) isExpandingSubmenu = false;
            isExpandingToolbar = !isToolbarExpanded;
            animationTimer.Start();
        }

        /// <summary>
        /// Toggles the submenu; an expanded sidebar is set to collapse in the same animation.
        /// </summary>
        private void ToggleSubmenu(object sender, EventArgs e)
        {
            if (isToolbarExpanded) isExpandingToolbar = false;
            isExpandingSubmenu = !isSubmenuVisible;
            animationTimer.Start();
        }

        private void CollapseBoth(object sender, EventArgs e)
        {
            CollapseLeftMenu();
        }

        /// <summary>
        /// Starts the closing animation only when something is open.
        /// </summary>
        private void CollapseLeftMenu()
        {
            if (isToolbarExpanded || isSubmenuVisible)
            {
                isExpandingToolbar = false;
                isExpandingSubmenu = false;
                animationTimer.Start();
            }
        }

        /// <summary>
        /// One animation step for both panels. Each panel moves 25 pixels toward its target and
        /// clamps, and the timer stops on the first tick where neither panel moved. Example: the
        /// sidebar goes 60, 85, 110, 135, 160, 185, 200 over six ticks, and the next tick marks it
        /// expanded and shows the labels. The submenu needs twelve ticks to go from 0 to 300.
        /// </summary>
        private void AnimatePanels(object sender, EventArgs e)
        {
            bool animating = false;

            // Toolbar animation
            if (isExpandingToolbar)
            {
                if (toolbarPanel.Width < toolbarExpandedWidth)
                {
                    toolbarPanel.Width += 25;
                    if (toolbarPanel.Width > toolbarExpandedWidth) toolbarPanel.Width = toolbarExpandedWidth;
                    animating = true;
                }
                else
                {
                    isToolbarExpanded = true;
                    ShowLabels(true);
                }
            }
            else
            {
                if (toolbarPanel.Width > toolbarCollapsedWidth)
                {
                    toolbarPanel.Width -= 25;
                    if (toolbarPanel.Width < toolbarCollapsedWidth) toolbarPanel.Width = toolbarCollapsedWidth;
                    // Labels are hidden as soon as collapsing starts and shown again only once the
                    // sidebar is fully expanded.
                    ShowLabels(false);
                    animating = true;
                }
                else
                {
                    isToolbarExpanded = false;
                }
            }

            // Submenu animation
            if (isExpandingSubmenu)
            {
                if (submenuPanel.Width < submenuTargetWidth)
                {
                    submenuPanel.Width += 25;
                    if (submenuPanel.Width > submenuTargetWidth) submenuPanel.Width = submenuTargetWidth;
                    animating = true;
                }
                else
                {
                    isSubmenuVisible = true;
                }
            }
            else
            {
                if (submenuPanel.Width > submenuCollapsedWidth)
                {
                    submenuPanel.Width -= 25;
                    if (submenuPanel.Width < submenuCollapsedWidth) submenuPanel.Width = submenuCollapsedWidth;
                    animating = true;
                }
                else
                {
                    isSubmenuVisible = false;
                }
            }

            // Keeps the submenu attached to the sidebar's right edge while the widths change.
            submenuPanel.Left = toolbarPanel.Right;
            toolbarPanel.Invalidate();
            submenuPanel.Invalidate();
            if (!animating) animationTimer.Stop();
        }


        /// <summary>
        /// Shows or hides all three sidebar labels together.
        /// </summary>
        private void ShowLabels(bool show)
        {
            foreach (var lbl in menuLabels)
            {
                lbl.Visible = show;
            }
        }

        /// <summary>
        /// Gives a control the feature row behaviour: a hand cursor, the feature name in Tag, the
        /// hover gradient and click routing.
        /// </summary>
        private void AttachRowHandlers(Control c, ref FeatureRowContext row)
        {
            c.Cursor = Cursors.Hand;
            c.Tag = row.feature;
            c.MouseEnter += Row_MouseEnter;
            c.MouseLeave += Row_MouseLeave;
            c.MouseClick += StatusLabel_MouseClick;
        }

        /// <summary>
        /// Status strip renderer that fills the background with the light color and draws a
        /// one-pixel top border. As a nested class, it can read MainForm's private static colors.
        /// </summary>
        public class GradientStatusRenderer : ToolStripProfessionalRenderer
        {
            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                // Render the background with the application's light grey background color
                using (var brush = new System.Drawing.SolidBrush(BgLight))
                {
                    e.Graphics.FillRectangle(brush, e.AffectedBounds);
                    // Subtle top border for definition
                    using (var pen = new System.Drawing.Pen(BorderLight, 1))
                    {
                        e.Graphics.DrawLine(pen, 0, 0, e.AffectedBounds.Width, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a feature name with its form; AttachRowHandlers receives it by reference.
        /// </summary>
        private struct FeatureRowContext
        {
            public string feature;
            public MainForm owner;
        }

    }
}
