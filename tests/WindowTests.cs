/*
 * Exercises the agent's WinForms windows directly in the test process. Forms are built in memory
 * and submitted through their accept buttons, and the label, button and settings values are
 * checked afterwards. Tests that need saved settings or a status file run inside a DataScope, so
 * they begin from an empty data directory. Private fields and the private RefreshStatus method are
 * reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace App.Reporting.Tests
{
    /// <summary>Needs a display: run under xvfb-run.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Walks the control tree depth-first, yielding each control before its descendants, and
        /// never yields the parent itself. Tests that pick controls by index or compare sequences
        /// depend on this order.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in All(child)) yield return grandChild;
            }
        }

        /// <summary>
        /// Show comes first because PerformClick raises Click only when the button can be selected,
        /// and controls on a hidden form cannot be. DoEvents then runs any queued messages before
        /// the assertions read the form.
        /// </summary>
        private static void Submit(Form form)
        {
            form.Show();
            ((Button)form.AcceptButton).PerformClick();
            Application.DoEvents();
        }

        [Fact]
        public void RegistrationRefusesAnEmptyCompanyNameBeforeSending()
        {
            AgentConfig config = new AgentConfig();
            using (RegistrationForm form = new RegistrationForm(config))
            {
                TextBox[] boxes = All(form).OfType<TextBox>().ToArray();
                // The first two text boxes in walk order are taken as company name and e-mail, so
                // reordering the form's controls changes which box gets which value. A single
                // space checks that blank text counts as empty.
                boxes[0].Text = " ";
                boxes[1].Text = "owner@" + TextTable.TextEntry355();
                Submit(form);
                Assert.Contains(All(form).OfType<Label>(), label => label.Text == TextTable.TextEntry1401());
                // The accept button staying enabled and the account staying unregistered show the
                // input was refused before any request started.
                Assert.True(form.AcceptButton is RoundButton && ((Button)form.AcceptButton).Enabled);
                Assert.False(config.AccountRegistered);
            }
        }

        [Fact]
        public void SignInRefusesAnEmptyPasswordBeforeSending()
        {
            AgentConfig config = new AgentConfig { CustomerEmail = "owner@example.com", CloudToken = "old" };
            // No password is ever typed, so submitting must fail locally and leave the old token
            // in place.
            using (LoginForm form = new LoginForm(config, true))
            {
                Submit(form);
                Assert.Contains(All(form).OfType<Label>(), label => label.Text == "Enter the e-mail address and the password.");
                Assert.True(((Button)form.AcceptButton).Enabled);
                Assert.Equal("old", config.CloudToken);
            }
        }

        [Fact]
        public void PasswordToggleShowsAndMasksBothBoxes()
        {
            using (TextBox password = new TextBox { UseSystemPasswordChar = true })
            using (TextBox confirm = new TextBox { UseSystemPasswordChar = true })
            using (PasswordToggleCheckBox toggle = new PasswordToggleCheckBox(password, confirm))
            {
                toggle.Checked = true;
                Assert.False(password.UseSystemPasswordChar || confirm.UseSystemPasswordChar);
                toggle.Checked = false;
                Assert.True(password.UseSystemPasswordChar && confirm.UseSystemPasswordChar);
            }
        }

        [Fact]
        public void MainFormBuildsItsFourPagesFromTheSavedSettings()
        {
            using (DataScope data = new DataScope())
            {
                AgentConfig saved = data.SaveConfig("https://localhost:1/");
                saved.RequestedReports = new[] { TextTable.TextEntry313() };
                saved.PollIntervalSeconds = 600;
                saved.Save();
                using (MainForm form = new MainForm(AgentConfig.Load()))
                {
                    Control[] controls = All(form).ToArray();
                    Assert.Equal(4, controls.OfType<NumberedMenuButton>().Count());
                    // Only cards taller than 82 pixels are compared, and the expected texts follow
                    // the depth-first order of All.
                    Assert.Equal(new[] { TextTable.TextEntry386(), TextTable.TextEntry414(), TextTable.TextEntry432(), TextTable.TextEntry389() },
                        controls.OfType<CardGroupBox>().Where(card => card.Height > 82).Select(card => card.Text));
                    Assert.Contains(controls.OfType<TextBox>(), box => box.ReadOnly && box.Text == "owner@example.com");
                    Assert.Equal(new[] { TextTable.TextEntry417() }, controls.OfType<CheckBox>().Where(box => box.Checked).Select(box => box.Text));
                    // The saved 600-second interval shows as 10, so the box holds minutes: 600 /
                    // 60 = 10.
                    Assert.Equal(10m, controls.OfType<NumericUpDown>().Single().Value);
                }
            }
        }

        [Fact]
        public void StatusTickShowsARunningSyncAsBusyAndAFinishedOneAsPickedUp()
        {
            using (DataScope data = new DataScope())
            {
                data.SaveConfig("https://localhost:1/");
                using (MainForm form = new MainForm(AgentConfig.Load()))
                {
                    // Reflection binds to field names by string, so renaming these fields breaks
                    // the test only at run time.
                    Func<string, FieldInfo> field = name => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                    Button syncNow = (Button)field("syncNowButton").GetValue(form);
                    Action<string, DateTime> tick = (state, started) =>
                    {
                        // Writes a status file into the emptied data directory, then calls
                        // RefreshStatus at once, so each write is read before the next assertion.
                        File.WriteAllText(Path.Combine(AgentConfig.GetDataDirectory(), TextTable.TextEntry883()), new JavaScriptSerializer().Serialize(new SyncStatus
                        {
                            State = state, Message = "m", StartedAtUtc = started.ToString("o"),
                            UpdatedAtUtc = DateTime.UtcNow.ToString("o"), ProcessId = Process.GetCurrentProcess().Id
                        }));
                        typeof(MainForm).GetMethod("RefreshStatus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                    };

                    tick(TextTable.TextEntry845(), DateTime.UtcNow);
                    Assert.False(syncNow.Enabled);
                    tick(TextTable.TextEntry852(), DateTime.UtcNow);
                    Assert.True(syncNow.Enabled);

                    // A click 30 seconds ago, then a run that started before it but finished after it.
                    field("syncRequestPending").SetValue(form, true);
                    // The click is set 30 seconds ago and the finished run's start 2 minutes ago.
                    // The run began before the click but was updated after it, and the expected
                    // label is the message "m" with a fixed suffix.
                    field("syncRequestedUtc").SetValue(form, DateTime.UtcNow.AddSeconds(-30));
                    tick(TextTable.TextEntry852(), DateTime.UtcNow.AddMinutes(-2));
                    Assert.Equal("m" + TextTable.TextEntry4(), ((Label)field("statusMessageLabel").GetValue(form)).Text);
                }
            }
        }
    }
}
