using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace DORMEVEL.Tests
{
    /// <summary>Where things are: the repository, the built programs and the stand-ins.</summary>
    static class TestEnv
    {
        public static readonly string Repo = FindRepo();

        /// <summary>
        /// The runner moves into the test assembly's folder; the program's Windows paths are names
        /// in the shared working folder, so the tests run from there as the programs do.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void EnterWorkingFolder() => Environment.CurrentDirectory = Path.Combine(Repo, "work");

        static string FindRepo()
        {
            var d = new DirectoryInfo(Path.GetDirectoryName(typeof(TestEnv).Assembly.Location));
            while (d != null && !File.Exists(Path.Combine(d.FullName, "DORMEVEL.slnx"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("repository not found");
        }

        /// <summary>The public EICAR test string; Tests/data/clamav/test.hdb names it Eicar-Test-Signature.</summary>
        public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        public const string EicarSignature = "Eicar-Test-Signature.UNOFFICIAL";

        /// <summary>A new folder inside the working folder.</summary>
        public static string WorkFolder(string name)
        {
            string dir = Path.Combine(Environment.CurrentDirectory, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Bin(string part, string exe) => Path.Combine(Repo, part, "bin", "Debug", "net48", exe);

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dormevel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// While protection is off and nothing scans, the program asks the service to stop clamd, and test.sh
        /// starts it again: a stop takes about seven seconds and leaves clamd down twice. This waits until no
        /// stop is asked for or under way and clamd answers, before a file is written for clamd to judge.
        /// </summary>
        public static void ClamdSteady()
        {
            const string stop = @"C:\ProgramData\DORMEVEL\commands\clamd_stop.txt", log = @"C:\DORMEVEL\service.log";
            var clamd = new DORMEVEL.WinForms.Core.ClamAvClient("127.0.0.1", 3311);
            Ui.Until(() => !File.Exists(stop)
                && !(File.Exists(log) && File.ReadLines(log).Where(l => l.EndsWith(" clamd stop")).Any(l => DateTime.ParseExact(l.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", null) > DateTime.Now.AddSeconds(-6)))
                && Task.Run(() => clamd.GetVersionInfoAsync()).ContinueWith(t => !t.IsFaulted).Result, "clamd steady", 60000);
        }

        public static bool Running(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; } catch { return false; }
        }

        /// <summary>Runs a .exe with mono in the given folder, with the stand-ins of stubs/ first on PATH.</summary>
        public static int RunMono(string exe, string args, string workDir, int timeoutMs = 60000)
        {
            using var p = StartMono(exe, args, workDir);
            if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(exe); }
            return p.ExitCode;
        }

        public static Process StartMono(string exe, string args, string workDir)
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
    }
}
