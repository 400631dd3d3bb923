/*
 * A fixed-size dialog that collects a company name, email and password, registers the account on a
 * thread-pool thread, and stores the result in the shared AgentConfig. The constructor builds the
 * layout and wires the register button, which is also the Enter key target, to Register. Register
 * validates input on the UI thread, locks the fields, and queues work that posts a
 * RegistrationData body through RetryHelper. RetryHelper is also given a callback that shows an
 * ActivationForm on the UI thread to get an email proof. Results return through BeginInvoke, where
 * the config is updated and saved, or rolled back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace App.Reporting
{
    public class RegistrationForm : Form
    {
        /// <summary>
        /// Shared settings object. It supplies defaults and requested reports, and is changed in
        /// place only after a successful reply.
        /// </summary>
        private readonly AgentConfig config;
        private readonly TextBox nameBox;
        private readonly TextBox emailBox;
        private readonly TextBox passwordBox;
        private readonly TextBox confirmPasswordBox;
        private readonly PasswordToggleCheckBox showPasswordCheckBox;
        private readonly Button registerButton;
        private readonly Label statusLabel;
        /// <summary>
        /// True from the moment validation passes until the result callback runs on the UI thread;
        /// it guards Register against a second submission.
        /// </summary>
        private bool busy;

        public RegistrationForm(AgentConfig agentConfig)
        {
            config = agentConfig;
            Text = TextTable.TextEntry1389();
            // Coordinates below are pixels at 96 DPI; Dpi scaling resizes them on screens with
            // other settings.
            ClientSize = new Size(800, 614);
            Font = new Font(TextTable.TextEntry378(), 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            BackColor = ControlFactory.BackgroundColor;
            ForeColor = ControlFactory.TextColor;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // The icon is optional: when the resource is not found the stream is null and the
            // default icon stays.
            using (Stream stream = typeof(RegistrationForm).Assembly.GetManifestResourceStream(TextTable.TextEntry379()))
            {
                if (stream != null)
                {
                    Icon = new Icon(stream);
                }
            }

            var panel = new Panel { Dock = DockStyle.Left, Width = 256, BackColor = ControlFactory.DarkBackgroundColor };
            Controls.Add(panel);
            ControlFactory.CreateLabel(panel, TextTable.TextEntry385(), 28, 34, 200, 34, 19f, true, Color.White);
            ControlFactory.CreateLabel(panel, TextTable.TextEntry1370(), 30, 72, 200, 24, 8f, true, Color.FromArgb(190, 170, 219));
            ControlFactory.CreateLabel(panel, TextTable.TextEntry1390(), 28, 138, 216, 92, 23f, true, Color.White);
            ControlFactory.CreateLabel(panel, TextTable.TextEntry1391(), 30, 250, 200, 76, 10f, false, Color.FromArgb(203, 190, 225));
            // Three numbered steps, 42 pixels apart: i = 0, 1, 2 gives rows at y = 362, 404 and
            // 446. Each row has a number made from the prefix plus i + 1, and its text sits one
            // pixel lower at x = 70.
            for (var i = 0; i < 3; i++)
            {
                ControlFactory.CreateLabel(panel, TextTable.TextEntry390() + (i + 1), 32, 362 + (i * 42), 32, 28, 11f, true, Color.FromArgb(189, 165, 235));
                ControlFactory.CreateLabel(panel, new[] { TextTable.TextEntry1392(), TextTable.TextEntry1393(), TextTable.TextEntry1375() }[i], 70, 363 + (i * 42), 170, 28, 9f, false, Color.White);
            }

            ControlFactory.CreateLabel(panel, TextTable.TextEntry1394() + AppVersionInfo.VersionText, 30, 566, 200, 24, 8f, false, Color.FromArgb(169, 148, 199));
            Controls.Add(new IconView { Kind = TextTable.TextEntry1364(), Location = new Point(292, 24) });
            ControlFactory.CreateLabel(this, TextTable.TextEntry1395(), 344, 34, 420, 24, 9f, true, ControlFactory.AccentColor);
            ControlFactory.CreateLabel(this, TextTable.TextEntry1396(), 292, 82, 476, 40, 21f, true, ControlFactory.TextColor);
            ControlFactory.CreateLabel(this, TextTable.TextEntry1397(), 292, 128, 472, 42, 9.5f, false, ControlFactory.MutedColor);
            // The name and email fields start from the saved customer values, and fall back to
            // TextTable entry 4 when the config holds null.
            nameBox = ControlFactory.CreateInputBox(this, TextTable.TextEntry406(), 292, 186, 472, false); nameBox.MaxLength = 160; nameBox.Text = agentConfig.CustomerName ?? TextTable.TextEntry4();
            emailBox = ControlFactory.CreateInputBox(this, TextTable.TextEntry407(), 292, 268, 472, false); emailBox.MaxLength = 254; emailBox.Text = agentConfig.CustomerEmail ?? TextTable.TextEntry4();
            passwordBox = ControlFactory.CreateInputBox(this, TextTable.TextEntry408(), 292, 350, 224, true); passwordBox.MaxLength = 256;
            confirmPasswordBox = ControlFactory.CreateInputBox(this, TextTable.TextEntry409(), 540, 350, 224, true); confirmPasswordBox.MaxLength = 256;
            // The toggle is given both password boxes; Register unchecks it before sending.
            showPasswordCheckBox = new PasswordToggleCheckBox(passwordBox, confirmPasswordBox) { Location = new Point(292, 430), Size = new Size(240, 24), Font = new Font(TextTable.TextEntry378(), 9f), ForeColor = ControlFactory.MutedColor };
            Controls.Add(showPasswordCheckBox);
            ControlFactory.CreateLabel(this, TextTable.TextEntry1398(), 292, 466, 472, 26, 8.5f, false, ControlFactory.MutedColor);
            statusLabel = ControlFactory.CreateLabel(this, TextTable.TextEntry1399(), 292, 500, 472, 42, 9f, false, ControlFactory.MutedColor);
            registerButton = new RoundButton { Text = TextTable.TextEntry1400(), Location = new Point(292, 552), Size = new Size(472, 44), ForeColor = Color.White, Font = new Font(TextTable.TextEntry378(), 10f, FontStyle.Bold) };
            Controls.Add(registerButton);
            // With AcceptButton set, Enter in any field clicks the button, so both routes reach
            // Register through the same handler.
            AcceptButton = registerButton;
            registerButton.Click += (_, __) => Register();
        }

        private void Register()
        {
            // Drops calls while a request is in flight.
            if (busy)
            {
                return;
            }

            // The name is trimmed, and the email is trimmed and lowercased with invariant rules.
            // Passwords are taken exactly as typed, so leading or trailing spaces count and must
            // match.
            var companyName = nameBox.Text.Trim();
            var email = emailBox.Text.Trim().ToLowerInvariant();
            var password = passwordBox.Text;
            var confirmPassword = confirmPasswordBox.Text;
            // Checks run in order and stop at the first failure, showing one message. First comes
            // an empty name or an email that misses the pattern, then a password that misses its
            // pattern, then a mismatch.
            if (companyName.Length == 0 || !Regex.IsMatch(email, TextTable.TextEntry355()))
            {
                statusLabel.Text = TextTable.TextEntry1401();
                return;
            }

            if (!Regex.IsMatch(password, TextTable.TextEntry1402()))
            {
                statusLabel.Text = TextTable.TextEntry1403();
                return;
            }

            // Ordinal comparison is exact and case-sensitive.
            if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
            {
                statusLabel.Text = TextTable.TextEntry1404();
                return;
            }

            // From here the form stays locked until the BeginInvoke callback below unlocks it.
            busy = true;
            registerButton.Enabled = false;
            nameBox.Enabled = false;
            emailBox.Enabled = false;
            passwordBox.Enabled = false;
            confirmPasswordBox.Enabled = false;
            showPasswordCheckBox.Checked = false;
            statusLabel.Text = TextTable.TextEntry1405();
            // The reports list is copied so the worker sends a snapshot that later changes to the
            // config's array cannot reach. With no list in the config, a one-entry default is
            // used.
            var reports = (string[])(config.RequestedReports ?? new[] { TextTable.TextEntry6() }).Clone();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Dictionary<string, object> responseData;
                string errorMessage;
                bool alreadyRegistered;
                // The first delegate sends one attempt with the proof it is handed; the second is
                // the callback RetryHelper uses to get a proof. Captured strings feed the body, so
                // the text boxes are never read from the worker thread.
                var succeeded = RetryHelper.TryRetryWithCode(
                    (string emailProof, out Dictionary<string, object> data, out string error, out int status) =>
                        ApiClient.PostJson(TextTable.TextEntry1453(), TextTable.TextEntry4(), new RegistrationData<string, string, string, string, string[], string>(email, companyName, password, confirmPassword, reports, emailProof), out data, out error, out status),
                    () =>
                    {
                        string proof = null;
                        // Returns a null proof when the form is closing, gone, or has no handle,
                        // since Invoke needs a live window.
                        if (IsDisposed || Disposing || !IsHandleCreated)
                        {
                            return proof;
                        }

                        try
                        {
                            // Invoke runs the delegate on the UI thread and blocks this worker
                            // until the dialog closes, so proof is set before it is returned. The
                            // catch covers a handle destroyed after the check above.
                            Invoke((MethodInvoker)delegate
                            {
                                if (IsDisposed || Disposing)
                                {
                                    return;
                                }

                                using (var dialog = new ActivationForm(email))
                                {
                                    // Only an OK result yields a proof; any other result leaves it
                                    // null.
                                    if (dialog.ShowDialog(this) == DialogResult.OK)
                                    {
                                        proof = dialog.EmailProof;
                                    }
                                }
                            });
                        }
                        catch (InvalidOperationException)
                        {
                        }

                        return proof;
                    },
                    out responseData,
                    out errorMessage,
                    out alreadyRegistered);
                // Without a live handle there is no route back to the UI thread, so the result is
                // dropped.
                if (IsDisposed || Disposing || !IsHandleCreated)
                {
                    return;
                }

                try
                {
                    // BeginInvoke queues the update without blocking the worker. The disposal
                    // check is repeated inside because the form may close before the delegate
                    // runs.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed || Disposing)
                        {
                            return;
                        }

                        busy = false;
                        registerButton.Enabled = true;
                        nameBox.Enabled = true;
                        emailBox.Enabled = true;
                        passwordBox.Enabled = true;
                        confirmPasswordBox.Enabled = true;
                        // Password boxes are cleared on every outcome, success or failure.
                        passwordBox.Clear();
                        confirmPasswordBox.Clear();
                        if (!succeeded)
                        {
                            // When alreadyRegistered is set, a fixed message replaces the service's
                            // error text.
                            statusLabel.Text = alreadyRegistered ? TextTable.TextEntry1513() : errorMessage;
                            return;
                        }

                        object statusObject;
                        object cloudAvailableObject;
                        // A reply counts as success only if both keys are present, the cloud value
                        // equals a boxed true (a string "true" fails), and the status is one of
                        // two accepted values. Because && binds tighter than ||, the last line
                        // fails when the status matches neither value. Convert.ToString turns a
                        // null status into an empty string.
                        if (responseData == null || !responseData.TryGetValue(TextTable.TextEntry678(), out statusObject) ||
                            !responseData.TryGetValue(TextTable.TextEntry792(), out cloudAvailableObject) ||
                            !Equals(cloudAvailableObject, true) ||
                            Convert.ToString(statusObject) != TextTable.TextEntry1486() && Convert.ToString(statusObject) != TextTable.TextEntry1514())
                        {
                            statusLabel.Text = TextTable.TextEntry1515();
                            return;
                        }

                        // The old values are kept so that a failed save can restore the config
                        // exactly.
                        var previousEmail = config.CustomerEmail;
                        var previousName = config.CustomerName;
                        var previousToken = config.CloudToken;
                        var previousRegistered = config.AccountRegistered;
                        config.CustomerEmail = email;
                        config.CustomerName = companyName;
                        config.AccountRegistered = true;
                        // The token is reset only when the email changes. The comparison ignores
                        // case, so the same address typed in another case keeps the token.
                        if (!string.Equals(previousEmail, email, StringComparison.OrdinalIgnoreCase))
                        {
                            config.CloudToken = TextTable.TextEntry4();
                        }

                        try
                        {
                            // The form closes with OK only after Save returns. Any exception
                            // restores all four old values and leaves the form open with an error
                            // message.
                            config.Save();
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                        catch
                        {
                            config.CustomerEmail = previousEmail;
                            config.CustomerName = previousName;
                            config.CloudToken = previousToken;
                            config.AccountRegistered = previousRegistered;
                            statusLabel.Text = TextTable.TextEntry1516();
                        }
                    });
                }
                catch (InvalidOperationException)
                {
                }
            });
        }
    }
}
