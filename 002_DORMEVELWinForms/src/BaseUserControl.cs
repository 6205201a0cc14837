using System.Drawing;
using System.Windows.Forms;

namespace DORMEVEL.WinForms
{
    public class BaseUserControl : UserControl
    {
        private System.ComponentModel.IContainer components;

        public BaseUserControl()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// DPI-based autoscaling against the 96 DPI design lets derived panels scale with the
        /// display's DPI, whatever font the system substitutes.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Name = "BaseUserControl";
            this.ResumeLayout(false);
        }
    }
}
