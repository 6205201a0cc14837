using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        public void A_clamd_stop_request_stops_clamd()
        {
            const string stop = @"C:\ProgramData\DORMEVEL\commands\clamd_stop.txt";
            TestEnv.ClamdSteady();
            int before = Process.GetProcessesByName("clamd").Single().Id;
            const string log = @"C:\DORMEVEL\service.log";
            int seen = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            // The real-time guard takes a request back whenever it scans; it is asked again until the service takes it.
            Ui.Until(() =>
            {
                bool taken = File.Exists(log) && File.ReadAllLines(log).Skip(seen).Any(l => l.EndsWith(" clamd stop"));
                if (!taken && !File.Exists(stop)) File.WriteAllText(stop, "stop");
                return taken && !File.Exists(stop);
            }, "the service to take the request");
            Assert.False(TestEnv.Running(before));
            // test.sh keeps clamd as a service would and starts it again.
            TestEnv.ClamdSteady();
        }
    }
}
