using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DORMEVEL.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DORMEVEL.ServiceWrapper
{
    /// <summary>
    /// The service this program runs: the desktop program's service class, which from OnStart to
    /// OnStop also carries out the command files the desktop program writes.
    /// </summary>
    class Service1 : MyService
    {
        const string CommandDir = @"C:\ProgramData\DORMEVEL\commands";
        const string ClamdStopFile = @"C:\ProgramData\DORMEVEL\commands\clamd_stop.txt";
        const string RulesFile = @"C:\ProgramData\DORMEVEL\firewall_rules.json";
        const string LogFile = @"C:\DORMEVEL\service.log";

        static readonly object ScanLock = new object();
        Timer _poll;
        int _busy;

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            Directory.CreateDirectory(CommandDir);
            _poll = new Timer(_ => Poll(), null, 0, 1000);
        }

        protected override void OnStop()
        {
            _poll?.Dispose();
            base.OnStop();
        }

        /// <summary>
        /// One pass over the commands folder; kinds without code to carry them out stay where they are.
        /// </summary>
        void Poll()
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                foreach (var file in Directory.GetFiles(CommandDir).OrderBy(f => f))
                {
                    string name = Path.GetFileName(file);
                    try
                    {
                        if (name.StartsWith("scan_")) Scan(File.ReadAllLines(file));
                        else if (name.StartsWith("usb_")) Usb(File.ReadAllText(file).Trim());
                        else if (name.StartsWith("fw_")) Firewall(File.ReadAllLines(file));
                        else if (name.StartsWith("web_")) Web(File.ReadAllText(file));
                        else if (name.StartsWith("update_")) Update(File.ReadAllText(file).Trim());
                        else continue;
                    }
                    catch (Exception ex)
                    {
                        Log($"{name}: {ex.Message}");
                    }
                    File.Delete(file);
                }

                if (File.Exists(ClamdStopFile)) StopClamd();
            }
            catch (Exception ex)
            {
                Log("poll: " + ex.Message);
            }
            finally
            {
                _busy = 0;
            }
        }

        /// <summary>
        /// Lines: session id, scan type, path. The scan engine holds one session at a time, so
        /// scans run one after another.
        /// </summary>
        static void Scan(string[] lines)
        {
            string session = lines[0], type = lines[1], path = lines.Length > 2 ? lines[2] : "";
            Log($"scan {session} {type} {path}");
            new Thread(() =>
            {
                lock (ScanLock)
                {
                    ServiceScanEngine.SetSession(session);
                    ServiceScanEngine.ScanPath(type, path);
                }
            }) { IsBackground = true }.Start();
        }

        static void Usb(string command)
        {
            Log("usb " + command);
            if (command == "block") UsbBlocker.Block();
            else if (command == "unblock") UsbBlocker.Unblock();
        }

        /// <summary>
        /// Lines: command, rule name, exe path. Afterwards the firewall's state is logged and the rules
        /// this program made are written back for the window under their apps' file names.
        /// </summary>
        static void Firewall(string[] lines)
        {
            string command = lines[0], rule = lines.Length > 1 ? lines[1] : "", exe = lines.Length > 2 ? lines[2] : "";
            switch (command)
            {
                case "enable": FirewallHelper.SetFirewall(true); break;
                case "disable": FirewallHelper.SetFirewall(false); break;
                case "block": FirewallHelper.BlockApp(rule, exe); break;
                case "allow": FirewallHelper.AllowApp(rule, exe); break;
                case "remove": FirewallHelper.RemoveRule(rule); break;
            }
            Log($"fw {command} {rule} {exe} (firewall {(FirewallHelper.IsFirewallEnabled() ? "on" : "off")})");

            var rules = new List<FirewallRuleModel>();
            foreach (NetFwTypeLib.INetFwRule r in FirewallHelper.GetPolicy().Rules)
            {
                if (r.Description == "Blocked app by application" || r.Description == "Allowed app by application")
                    rules.Add(new FirewallRuleModel { Name = Path.GetFileName(r.ApplicationName), Action = r.Action == NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_BLOCK ? "Block" : "Allow" });
            }
            File.WriteAllText(RulesFile, JsonConvert.SerializeObject(rules));
        }

        /// <summary>
        /// The window's policy ({Enabled, Blocked, Trusted}) or the web page's own lists
        /// ({is_manual, trusted_sites, blocked_sites}) go into the Internet zone lists. Only the
        /// window's full policy removes the entries it does not name: the page's lists leave out
        /// the server policy's sites.
        /// </summary>
        static void Web(string json)
        {
            var policy = JObject.Parse(json);
            bool enabled = (bool?)policy["Enabled"] ?? true;
            var blocked = enabled ? Sites(policy["Blocked"] ?? policy["blocked_sites"]) : new List<string>();
            var trusted = Sites(policy["Trusted"] ?? policy["trusted_sites"]);
            Log($"web {blocked.Count} blocked, {trusted.Count} trusted");

            if (policy["Enabled"] != null)
            {
                foreach (var site in InternetOptionsManager.LoadBlockedSites().Except(blocked, StringComparer.OrdinalIgnoreCase))
                    InternetOptionsManager.RemoveBlockedSite(site);
                foreach (var site in InternetOptionsManager.LoadTrustedSites().Except(trusted, StringComparer.OrdinalIgnoreCase))
                    InternetOptionsManager.RemoveTrustedSite(site);
            }
            foreach (var site in blocked) InternetOptionsManager.AddBlockedSite(site);
            foreach (var site in trusted) InternetOptionsManager.AddTrustedSite(site);
        }

        static List<string> Sites(JToken list) =>
            list?.Select(t => (string)t).Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? new List<string>();

        /// <summary>Content: client id|zip path. The updater stops this service, applies the zip and starts it again.</summary>
        static void Update(string content)
        {
            string zip = content.Substring(content.IndexOf('|') + 1);
            string updater = Path.Combine(Path.GetDirectoryName(typeof(Service1).Assembly.Location), "DORMEVEL.Updater.exe");
            Log($"update {zip}");
            Process.Start(new ProcessStartInfo(updater, $"\"{zip}\"") { UseShellExecute = false });
        }

        /// <summary>
        /// The window asks for clamd to stop when idle; the real-time guard takes the request back
        /// by deleting the file when it needs clamd again.
        /// </summary>
        static void StopClamd()
        {
            Thread.Sleep(2000);
            if (!File.Exists(ClamdStopFile)) return;
            Log("clamd stop");
            ClamdShutdown.CloseEarlierInstancesAsync().Wait();
            File.Delete(ClamdStopFile);
        }

        static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(@"C:\DORMEVEL");
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
