using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace App.Reporting
{
    /// <summary>
    /// Sign-in dialog: sends the e-mail and password to the cloud and, when it answers with a
    /// token, saves the token (and, unless the e-mail is kept, the e-mail) into the given
    /// settings and closes with OK.
    /// </summary>
    public class LoginForm : Form
    {
        private readonly AgentConfig config;
        private readonly bool keepEmail;
        private readonly TextBox emailBox;
        private readonly TextBox passwordBox;
        private readonly Label statusLabel;
        private readonly Button signInButton;

        public LoginForm(AgentConfig agentConfig, bool keepEmail)
        {
            config = agentConfig;
            this.keepEmail = keepEmail;
            Text = "Sign in";
            ClientSize = new Size(420, 300);
            Font = new Font(TextTable.TextEntry378(), 10f);
            BackColor = ControlFactory.BackgroundColor;
            ForeColor = ControlFactory.TextColor;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlFactory.CreateLabel(this, "Sign in to the cloud account", 24, 18, 372, 30, 14f, true, ControlFactory.TextColor);
            emailBox = ControlFactory.CreateInputBox(this, "E-mail", 24, 62, 372, false);
            emailBox.Text = config.CustomerEmail ?? "";
            emailBox.ReadOnly = keepEmail;
            passwordBox = ControlFactory.CreateInputBox(this, "Password", 24, 130, 372, true);
            statusLabel = ControlFactory.CreateLabel(this, "", 24, 196, 372, 40, 9f, false, ControlFactory.MutedColor);
            signInButton = new RoundButton { Text = "Sign in", Location = new Point(216, 244), Size = new Size(180, 40), ForeColor = Color.White };
            signInButton.Click += (_, __) => SignIn();
            Controls.Add(signInButton);
            // Its DialogResult closes the modal dialog with Cancel without a click handler.
            // CancelButton maps Escape to it.
            Button cancelButton = new Button { Text = "Cancel", Location = new Point(24, 248), Size = new Size(100, 32), DialogResult = DialogResult.Cancel };
            Controls.Add(cancelButton);
            // Enter runs the same SignIn as a click, so the empty-field check also applies to
            // Enter.
            AcceptButton = signInButton;
            CancelButton = cancelButton;
        }

        private void SignIn()
        {
            // The e-mail is trimmed and lower-cased before it is checked, sent and saved, so
            // differences in case or spacing never reach the cloud or the settings.
            string email = emailBox.Text.Trim().ToLowerInvariant();
            string password = passwordBox.Text;
            if (email.Length == 0 || password.Length == 0)
            {
                statusLabel.Text = "Enter the e-mail address and the password.";
                return;
            }
            // Disabled until the reply is handled, so Enter or a second click cannot start another
            // sign-in while one is running.
            signInButton.Enabled = false;
            statusLabel.Text = "Signing in...";
            // The request runs on a pool thread so the dialog stays responsive. Every control
            // change after it goes back through BeginInvoke.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Dictionary<string, object> reply;
                string error;
                bool sent = ApiClient.PostJson("login", "", new Dictionary<string, object> { { "email", email }, { "password", password } }, out reply, out error);
                object token;
                // A failed send, a reply without "token" or a null token all give an empty string,
                // which is treated as no token.
                string received = sent && reply.TryGetValue("token", out token) ? Convert.ToString(token) : "";
                // BeginInvoke needs a live window handle. If the dialog was closed while the
                // request ran, the result is dropped.
                if (IsDisposed || Disposing || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    signInButton.Enabled = true;
                    // The password is cleared on every outcome, so a retry needs it typed again.
                    passwordBox.Clear();
                    if (received.Length == 0)
                    {
                        // When the send itself failed, the message comes from ApiClient. Otherwise
                        // the cloud answered but gave no token.
                        statusLabel.Text = sent ? "The cloud did not return a token." : error;
                        return;
                    }
                    // The old values are kept so that a failed save puts them back. The settings
                    // object then stays as it was before the attempt.
                    string previousToken = config.CloudToken, previousEmail = config.CustomerEmail;
                    config.CloudToken = received;
                    // With keepEmail the box is read-only and the saved e-mail is left untouched.
                    if (!keepEmail) config.CustomerEmail = email;
                    try
                    {
                        config.Save();
                    }
                    catch (Exception ex)
                    {
                        config.CloudToken = previousToken;
                        config.CustomerEmail = previousEmail;
                        statusLabel.Text = "The settings could not be saved: " + SecurityHelpers.DescribeError(ex);
                        return;
                    }
                    DialogResult = DialogResult.OK;
                    Close();
                });
            });
        }
    }

    /// <summary>Asks for the verification code that the cloud e-mailed; EmailProof holds it after OK.</summary>
    public class ActivationForm : Form
    {
        private readonly TextBox codeBox;
        private readonly Label statusLabel;

        public string EmailProof { get; private set; }

        public ActivationForm(string email)
        {
            Text = "Verify the e-mail address";
            ClientSize = new Size(420, 240);
            Font = new Font(TextTable.TextEntry378(), 10f);
            BackColor = ControlFactory.BackgroundColor;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlFactory.CreateLabel(this, "Enter the code that was sent to " + email, 24, 18, 372, 44, 10f, true, ControlFactory.TextColor);
            codeBox = ControlFactory.CreateInputBox(this, "Verification code", 24, 72, 372, false);
            statusLabel = ControlFactory.CreateLabel(this, "", 24, 136, 372, 30, 9f, false, ControlFactory.MutedColor);
            Button okButton = new RoundButton { Text = "Verify", Location = new Point(216, 184), Size = new Size(180, 40), ForeColor = Color.White };
            okButton.Click += (_, __) => Confirm();
            Controls.Add(okButton);
            Button cancelButton = new Button { Text = "Cancel", Location = new Point(24, 188), Size = new Size(100, 32), DialogResult = DialogResult.Cancel };
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void Confirm()
        {
            if (codeBox.Text.Trim().Length == 0)
            {
                statusLabel.Text = "Enter the code from the e-mail.";
                return;
            }
            // EmailProof is set only here, so it stays null when the dialog is cancelled.
            EmailProof = codeBox.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    public static class AccountGate
    {
        /// <summary>
        /// True at once when the account is registered and signed in (unless force is set);
        /// otherwise shows the registration or the sign-in dialog and tells whether it ended with
        /// OK.
        /// </summary>
        public static bool RunAccountFlow(AgentConfig config, bool force, IWin32Window owner)
        {
            // force skips this shortcut, so a registered account with a stored token can still
            // sign in again.
            if (!force && config.AccountRegistered && !string.IsNullOrEmpty(config.CloudToken)) return true;
            // ShowDialog does not dispose a form when it closes, so the using block disposes the
            // dialog.
            using (Form dialog = config.AccountRegistered ? (Form)new LoginForm(config, false) : new RegistrationForm(config))
                return dialog.ShowDialog(owner) == DialogResult.OK;
        }
    }
}
