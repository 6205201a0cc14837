/*
 * Shows a fixed activation dialog that reformats the typed key as the user edits it and submits it
 * to Program.RegisterOrUpdateClientAPI on a thread-pool thread. The returned flag,
 * Program.IsSubscriptionExpired and Program.LastActivationError decide the status text, any
 * message box, and whether the dialog closes with OK. SetBusy and the _isBusy flag lock the inputs
 * and block a second submission while the call is pending, and Cancel closes with
 * DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DORMEVEL.WinForms
{
    public class FrmActivation : Form
    {
        /// <summary>
        /// Set and cleared only through SetBusy, so a click arriving while the await is pending
        /// returns at once.
        /// </summary>
        private bool _isBusy = false;

        public FrmActivation()
        {
            InitializeComponent();
        }

        private void FrmActivation_Load(object sender, EventArgs e)
        {
            txtKey.Text = "";
            lblStatus.Text = "";
        }

        private void txtKey_TextChanged(object sender, EventArgs e)
        {
            string raw = txtKey.Text.Replace("-", "").ToUpper();
            // A non-empty key gets the prefix unless it already has it or is a partial prefix:
            // typing "1" gives "SNXG1", while "SN" stays as typed so the prefix can be entered by
            // hand.
            if (!raw.StartsWith("SNXG") && raw.Length > 0 && !"SNXG".StartsWith(raw))
            {
                raw = "SNXG" + raw;
            }

            var formatted = new System.Text.StringBuilder();
            // A dash goes before every fourth character, so 16 key characters such as
            // "SNXG1234ABCD5678" become the 19-character "SNXG-1234-ABCD-5678".
            for (int i = 0; i < raw.Length; i++)
            {
                if (i > 0 && i % 4 == 0)
                {
                    formatted.Append("-");
                }
                formatted.Append(raw[i]);
            }

            // Both values are read before Text is replaced, because the assignment moves the caret
            // and changes the length.
            int cursorPos = txtKey.SelectionStart;
            int oldLen = txtKey.Text.Length;

            // Unhooking stops the assignment below from re-entering this handler.
            txtKey.TextChanged -= txtKey_TextChanged;
            txtKey.Text = formatted.ToString();
            txtKey.TextChanged += txtKey_TextChanged;

            int newLen = txtKey.Text.Length;
            int delta = newLen - oldLen;
            // The caret moves by the length change: typing "1" into an empty box gives caret 1,
            // old length 1, new text "SNXG-1" of length 6, so the caret lands at 6.
            int safeCursor = cursorPos + delta;
            if (safeCursor >= 0 && safeCursor <= txtKey.Text.Length)
            {
                txtKey.SelectionStart = safeCursor;
            }
        }

        private async void btnActivate_Click(object sender, EventArgs e)
        {
            if (_isBusy) return;
            string key = txtKey.Text.Trim();

            // Only a minimum length is checked here.
            if (string.IsNullOrEmpty(key) || key.Length < 19)
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "Please enter a valid 19-character Activation Key.";
                return;
            }

            SetBusy(true);
            lblStatus.ForeColor = Color.FromArgb(14, 165, 233);
            lblStatus.Text = "Verifying key with licensing server...";

            try
            {
                // The call runs off the UI thread, and the continuation resumes on the UI thread,
                // so the label and dialog can be updated below.
                bool success = await Task.Run(async () => await Program.RegisterOrUpdateClientAPI(key));
                if (success)
                {
                    if (Program.IsSubscriptionExpired)
                    {
                        lblStatus.ForeColor = Color.FromArgb(239, 68, 68);
                        lblStatus.Text = "Subscription Expired: Please contact administrator to renew.";
                        MessageBox.Show("Your 1-Year Secure NxG Antivirus subscription has expired.\n\nPlease contact your administrator to renew your license.", "Secure NxG - Subscription Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // An expired subscription still closes with DialogResult.OK, the same
                        // result as a fresh activation.
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else
                    {
                        lblStatus.ForeColor = Color.FromArgb(34, 197, 94);
                        lblStatus.Text = "Activation Successful!";
                        MessageBox.Show("Secure NxG Antivirus has been activated successfully!\nWelcome to premium protection.", "Activation Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
                else
                {
                    lblStatus.ForeColor = Color.Red;
                    // Falls back to a generic message when Program left no error text.
                    lblStatus.Text = string.IsNullOrEmpty(Program.LastActivationError) ? "Invalid Activation Key. Please verify and try again." : Program.LastActivationError;
                }
            }
            catch (Exception ex)
            {
                // Every exception from the call is reported as a network error, whatever its
                // cause.
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "Network error: Unable to connect to activation server.";
                // The inner catch discards logging failures so they cannot escape the handler.
                try
                {
                    System.IO.Directory.CreateDirectory(@"C:\DORMEVEL");
                    System.IO.File.AppendAllText(@"C:\DORMEVEL\activation_err.log", DateTime.Now.ToString() + " - Error: " + ex.Message + "\n");
                }
                catch { }
            }
            finally
            {
                // Runs after every outcome, including validation success followed by an exception,
                // so the inputs are re-enabled.
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            _isBusy = busy;
            txtKey.Enabled = !busy;
            btnActivate.Enabled = !busy;
            btnCancel.Enabled = !busy;
            btnActivate.Text = busy ? "Activating..." : "Verify & Activate";
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.Label lblSubHeader;
        private System.Windows.Forms.TextBox txtKey;
        private System.Windows.Forms.Button btnActivate;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblStatus;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires the TextChanged, Click and Load handlers.
        /// </summary>
        private void InitializeComponent()
        {
            lblHeader = new System.Windows.Forms.Label();
            lblSubHeader = new System.Windows.Forms.Label();
            txtKey = new System.Windows.Forms.TextBox();
            btnActivate = new System.Windows.Forms.Button();
            btnCancel = new System.Windows.Forms.Button();
            lblStatus = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // lblHeader
            // 
            lblHeader.AutoSize = true;
            lblHeader.Font = new System.Drawing.Font("Segoe UI Semibold", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lblHeader.ForeColor = System.Drawing.Color.White;
            lblHeader.Location = new System.Drawing.Point(24, 24);
            lblHeader.Name = "lblHeader";
            lblHeader.Size = new System.Drawing.Size(262, 32);
            lblHeader.TabIndex = 0;
            lblHeader.Text = "Secure NxG Activation";
            // 
            // lblSubHeader
            // 
            lblSubHeader.AutoSize = true;
            lblSubHeader.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lblSubHeader.ForeColor = System.Drawing.Color.FromArgb(148, 163, 184);
            lblSubHeader.Location = new System.Drawing.Point(26, 64);
            lblSubHeader.Name = "lblSubHeader";
            lblSubHeader.Size = new System.Drawing.Size(393, 17);
            lblSubHeader.TabIndex = 1;
            lblSubHeader.Text = "Enter your 19-character Activation Key (SNXG-XXXX-XXXX-XXXX) below:";
            // 
            // txtKey
            // 
            txtKey.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            txtKey.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            txtKey.Font = new System.Drawing.Font("Segoe UI Mono", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            txtKey.ForeColor = System.Drawing.Color.White;
            txtKey.Location = new System.Drawing.Point(30, 105);
            txtKey.MaxLength = 21;
            txtKey.Name = "txtKey";
            txtKey.Size = new System.Drawing.Size(420, 33);
            txtKey.TabIndex = 2;
            txtKey.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            txtKey.TextChanged += new System.EventHandler(this.txtKey_TextChanged);
            //
            // btnActivate
            //
            btnActivate.BackColor = System.Drawing.Color.FromArgb(14, 165, 233);
            btnActivate.Cursor = System.Windows.Forms.Cursors.Hand;
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(3, 105, 161);
            btnActivate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnActivate.Font = new System.Drawing.Font("Segoe UI Semibold", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            btnActivate.ForeColor = System.Drawing.Color.White;
            btnActivate.Location = new System.Drawing.Point(260, 190);
            btnActivate.Name = "btnActivate";
            btnActivate.Size = new System.Drawing.Size(190, 42);
            btnActivate.TabIndex = 3;
            btnActivate.Text = "Verify && Activate";
            btnActivate.UseVisualStyleBackColor = false;
            btnActivate.Click += new System.EventHandler(this.btnActivate_Click);
            // 
            // btnCancel
            // 
            btnCancel.BackColor = System.Drawing.Color.FromArgb(71, 85, 105);
            btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            btnCancel.Font = new System.Drawing.Font("Segoe UI Semibold", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            btnCancel.ForeColor = System.Drawing.Color.White;
            btnCancel.Location = new System.Drawing.Point(140, 190);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(110, 42);
            btnCancel.TabIndex = 4;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = false;
            btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblStatus
            // 
            lblStatus.AutoSize = true;
            lblStatus.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lblStatus.ForeColor = System.Drawing.Color.FromArgb(239, 68, 68);
            lblStatus.Location = new System.Drawing.Point(30, 150);
            lblStatus.MaximumSize = new System.Drawing.Size(420, 0);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new System.Drawing.Size(0, 17);
            lblStatus.TabIndex = 5;
            // 
            // FrmActivation
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
            ClientSize = new System.Drawing.Size(480, 260);
            Controls.Add(lblStatus);
            Controls.Add(btnCancel);
            Controls.Add(btnActivate);
            Controls.Add(txtKey);
            Controls.Add(lblSubHeader);
            Controls.Add(lblHeader);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmActivation";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Secure NxG - Product Activation";
            Load += new System.EventHandler(this.FrmActivation_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
