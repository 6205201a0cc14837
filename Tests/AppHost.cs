using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DORMEVEL.WinForms;

namespace DORMEVEL.Tests
{
    /// <summary>
    /// Run as a program, the desktop program past the licence check as Program.Main goes on after
    /// activation, for the jobs that end the process or lock it down: the app update exits it; with
    /// "exit" the tray menu's Exit is chosen once the window has loaded, and the exit code says
    /// whether the window closed through it; with "heartbeat" the heartbeat runs as Program.Main
    /// starts it (the licence server's answer locks protection down).
    /// </summary>
    static class AppHost
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Program.LoadConfig();
            QuarantineDatabase.Initialize();
            if (args.Length > 0 && args[0] == "heartbeat")
                DORMEVEL.WinForms.Helper.HeartbeatService.Start();
            var main = new MainForm();
            if (args.Length > 0 && args[0] == "exit")
            {
                var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main);
                main.Shown += (s, e) => main.BeginInvoke(new Action(() =>
                    tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick()));
            }
            Application.Run(main);
            if (args.Length > 0 && args[0] == "exit")
                Environment.Exit((bool)typeof(MainForm).GetField("_reallyExit", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main) && main.IsDisposed ? 0 : 1);
        }
    }
}
