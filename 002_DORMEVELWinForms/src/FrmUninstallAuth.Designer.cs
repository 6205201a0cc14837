using System.Drawing;
using System.Windows.Forms;

namespace DORMEVEL.WinForms
{
    partial class FrmUninstallAuth
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblTitle = new Label();
            txtPassword = new TextBox();
            btnOK = new Button();
            btnCancel = new Button();

            SuspendLayout();

            // Title
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(30, 30);
            lblTitle.Text = "Enter uninstall password:";

            // Password
            txtPassword.Location = new Point(30, 60);
            txtPassword.Size = new Size(250, 23);
            txtPassword.UseSystemPasswordChar = true;

            // OK
            btnOK.Location = new Point(30, 100);
            btnOK.Size = new Size(75, 30);
            btnOK.Text = "OK";
            btnOK.Click += btnOK_Click;

            // Cancel
            btnCancel.Location = new Point(120, 100);
            btnCancel.Size = new Size(75, 30);
            btnCancel.Text = "Cancel";
            btnCancel.Click += btnCancel_Click;

            // Form
            ClientSize = new Size(320, 180);

            Controls.Add(lblTitle);
            Controls.Add(txtPassword);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Secure MelraRo - Uninstall";
            MaximizeBox = false;

            ResumeLayout(false);
            PerformLayout();
        }
    }
}
