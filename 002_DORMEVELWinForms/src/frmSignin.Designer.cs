using System.Drawing;
using System.Windows.Forms;

namespace DORMEVEL.WinForms
{
    public class frmSignin : UserControl
    {
        // UI Elements
        private Panel pnlLeft;
        private Panel pnlRight;

        private Panel pnlReset;
        private Panel pnlVerify;

        private Label lblTitle, lblEmail, lblPassword, lblInfo, lblFeatures;
        private Editable.RoundedTextBox txtEmail, txtPassword;
        private Editable.RoundButton btnSignIn, btnReset;
        private Editable.RoundButton btnContinue, btnBack;
        private Editable.RoundButton btnOTP;

        private Label lblResetTitle, lblResetInfo, lblSupport;
        private Editable.RoundedTextBox txtResetEmail;

        private Label lblVerifyTitle, lblVerifyInfo;
        private Editable.RoundedTextBox txtOTP, txtNewPassword, txtNewPasswordR;
        private Editable.RoundButton btnVerify, btnBackToReset;

        public frmSignin()
        {
            InitializeComponent();
            BuildResetPanel();
            BuildVerifyPanel();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Left Panel
            pnlLeft = new Panel() { Location = new Point(0, 0), Size = new Size(450, 654), BackColor = Color.White };
            PictureBox picShield = new PictureBox() { Location = new Point(50, 50), Size = new Size(350, 200), SizeMode = PictureBoxSizeMode.Zoom };
            lblInfo = new Label() { Text = "More than Antivirus", Font = new Font("Segoe UI", 14, FontStyle.Bold), Location = new Point(50, 270),  AutoSize = true };
            lblFeatures = new Label() { Text = "Your new PC is already installed with Antivirus and Advanced Firewall.\nWith an account you can:\n\n• Privately connect with Secure VPN\n• Prevent your info from being sold online\n• Access even more privacy and security tools", Font = new Font("Segoe UI", 10), Location = new Point(50, 310), Size = new Size(350, 200) };

            pnlLeft.Controls.Add(picShield);
            pnlLeft.Controls.Add(lblInfo);
            pnlLeft.Controls.Add(lblFeatures);

            // Right Panel
            pnlRight = new Panel() { Location = new Point(450, 0), Size = new Size(527, 654), BackColor = Color.WhiteSmoke };
            lblTitle = new Label() { Text = "Sign in", Font = new Font("Segoe UI", 16, FontStyle.Bold), Location = new Point(50, 50), AutoSize = true };
            lblEmail = new Label() { Text = "Email", Font = new Font("Segoe UI", 12), Location = new Point(50, 100), AutoSize = true };
            txtEmail = new Editable.RoundedTextBox() { Location = new Point(50, 125), Size = new Size(400, 35), Font = new Font("Segoe UI", 12), Text = "user1@mail.example", EnablePasswordToggle = false,  BorderColor = Color.MediumAquamarine, BackColorInner = Color.White, ShowBorder = false, EnableEmailValidation = true };

            lblPassword = new Label() { Text = "Password", Font = new Font("Segoe UI", 12), Location = new Point(50, 165), AutoSize = true };
            txtPassword = new Editable.RoundedTextBox() { Location = new Point(50, 190), Size = new Size(400, 35), Font = new Font("Segoe UI", 12), UseSystemPasswordChar = true, EnablePasswordToggle = true, BorderColor = Color.MediumAquamarine, BackColorInner = Color.White, ShowBorder = false };

            btnSignIn = new Editable.RoundButton()
            {
                Text = "Sign in",
                Location = new Point(50, 240),
                Size = new Size(400, 45),
                BackColor = Color.MediumAquamarine,
                BorderColor = Color.MediumAquamarine,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
            };

            btnOTP = new Editable.RoundButton()
            {
                Text = "Sign in with one-time passcode",
                Location = new Point(50, 295),
                Size = new Size(400, 45),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.WhiteSmoke,
                BorderColor = Color.WhiteSmoke,
                ForeColor = Color.Blue,
                Font = new Font("Segoe UI", 14),
            };

            btnReset = new Editable.RoundButton()
            {
                Text = "Reset your password",
                Location = new Point(50, 350),
                Size = new Size(400, 45),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.MediumAquamarine,
                BorderColor = Color.MediumAquamarine,
                Font = new Font("Segoe UI", 14),
            };
            btnReset.Click += (s, e) =>
            {
                pnlRight.Visible = false;
                pnlReset.Visible = true;
            };

            // Add to right panel
            pnlRight.Controls.Add(lblTitle);
            pnlRight.Controls.Add(lblEmail);
            pnlRight.Controls.Add(txtEmail);
            pnlRight.Controls.Add(lblPassword);
            pnlRight.Controls.Add(txtPassword);
            pnlRight.Controls.Add(btnSignIn);
            pnlRight.Controls.Add(btnOTP);
            pnlRight.Controls.Add(btnReset);

            // Add to form
            this.Controls.Add(pnlLeft);
            this.Controls.Add(pnlRight);

            // Form settings
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "frmSignin";
            this.Size = new Size(977, 654);
            this.ResumeLayout(false);
        }

