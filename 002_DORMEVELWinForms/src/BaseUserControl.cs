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
        /// Font-based autoscaling against a 7x15 design unit lets derived panels scale with the
        /// system font and DPI.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "BaseUserControl";
            this.ResumeLayout(false);
        }
    }
}
