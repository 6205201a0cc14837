using System.Linq;
using System.Windows.Forms;
using DORMEVEL.WinForms;
using Xunit;

namespace DORMEVEL.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void Main_window_opens_with_the_home_page()
        {
            var main = App.Main;
            Ui.Run(() => Ui.Click(Ui.All(main).OfType<Button>().First(b => b.Tag is int i && i == 0)));
            Ui.Until(() => main.Visible && main.Controls.Find("tileScan", true).Any(), "the home page");
            Assert.True(Ui.Run(() => main.Controls.Find("pnlMain", true).Single().Controls.OfType<frmHome>().Any()));
        }
    }
}