        private void BuildResetPanel()
        {
            // Create the panel
            pnlReset = new Panel()
            {
                Size = new System.Drawing.Size(527, 654),
                Location = new System.Drawing.Point(450, 0),
                BackColor = System.Drawing.Color.WhiteSmoke,
                Visible = false // Initially hidden
            };

            // Create controls
            lblResetTitle = new Label()
            {
                Text = "Reset password",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Location = new System.Drawing.Point(50, 50),
                AutoSize = true
            };

            lblResetInfo = new Label()
            {
                Text = "Enter the email address you used to create your account.\nWe'll send you a one-time passcode to verify your identity.",
                Font = new Font("Segoe UI", 12),
                Location = new System.Drawing.Point(50, 100),
                Size = new System.Drawing.Size(400, 60)
            };

            txtResetEmail = new Editable.RoundedTextBox()
            {
                Location = new System.Drawing.Point(50, 170),
                Size = new System.Drawing.Size(400, 35),
                Font = new Font("Segoe UI", 12),
                Text = "user2@mail.example",
                BorderColor = Color.MediumAquamarine,
                BackColorInner = Color.White,
                ShowBorder = false,
                EnablePasswordToggle = false,
                EnableEmailValidation = true,
            };

            btnContinue = new Editable.RoundButton()
            {
                Text = "Continue",
                Location = new Point(50, 220),
                Size = new Size(400, 45),
                BackColor = Color.MediumAquamarine,
                BorderColor = Color.MediumAquamarine,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 14, FontStyle.Bold)
            };
            btnContinue.Click += (s, e) =>
            {
                MessageBox.Show("A one-time passcode has been sent to your email.", "OTP Sent", MessageBoxButtons.OK, MessageBoxIcon.Information);
                pnlReset.Visible = false;
                pnlVerify.Visible = true;
            };

            btnBack = new Editable.RoundButton()
            {
                Text = "Go back to Sign in",
                Location = new Point(50, 275),
                Size = new Size(400, 45),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.WhiteSmoke,
                BorderColor = Color.WhiteSmoke,
                ForeColor = Color.Blue,
                Font = new Font("Segoe UI", 14)
            };
            btnBack.Click += (s, e) =>
            {
                pnlReset.Visible = false;
                pnlRight.Visible = true;
            };

            lblSupport = new Label()
            {
                Text = "Forgot which email you used? Contact Support",
                Font = new Font("Segoe UI", 12, FontStyle.Italic),
                Location = new Point(50, 325),
                AutoSize = true,
                ForeColor = Color.Gray
            };

            // Add controls to pnlReset
            pnlReset.Controls.Add(lblResetTitle);
            pnlReset.Controls.Add(lblResetInfo);
            pnlReset.Controls.Add(txtResetEmail);
            pnlReset.Controls.Add(btnContinue);
            pnlReset.Controls.Add(btnBack);
            pnlReset.Controls.Add(lblSupport);

            // Add pnlReset directly to the form
            this.Controls.Add(pnlReset);
        }

        private void BuildVerifyPanel()
        {
            pnlVerify = new Panel()
            {
                Size = new System.Drawing.Size(527, 654),
                Location = new System.Drawing.Point(450, 0),
                BackColor = System.Drawing.Color.WhiteSmoke,
                Visible = false
            };

            lblVerifyTitle = new Label()
            {
                Text = "Enter one-time passcode",
                Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold),
                Location = new Point(50, 50),
                AutoSize = true
            };

