using System;
using System.IO;
using System.Threading.Tasks;
using DORMEVEL.WinForms;
using DORMEVEL.WinForms.Core;
using Xunit;

namespace DORMEVEL.Tests
{
    public class ClamdTests
    {
        static ClamAvClient Client() => new ClamAvClient(Program.Config.ClamAV.Host, Program.Config.ClamAV.Port);

        [Fact]
        public async Task Client_reports_an_infected_file_by_signature_and_a_clean_file_as_clean()
        {
            string dir = TestEnv.WorkFolder("clamd");
            File.WriteAllText(Path.Combine(dir, "eicar.com"), TestEnv.Eicar);
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "just notes");

            Assert.Equal((true, TestEnv.EicarSignature), await Client().ScanAndParseAsync(Path.Combine(dir, "eicar.com")));
            Assert.Equal((false, (string)null), await Client().ScanAndParseAsync(Path.Combine(dir, "notes.txt")));
        }

        [Fact]
        public async Task Client_throws_on_clamds_error_reply()
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Client().ScanAndParseAsync("no-such-file.txt"));
            Assert.EndsWith("ERROR", ex.Message);
        }
    }
}
