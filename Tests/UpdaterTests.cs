using System.IO;
using System.IO.Compression;
using Xunit;

namespace DORMEVEL.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void Updater_on_a_zip_without_the_program_extracts_it_and_logs_that_the_UI_was_not_found()
        {
            string work = TestEnv.NewFolder();
            string install = Path.Combine(work, @"C:\Program Files\SecureNxG");
            Directory.CreateDirectory(install);
            string zip = Path.Combine(work, "update.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("readme.txt").Open())) w.Write("new version");
                using (var w = new StreamWriter(z.CreateEntry("lib/helper.dll").Open())) w.Write("dll");
            }

            TestEnv.RunMono(TestEnv.Bin("003_DORMEVELUpdater", "DORMEVEL.Updater.exe"), "update.zip", work);

            Assert.Equal("new version", File.ReadAllText(Path.Combine(install, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(install, "helper.dll")));
            string log = File.ReadAllText(Path.Combine(work, @"C:\ProgramData\SecureNxG\updater_log.txt"));
            foreach (var line in new[] { "ZIP: update.zip", "Stopping service...", "Updated: readme.txt", "Updated: helper.dll",
                                         "Extraction complete", "Starting service...", "UI EXE not found", "===== UPDATE COMPLETE =====" })
                Assert.Contains(line, log);
            Assert.False(File.Exists(Path.Combine(work, @"C:\ProgramData\SecureNxG\updater_error.txt")));
        }
    }
}
