using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class QuarantineTests
    {
        const string QuarantineXml = @"C:\ProgramData\EltavikAV\QuarantineItems.xml";

        [Fact]
        public void Quarantine_page_lists_shows_info_restores_and_deletes_items()
        {
            var main = App.Main;
            string dir = TestEnv.WorkFolder("found");
            string keep = Path.Combine(dir, "keep.doc"), drop = Path.Combine(dir, "drop.doc");
            File.WriteAllText(keep, "a trusted document");
            File.WriteAllText(drop, "a bad document");
            var guard = new RealtimeGuard();
            string keepQ = guard.TryQuarantine(keep, "Doc.Test.Keep");
            string dropQ = guard.TryQuarantine(drop, "Doc.Test.Drop");
            Assert.False(File.Exists(keep));

            Ui.Run(() => Ui.Click(Ui.All(main).First(c => c.Tag as string == "Quarantined Items" && c.GetType().Name == "RoundButton")));
            var page = Ui.Run(() => Ui.All(main).OfType<frmQuarantine>().Single());
            var grid = Ui.Run(() => Ui.All(page).OfType<DataGridView>().Single());
            Ui.Until(() => Rows(grid).Contains(keep) && Rows(grid).Contains(drop), "both items listed");

            // More info, clicked with the mouse: the row's details open and its button says Less info.
            lock (Ui.Errors) Ui.Errors.Clear();
            int keepRow = Ui.Run(() => Rows(grid).IndexOf(keep));
            Ui.XClick(grid, Ui.Run(() => { var r = grid.GetCellDisplayRectangle(grid.ColumnCount - 1, keepRow, false); return new System.Drawing.Point(r.X + r.Width / 2, r.Y + 12); }));
            Assert.Contains("Threat: Doc.Test.Keep", Ui.Run(() => Ui.All(page).OfType<Label>().Where(l => l.Visible).Select(l => l.Text).FirstOrDefault(t => t.StartsWith("Threat:"))));
            Assert.Equal("Less info", Ui.Run(() => grid.Rows[keepRow].Cells[grid.ColumnCount - 1].FormattedValue));
            Assert.Empty(Ui.Errors);

            Ui.Run(() => { Select(grid, keep); ((Button)Ui.All(page).First(c => c.Text == "Restore File")).PerformClick(); });
            Assert.Equal("a trusted document", File.ReadAllText(keep));
            Assert.False(File.Exists(keepQ));

            Ui.Run(() => { Select(grid, drop); ((Button)Ui.All(page).First(c => c.Text == "Delete Permanent")).PerformClick(); });
            Assert.True(Ui.Shown("Delete 'drop.doc' permanently?"));
            Assert.False(File.Exists(dropQ));
            Assert.False(File.Exists(drop));

            var left = QuarantineDatabase.GetAllItems().Select(i => i.OriginalLocation).ToList();
            Assert.DoesNotContain(keep, left);
            Assert.DoesNotContain(drop, left);
            Assert.DoesNotContain(dir, File.ReadAllText(QuarantineXml));
            Assert.DoesNotContain(keep, Ui.Run(() => Rows(grid)));

            // Restored while protection is on, an infected file is caught again before the user
            // reads the message: the new record stays, with the file it names.
            Ui.Until(() => main.RealtimeEnabled, "protection on");
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string caught = Path.Combine(desktop, "caught-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".com");
            TestEnv.ClamdSteady();
            File.WriteAllText(caught, TestEnv.Eicar);
            Ui.Until(() => QuarantineDatabase.GetAllItems().Any(i => i.OriginalLocation == caught), "the guard to quarantine the file");
            page = Ui.Run(() =>
            {
                Ui.Click(Ui.All(main).First(c => c.Tag as string == "Quarantined Items" && c.GetType().Name == "RoundButton"));
                return Ui.All(main).OfType<frmQuarantine>().Single();
            });
            grid = Ui.Run(() => Ui.All(page).OfType<DataGridView>().Single());
            Ui.Until(() => Rows(grid).Contains(caught), "the caught file listed");
            Ui.Hold = true;
            try
            {
                Ui.Post(() => { Select(grid, caught); ((Button)Ui.All(page).First(c => c.Text == "Restore File")).PerformClick(); });
                Ui.Until(() => QuarantineDatabase.GetAllItems().Count(i => i.OriginalLocation == caught) == 2 && !File.Exists(caught), "the restored file caught again");
            }
            finally { Ui.Hold = false; }
            Ui.Until(() => Ui.Shown("Restored: " + Path.GetFileName(caught)) && !Rows(grid).Contains(caught), "the restore to finish");
            var again = QuarantineDatabase.GetAllItems().Single(i => i.OriginalLocation == caught);
            Assert.Equal(TestEnv.Eicar, File.ReadAllText(again.Location));
            Assert.Contains(again.Location, File.ReadAllText(QuarantineXml));
        }

        [Fact]
        public void Details_stay_in_their_row_when_the_list_scrolls()
        {
            var main = App.Main;
            string dir = TestEnv.WorkFolder("many");
            var guard = new RealtimeGuard();
            for (int i = 0; i < 8; i++)
            {
                string file = Path.Combine(dir, $"item{i}.doc");
                File.WriteAllText(file, "a document");
                guard.TryQuarantine(file, "Doc.Test.Many");
            }
            Ui.Run(() => Ui.Click(Ui.All(main).First(c => c.Tag as string == "Quarantined Items" && c.GetType().Name == "RoundButton")));
            var page = Ui.Run(() => Ui.All(main).OfType<frmQuarantine>().Single());
            var grid = Ui.Run(() => Ui.All(page).OfType<DataGridView>().Single());
            Ui.Until(() => Rows(grid).Count(r => r.StartsWith(dir)) == 8, "the items listed");
            int row = Ui.Run(() => Rows(grid).IndexOf(Path.Combine(dir, "item1.doc")));
            Ui.Run(() => grid.FirstDisplayedScrollingRowIndex = row);
            Ui.Run(() => CellClick(grid, row, grid.ColumnCount - 1)); // its "More info"
            var details = Ui.Run(() => Ui.All(page).OfType<Label>().Single(l => l.Visible && l.Text.StartsWith("Threat:")).Parent);

            Ui.Run(() => grid.FirstDisplayedScrollingRowIndex = row - 1);
            Ui.Run(() =>
            {
                var rowRect = grid.RectangleToScreen(grid.GetCellDisplayRectangle(0, row, false));
                var detailsRect = details.Parent.RectangleToScreen(details.Bounds);
                Assert.InRange(detailsRect.Top, rowRect.Top + 1, rowRect.Bottom);
                Assert.InRange(detailsRect.Bottom, rowRect.Top + 1, rowRect.Bottom);
            });
        }

        static System.Collections.Generic.List<string> Rows(DataGridView grid) =>
            grid.Rows.Cast<DataGridViewRow>().Select(r => ((QuarantineItem)r.DataBoundItem).OriginalLocation).ToList();

        static void Select(DataGridView grid, string original)
        {
            int row = Rows(grid).IndexOf(original);
            grid.CurrentCell = grid.Rows[row].Cells[0];
            CellClick(grid, row, 0);
        }

        static void CellClick(DataGridView grid, int row, int column) =>
            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
    }
}