            lblVerifyInfo = new Label()
            {
                Text = "We've sent a one-time passcode to your email.\nEnter it below to reset your password.",
                Font = new System.Drawing.Font("Segoe UI", 12),
                Location = new Point(50, 100),
                Size = new System.Drawing.Size(400, 60)
            };

            txtOTP = new Editable.RoundedTextBox()
            {
                Location = new System.Drawing.Point(50, 170),
                Size = new System.Drawing.Size(400, 35),
                Font = new System.Drawing.Font("Segoe UI", 12),
                BorderColor = System.Drawing.Color.MediumAquamarine,
                BackColorInner = System.Drawing.Color.White,
                ShowBorder = false,
                EnablePasswordToggle = false
            };

            var lblNewPassword = new Label
            {
                Text = "Enter New Password",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Location = new Point(50, 220),
                AutoSize = true
            };

            txtNewPassword = new Editable.RoundedTextBox()
            {
                Location = new Point(50, 270),
                Size = new Size(400, 35),
                Font = new Font("Segoe UI", 12),
                UseSystemPasswordChar = true,
                EnablePasswordToggle = true,
                BorderColor = Color.MediumAquamarine,
                BackColorInner = Color.White,
                ShowBorder = false
            };

            var lblNewPasswordR = new Label()
            {
                Text = "Re-Enter New Password",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Location = new Point(50, 320),
                AutoSize = true
            };

            txtNewPasswordR = new Editable.RoundedTextBox()
            {
                Location = new Point(50, 370),
                Size = new System.Drawing.Size(400, 35),
                Font = new Font("Segoe UI", 12),
                UseSystemPasswordChar = true,
                EnablePasswordToggle = true,
                BorderColor = Color.MediumAquamarine,
                BackColorInner = Color.White,
                ShowBorder = false
            };

            btnVerify = new Editable.RoundButton
            {
                Text = "Reset Password",
                Location = new Point(50, 420),
                Size = new Size(400, 45),
                BackColor = Color.MediumAquamarine,
                BorderColor = Color.MediumAquamarine,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 14, FontStyle.Bold)
            };

            btnVerify.Click += (s, e) =>
            {
                string otp = txtOTP.TextValue.Trim();
                string newPassword = txtNewPassword.TextValue.Trim();
                if (otp == "123456" && newPassword == txtNewPasswordR.TextValue.Trim() && newPassword != "")
                {
                    MessageBox.Show("Your password has been reset successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    pnlVerify.Visible = false;
                    pnlRight.Visible = true;
                }
                else if (newPassword != txtNewPasswordR.TextValue.Trim())
                {
                    MessageBox.Show("Your password and Re-enter password does not match!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (otp != "123456")
                {
                    MessageBox.Show("Invalid passcode. Please try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (newPassword == "")
                {
                    MessageBox.Show("Invalid password. Please try again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            btnBackToReset = new Editable.RoundButton()
            {
                Text = "Go back",
                Location = new Point(50, 470),
                Size = new Size(400, 45),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.WhiteSmoke,
                BorderColor = Color.WhiteSmoke,
                ForeColor = Color.Blue,
                Font = new Font("Segoe UI", 14)
            };

            btnBackToReset.Click += (s, e) =>
            {
                pnlVerify.Visible = false;
                pnlReset.Visible = true;
            };

            // Add controls to pnlVerify
            pnlVerify.Controls.Add(lblVerifyTitle);
            pnlVerify.Controls.Add(lblVerifyInfo);
            pnlVerify.Controls.Add(txtOTP);
            pnlVerify.Controls.Add(txtNewPassword);
            pnlVerify.Controls.Add(btnVerify);
            pnlVerify.Controls.Add(lblNewPassword);
            pnlVerify.Controls.Add(lblNewPasswordR);
            pnlVerify.Controls.Add(txtNewPasswordR);
            pnlVerify.Controls.Add(btnBackToReset);

            // Add pnlVerify directly to the form
            this.Controls.Add(pnlVerify);
        }
    }
}
