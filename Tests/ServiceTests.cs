using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DORMEVEL.Tests
{
    /// <summary>Command files as the desktop program writes them, carried out by the running service.</summary>
    public class ServiceTests
    {
        const string Commands = @"C:\ProgramData\DORMEVEL\commands";

        static void Send(string name, string content) =>
            File.WriteAllText(Path.Combine(Commands, $"{name}_{DateTime.Now.Ticks}.txt"), content);

        [Fact]
        public void Usb_block_and_unblock_commands_set_the_usb_storage_driver_start_value()
        {
            string values = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"),
                "LocalMachine", "system", "currentcontrolset", "services", "usbstor", "values.xml");
            Send("usb", "block");
            Ui.Until(() => File.ReadAllText(values).Contains(">4<"), "Start = 4");
            Send("usb", "unblock");
            Ui.Until(() => File.ReadAllText(values).Contains(">3<"), "Start = 3");
        }

        [Fact]
        public void An_update_command_runs_the_updater_which_applies_the_zip_and_restarts_the_service()
        {
            string install = @"C:\Program Files\SecureNxG";
            Directory.CreateDirectory(install);
            string zip = Path.GetFullPath(@"C:\ProgramData\SecureNxG\update.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("release-notes.txt").Open())) w.Write("version 2");
            string log = @"C:\ProgramData\SecureNxG\updater_log.txt";
            int servicePid = int.Parse(File.ReadAllText("SecureNxGService.lock").Trim());
            int logStart = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            string NewLog() => File.Exists(log) ? File.ReadAllText(log).Substring(logStart) : "";

            Send("update", "7|" + zip);
            Ui.Until(() => NewLog().Contains("UPDATE COMPLETE"), "the updater", 60000);

            Assert.Equal("version 2", File.ReadAllText(Path.Combine(install, "release-notes.txt")));
            Assert.Contains("Updated: release-notes.txt", NewLog());
            Ui.Until(() => File.Exists("SecureNxGService.lock") && int.TryParse(File.ReadAllText("SecureNxGService.lock").Trim(), out int pid)
                           && pid != servicePid && Running(pid), "the service to run again", 30000);
            Send("usb", "block");
            Ui.Until(() => Directory.GetFiles(Commands, "usb_*").Length == 0, "the restarted service to take commands");
        }

        [Fact]
        public void A_clamd_stop_request_stops_clamd()
        {
            const string stop = @"C:\ProgramData\DORMEVEL\commands\clamd_stop.txt";
            int before = Process.GetProcessesByName("clamd").Single().Id;
            File.WriteAllText(stop, "stop");
            Ui.Until(() => !File.Exists(stop), "the service to take the request");
            Assert.Contains("clamd stop", File.ReadAllText(@"C:\DORMEVEL\service.log"));
            Assert.False(Running(before));
            // test.sh keeps clamd as a service would and starts it again.
            var clamd = new DORMEVEL.WinForms.Core.ClamAvClient("127.0.0.1", 3311);
            Ui.Until(() => Task.Run(() => clamd.GetVersionInfoAsync()).ContinueWith(t => !t.IsFaulted).Result, "clamd back", 60000);
        }

        static bool Running(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; } catch { return false; }
        }
    }
}
