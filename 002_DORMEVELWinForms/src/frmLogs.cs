/*
 * A user control whose only visible content is a RichTextBox in a monospaced font, which fills the
 * control and resizes with it; the constructor prepares the component container, then builds the
 * text box.
 */
namespace DORMEVEL.WinForms
{
    public class frmLogs : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.RichTextBox txtLog;
        private System.Windows.Forms.Panel panelLogs;

        public frmLogs()
        {
            InitializeComponent();
            CreateLogsPanel();
        }

        protected override void Dispose(bool disposing)
        {
            // The container is released only on explicit disposal, not from the finalizer path.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        private void CreateLogsPanel()
        {
            // Fill docking stretches the box over the control's whole client area.
            this.txtLog = new System.Windows.Forms.RichTextBox { Name = "txtLog", Dock = System.Windows.Forms.DockStyle.Fill, Text = "", Font = new System.Drawing.Font("Consolas", 10), BackColor = System.Drawing.Color.WhiteSmoke };
            this.Controls.Add(this.txtLog);
        }
    }
}
