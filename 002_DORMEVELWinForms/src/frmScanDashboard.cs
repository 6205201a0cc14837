/*
 * Switches the dashboard between its three scan-choice panels and a single scan view. Each scan
 * button hides all three panels and attaches a new frmScan, given a mode string, at the top-left
 * of this control; ShowSelectors reverses this by showing the panels again and removing and
 * disposing every frmScan child.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DORMEVEL;

namespace DORMEVEL.WinForms
{
    public partial class frmScanDashboard : UserControl
    {
        public frmScanDashboard()
        {
            InitializeComponent();
        }

        public void ShowSelectors()
        {
            pnlFullScan.Visible = true;
            pnlManualScan.Visible = true;
            pnlQuickScan.Visible = true;

            // The matches are copied into a list first, because removing items from Controls while
            // enumerating it would change the collection mid-loop.
            var subForms = this.Controls.Cast<Control>().Where(ctrl => ctrl is frmScan).ToList();
            foreach (var sf in subForms)
            {
                this.Controls.Remove(sf);
                sf.Dispose();
            }
        }

        private void btnQuickScan_Click(object sender, EventArgs e)
        {
            QuickScan();
        }

        public void QuickScan()
        {
            pnlFullScan.Visible = false;
            pnlManualScan.Visible = false;
            pnlQuickScan.Visible = false;

            Control scanView = new frmScan("Quick");
            // Setting Parent adds the view to this control's Controls, which is how ShowSelectors
            // later finds and removes it.
            scanView.Parent = this;
            scanView.Location = new Point(0, 0);
        }

        private void btnFullScan_Click(object sender, EventArgs e)
        {
            pnlFullScan.Visible = false;
            pnlManualScan.Visible = false;
            pnlQuickScan.Visible = false;

            Control scanView = new frmScan("Full");
            scanView.Parent = this;
            scanView.Location = new Point(0, 0);
        }

        private void btnManualScan_Click(object sender, EventArgs e)
        {
            pnlFullScan.Visible = false;
            pnlManualScan.Visible = false;
            pnlQuickScan.Visible = false;

            Control scanView = new frmScan("Manual");
            scanView.Parent = this;
            scanView.Location = new Point(0, 0);
        }
    }
}
