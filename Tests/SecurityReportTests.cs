using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using DORMEVEL.WinForms.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DORMEVEL.Tests
{
    public class SecurityReportTests
    {
        [Fact]
        public async Task Security_report_shows_the_servers_figures_the_quarantine_count_and_history_and_opens_the_quarantine()
        {
            var main = App.Main;
            string bad = Path.Combine(TestEnv.WorkFolder("report"), "dropper.exe");
            File.WriteAllText(bad, "payload");
            Assert.NotNull(new RealtimeGuard().TryQuarantine(bad, "Report.Test.Dropper"));
            await ThreatReporter.ReportThreatAsync("Realtime", bad, "Report.Test.Dropper", "Quarantined");
            using var http = new HttpClient();
            var report = JObject.Parse(await http.GetStringAsync(Program.GetApiHost() + "api/client/report?clientId=0"));
            Assert.True((int)report["totalThreats"] > 0);

            Ui.Run(() => Ui.Click(Ui.All(main).First(c => c.Tag as string == "Security Report" && c.GetType().Name == "RoundButton")));
            var page = Ui.Run(() => Ui.All(main).OfType<frmSecurityReport>().Single());
            string Figure(string card) => Ui.Run(() => Ui.All(page).OfType<Label>().First(l => l.Text == card).Parent.Controls.OfType<Label>().ElementAt(1).Text);
            Ui.Until(() => Figure("Files Scanned") == (string)report["totalFiles"], "the server's figures");
            Assert.Equal((string)report["totalThreats"], Figure("Threats Resolved"));
            Assert.Equal(QuarantineDatabase.GetAllItems().Count.ToString(), Figure("Items Quarantined"));

            // History: the chart slides in with one point a day per series.
            Ui.Run(() => Ui.Click(Ui.All(page).First(c => c.Text == "History")));
            var chart = Ui.Run(() => Ui.All(page).Single(c => c.GetType().Name == "Chart"));
            Ui.Until(() => chart.Parent.Parent.Left <= 20, "the history panel");
            var history = (JArray)report["history"];
            foreach (var (series, field) in new[] { ("Threats Resolved", "threats"), ("Files Scanned", "scanned"), ("Items Quarantined", "quarantined") })
                Assert.Equal(history.Select(h => ((string)h["date"], (double)h[field])), Ui.Run(() => Points(chart, series)));

            Ui.Run(() => Ui.Click(Ui.All(page).First(c => c.Text == "Summary")));
            var link = Ui.Run(() => Ui.All(page).OfType<LinkLabel>().Single(l => l.Text == "See items"));
            Ui.Until(() => link.Parent.Parent.Parent.Left >= 20, "the summary panel");
            lock (Ui.Errors) Ui.Errors.Clear();
            Ui.XClick(link);
            var pnlMain = main.Controls.Find("pnlMain", true).Single();
            Ui.Until(() => pnlMain.Controls.OfType<UserControl>().Any(c => c is frmQuarantine), "the quarantine page");
            Assert.IsType<frmQuarantine>(Assert.Single(Ui.Run(() => pnlMain.Controls.OfType<UserControl>().ToList())));
            Assert.Empty(Ui.Errors);
        }

        /// <summary>A chart series' points as (X label, Y), read by name so the test needs no charting assembly.</summary>
        static (string, double)[] Points(Control chart, string series)
        {
            object Get(object o, string name) => o.GetType().GetProperty(name).GetValue(o);
            var s = ((IEnumerable)Get(chart, "Series")).Cast<object>().Single(x => (string)Get(x, "Name") == series);
            return ((IEnumerable)Get(s, "Points")).Cast<object>().Select(p => ((string)Get(p, "AxisLabel"), ((double[])Get(p, "YValues"))[0])).ToArray();
        }
    }
}
