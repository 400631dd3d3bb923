/*
 * Runs the agent's settings window and tray icon, and starts an in-process SyncWorker only when
 * the installed Windows service fails a health check. Four pages built by AddAccountPage,
 * AddReportsPage, AddDatabasePage and AddAdvancedPage edit one shared AgentConfig.
 * LoadConfigIntoControls and ReadControlsIntoConfig copy values between that object and the
 * controls, and most actions save it before they act. SQL tests, cloud calls and update work run
 * on thread-pool threads and come back to the UI thread through Invoke, BeginInvoke or RunOnUi. A
 * two-second timer reads the status file, drives the sync button and summary tiles, and triggers
 * release checks about once an hour.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace App.Reporting
{
    /// <summary>
    /// Window that outlives being hidden: a close by the user only hides it, and the tray menu or a
    /// double-click on the tray icon brings it back through ShowWindow.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Shared settings object. ShowWindow replaces it with a fresh load, and every other path
        /// changes it in place. The pool-thread workers read it directly, so they see whatever
        /// values it holds at the moment they run.
        /// </summary>
        private AgentConfig config;
        private SyncWorker worker;
        private NotifyIcon tray;
        /// <summary>
        /// Set only by CheckServiceHealth during Start. When true, the in-process worker is not
        /// started. RefreshStatus also requires it before it reports the service as running.
        /// </summary>
        private bool serviceHealthy;
        private System.Windows.Forms.Timer statusTimer;
        private Label updateStatusLabel;
        private Label sqlAccessLabel;
        private Button updateButton;
        /// <summary>
        /// Release found by the last successful check, or null. UpdateButtonClicked uses it to
        /// choose between checking again and installing.
        /// </summary>
        private UpdateInfo availableUpdate;
        /// <summary>
        /// Busy flag shared by release checks and installer launches, so only one of them is queued
        /// at a time. The queued work clears it on the UI thread when it reports back.
        /// </summary>
        private bool releaseChecking;
        private ContextMenu trayMenu;
        private TextBox sqlServerInput;
        private TextBox sqlDatabaseInput;
        private TextBox sqlUsernameInput;
        private TextBox sqlPasswordInput;
        private Button testSqlButton;
        private Button saveSqlButton;
        private CheckBox bankCheck;
        private CheckBox generalLedgerCheck;
        private CheckBox receiptsCheck;
        private CheckBox formSalesCheck;
        private CheckBox balanceSheetCheck;
        private CheckBox statementIncomeCheck;
        private CheckBox statementOwnerEquityCheck;
        private Label reportsStatus;
        private Button syncReportsButton;
        private TextBox accountEmailInput;
        private TextBox accountNameInput;
        private TextBox accountPasswordInput;
        private TextBox accountPasswordConfirmInput;
        private PasswordToggleCheckBox passwordToggle;
        private ToolTip passwordHintToolTip;
        private Button accountActionButton;
        private TextBox cloudTokenInput;
        private Label cloudStatusLabel;
        private Label statusValue;
        private NumericUpDown pollMinutesInput;
        private Button verifyCloudButton;
        private Button syncNowButton;
        private Label statusMessageLabel;
        private Panel summaryPanel;
        private Label sqlTileValue;
        private Label cloudTileValue;
        private Label lastSyncTileValue;
        private Label pendingTileValue;
        private TextBox logOutput;
        /// <summary>
        /// These three flags mirror the last status-file read or the last manual test. The
        /// field-change handlers reset them, and UpdateSyncButton reads syncInProgress to pick the
        /// button state.
        /// </summary>
        private bool sqlVerified;
        private bool cloudVerified;
        private bool syncInProgress;
        /// <summary>
        /// Set by SyncNow, with syncRequestedUtc holding the click time. RefreshStatus clears it
        /// once the status file shows a run that started or finished at or after that time, or once
        /// 20 seconds pass with no such run.
        /// </summary>
        private bool syncRequestPending;
        private DateTime syncRequestedUtc;
        /// <summary>
        /// Table count taken from the last successful connection test. The previous value is kept
        /// when the test output has no match for the pattern.
        /// </summary>
        private int verifiedTableCount;
        /// <summary>
        /// Guards ShowWindow against re-entry while its account dialog is open, for example after a
        /// second double-click on the tray icon.
        /// </summary>
        private bool showingWindow;
        private CheckBox allowSqlCheck;
        private CheckBox backupCheck;
        private Panel contentPanel;
        private ProgressBar statusWorkProgress;
        private Panel pagePanel;
        /// <summary>
        /// Stops ApplyPageLayout from re-entering when the size changes it makes raise another
        /// Resize on the content panel.
        /// </summary>
        private bool applyingPageLayout;
        /// <summary>
        /// MinValue makes the first timer tick eligible to run a check. CheckRelease then moves
        /// this one hour ahead.
        /// </summary>
        private DateTime nextReleaseCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Version whose tray balloon has already been shown, so hourly checks that find the same
        /// release do not show the balloon again.
        /// </summary>
        private string lastOfferedReleaseVersion = TextTable.TextEntry4();
        private string lastProofId = TextTable.TextEntry4();
        private string lastSqlTestError = TextTable.TextEntry301();
        /// <summary>
        /// The page panels and the navigation buttons share indexes 0 to 3, and SelectPage walks
        /// both arrays together.
        /// </summary>
        private readonly Panel[] pages = new Panel[4];
        private readonly NumberedMenuButton[] navButtons = new NumberedMenuButton[4];
        /// <summary>
        /// Baseline geometry captured when the form is first shown. scaleBounds holds each child's
        /// bounds and scaleWidths each container's width. ApplyResponsiveLayout scales against
        /// these values and never against the current ones, so rounding errors do not build up
        /// across resizes.
        /// </summary>
        private readonly Dictionary<Control, Rectangle> scaleBounds = new Dictionary<Control, Rectangle>();
        private readonly Dictionary<Control, int> scaleWidths = new Dictionary<Control, int>();

        /// <summary>
        /// The controls must exist before LoadConfigIntoControls writes to them, so the two calls
        /// cannot be swapped.
        /// </summary>
        public MainForm(AgentConfig config)
        {
            this.config = config;
            InitializeComponents();
            LoadConfigIntoControls();
        }

        /// <summary>
        /// Must run after construction and before the form is first shown. It creates statusTimer
        /// and attaches OnShown, and OnShown starts that timer.
        /// </summary>
        public void Start()
        {
            // Health has to be known before the worker is created, because it decides whether the
            // worker runs in this process.
            CheckServiceHealth();
            worker = new SyncWorker(config, Log);
            if (!serviceHealthy)
            {
                worker.Start();
            }
            statusTimer = new System.Windows.Forms.Timer();
            statusTimer.Interval = 2000;
            statusTimer.Tick += OnStatusTimerTick;
            Shown += OnShown;
            // When either sync switch is on the command line, a sync is requested only if the
            // service is healthy, and Start then returns at once. With an unhealthy service the
            // loop stops and no request is made at startup.
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                if (argument.Equals(TextTable.TextEntry302(), StringComparison.OrdinalIgnoreCase) ||
                    argument.Equals(TextTable.TextEntry303(), StringComparison.OrdinalIgnoreCase))
                {
                    if (!serviceHealthy)
                    {
                        break;
                    }
                    worker.RequestSync();
                    return;
                }
            }
        }

        /// <summary>
        /// Marks the service healthy only when it is running, its binary exists, the registry
        /// settings match, and the binary's file version equals this assembly's version. Any other
        /// outcome logs the unhealthy message and leaves serviceHealthy false.
        /// </summary>
        private void CheckServiceHealth()
        {
            try
            {
                using (ServiceController controller = new ServiceController(InstallLocation.Current.Service))
                {
                    string expectedBinary = InstallLocation.Current.BinaryPath;
                    bool startupSettingMatches = false;
                    // A missing key makes the match false. Only a registry value equal to 2 and an
                    // image path equal to the expected one count as a match.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TextTable.TextEntry304() + InstallLocation.Current.Service))
                    {
                        // The stored path, after trimming, must equal the expected binary wrapped
                        // in two fixed text pieces, compared without regard to case. A path for
                        // another install location fails the check.
                        string expectedImagePath = TextTable.TextEntry64() + expectedBinary + TextTable.TextEntry305();
                        startupSettingMatches = key != null &&
                            Convert.ToInt32(key.GetValue(TextTable.TextEntry306(), 0)) == 2 &&
                            string.Equals(
                                Convert.ToString(key.GetValue(TextTable.TextEntry307(), TextTable.TextEntry4())).Trim(),
                                expectedImagePath,
                                StringComparison.OrdinalIgnoreCase);
                    }
                    if (controller.Status == ServiceControllerStatus.Running && File.Exists(expectedBinary))
                    {
                        if (startupSettingMatches &&
                            FileVersionInfo.GetVersionInfo(expectedBinary).FileVersion ==
                                Assembly.GetExecutingAssembly().GetName().Version.ToString())
                        {
                            Log(TextTable.TextEntry308());
                            serviceHealthy = true;
                            return;
                        }
                    }
                }
            }
            catch (InvalidOperationException) { }
            // Reached on every unhealthy outcome. That includes a service that does not exist,
            // which ServiceController reports as InvalidOperationException when Status is read.
            Log(TextTable.TextEntry309());
        }

        /// <summary>
        /// Restores an already visible window directly. Otherwise it reloads settings from disk and
        /// runs the account flow, and shows the window only when that flow returns true. A
        /// cancelled flow leaves both the window and the current config untouched.
        /// </summary>
        private void ShowWindow()
        {
            if (Visible)
            {
                WindowState = FormWindowState.Normal;
                Activate();
                return;
            }
            if (showingWindow) { return; }
            showingWindow = true;
            try
            {
                AgentConfig loaded = AgentConfig.Load();
                if (!AccountGate.RunAccountFlow(loaded, false, null))
                {
                    return;
                }
                // The loaded copy replaces the shared config, so edits in the hidden window that
                // were never saved are dropped.
                config = loaded;
                LoadConfigIntoControls();
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
            }
            finally
            {
                showingWindow = false;
            }
        }

        /// <summary>
        /// Signs in through LoginForm on a separately loaded config, then copies only the token it
        /// received into the shared config and the token box. The token is not saved here.
        /// </summary>
        private void SignInForToken()
        {
            AgentConfig signIn = AgentConfig.Load();
            using (LoginForm dialog = new LoginForm(signIn, true))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }
            config.CloudToken = signIn.CloudToken;
            // Setting the text raises CloudTokenChanged, which clears cloudVerified and refreshes
            // the sync button.
            cloudTokenInput.Text = config.CloudToken;
            cloudStatusLabel.Text = TextTable.TextEntry310();
        }

        /// <summary>
        /// Posts an action to the UI thread without waiting for it. The action is dropped when the
        /// handle does not exist yet or the form is being disposed, and the disposal check is
        /// repeated inside the delegate because the form can close before it runs.
        /// </summary>
        private void RunOnUi(Action action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) { return; }
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (!IsDisposed && !Disposing) { action(); }
                });
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Queues one release check on the thread pool. The guard and the one-hour push of
        /// nextReleaseCheckUtc keep the two-second timer from queuing more checks while this one is
        /// in flight.
        /// </summary>
        private void CheckRelease()
        {
            if (releaseChecking) { return; }
            releaseChecking = true;
            nextReleaseCheckUtc = DateTime.UtcNow.AddHours(1);
            updateButton.Enabled = false;
            updateStatusLabel.Text = TextTable.TextEntry311();
            ThreadPool.QueueUserWorkItem(CheckReleaseWorker);
        }

        /// <summary>
        /// Downloads the installer and starts it through the shell on a pool thread. On success the
        /// label changes and the button becomes usable again. On any failure availableUpdate is
        /// cleared, so the next click runs a fresh check instead of retrying this download.
        /// </summary>
        private void ApplyUpdate()
        {
            // Snapshot of the field, so the queued delegate uses the release that passed the null
            // check even if a later check replaces availableUpdate.
            UpdateInfo update = availableUpdate;
            if (update == null || releaseChecking) { return; }
            releaseChecking = true;
            updateButton.Enabled = false;
            updateStatusLabel.Text = TextTable.TextEntry312();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string installerPath = UpdateService.DownloadInstaller(update);
                    ProcessStartInfo startInfo = new ProcessStartInfo(installerPath);
                    startInfo.UseShellExecute = true;
                    startInfo.Verb = TextTable.TextEntry1424();
                    startInfo.WorkingDirectory = Path.GetDirectoryName(installerPath);
                    Process.Start(startInfo);
                    RunOnUi(delegate
                    {
                        updateStatusLabel.Text = TextTable.TextEntry1425();
                        releaseChecking = false;
                        updateButton.Enabled = true;
                    });
                }
                catch
                {
                    RunOnUi(delegate
                    {
                        releaseChecking = false;
                        availableUpdate = null;
                        updateButton.Text = TextTable.TextEntry1426();
                        updateButton.Enabled = true;
                        updateStatusLabel.Text = TextTable.TextEntry1427();
                    });
                }
            });
        }

        /// <summary>
        /// Rebuilds config.RequestedReports in memory from the check boxes without saving it. Boxes
        /// that are not built yet are skipped.
        /// </summary>
        private void ApplyRequestedReports()
        {
            List<string> reports = new List<string>();
            if (bankCheck != null && bankCheck.Checked)
            {
                reports.Add(TextTable.TextEntry6());
            }
            if (generalLedgerCheck != null && generalLedgerCheck.Checked)
            {
                reports.Add(TextTable.TextEntry313());
            }
            if (receiptsCheck != null && receiptsCheck.Checked)
            {
                reports.Add(TextTable.TextEntry314());
            }
            if (formSalesCheck != null)
            {
                // The owner-equity box also adds the form-sales entry, so that entry is present
                // whenever either box is checked, even with the form-sales box clear.
                if (formSalesCheck.Checked || statementOwnerEquityCheck != null && statementOwnerEquityCheck.Checked)
                {
                    reports.Add(TextTable.TextEntry315());
                }
            }
            if (balanceSheetCheck != null && balanceSheetCheck.Checked)
            {
                reports.Add(TextTable.TextEntry316());
            }
            if (statementIncomeCheck != null && statementIncomeCheck.Checked)
            {
                reports.Add(TextTable.TextEntry317());
            }
            if (statementOwnerEquityCheck != null && statementOwnerEquityCheck.Checked)
            {
                reports.Add(TextTable.TextEntry318());
            }
            // With nothing checked, the list falls back to the same entry the bank box adds, so
            // the saved list is not empty.
            if (reports.Count == 0)
            {
                reports.Add(TextTable.TextEntry6());
            }
            config.RequestedReports = reports.ToArray();
        }

        /// <summary>
        /// Saves the selection locally first, then sends it to the cloud on a pool thread only when
        /// the account is registered and the config allows cloud sync. A failed save stops before
        /// any network call.
        /// </summary>
        private void SubmitReports()
        {
            ApplyRequestedReports();
            try
            {
                config.Save();
            }
            catch
            {
                reportsStatus.Text = TextTable.TextEntry319();
                return;
            }
            if (!config.AccountRegistered)
            {
                // The selection is already saved at this point. Only the upload is skipped.
                reportsStatus.Text = TextTable.TextEntry320();
                reportsStatus.ForeColor = Color.FromArgb(71, 85, 105);
                return;
            }
            if (!config.CanSyncToCloud())
            {
                reportsStatus.Text = TextTable.TextEntry321();
                reportsStatus.ForeColor = Color.FromArgb(71, 85, 105);
                return;
            }
            reportsStatus.Text = TextTable.TextEntry322();
            reportsStatus.ForeColor = Color.FromArgb(71, 85, 105);
            syncReportsButton.Enabled = false;
            ThreadPool.QueueUserWorkItem(SubmitReportsWorker);
        }

        /// <summary>
        /// Fetches the report selection from the cloud when syncing is allowed. LoadReportsWorker
        /// applies the result to the boxes and to config.
        /// </summary>
        private void LoadReports()
        {
            if (!config.CanSyncToCloud())
            {
                reportsStatus.Text = TextTable.TextEntry323();
                reportsStatus.ForeColor = Color.FromArgb(217, 119, 6);
                return;
            }
            reportsStatus.Text = TextTable.TextEntry324();
            reportsStatus.ForeColor = Color.FromArgb(71, 85, 105);
            ThreadPool.QueueUserWorkItem(LoadReportsWorker);
        }

        /// <summary>
        /// Copies config into every control and then refreshes the sync button. Boxes that do not
        /// exist yet are skipped.
        /// </summary>
        private void LoadConfigIntoControls()
        {
            sqlServerInput.Text = config.ServerInstance ?? TextTable.TextEntry4();
            sqlDatabaseInput.Text = config.DatabaseName ?? TextTable.TextEntry4();
            sqlUsernameInput.Text = config.SqlUsername ?? TextTable.TextEntry4();
            sqlPasswordInput.Text = config.SqlPassword ?? TextTable.TextEntry4();
            if (allowSqlCheck != null)
            {
                allowSqlCheck.Checked = config.AllowOwnerSql;
            }
            if (backupCheck != null)
            {
                backupCheck.Checked = config.BackupEnabled;
            }
            // A local copy is needed because each Checked change below raises the box's handler,
            // which rewrites config.RequestedReports from the partly loaded boxes. Later lookups
            // still read the original list.
            string[] reports = config.RequestedReports ?? new string[0];
            if (bankCheck != null)
            {
                bankCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry6()) >= 0;
            }
            if (generalLedgerCheck != null)
            {
                generalLedgerCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry313()) >= 0;
            }
            if (receiptsCheck != null)
            {
                receiptsCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry314()) >= 0;
            }
            if (formSalesCheck != null)
            {
                formSalesCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry315()) >= 0;
            }
            if (balanceSheetCheck != null)
            {
                balanceSheetCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry316()) >= 0;
            }
            if (statementIncomeCheck != null)
            {
                statementIncomeCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry317()) >= 0;
            }
            if (statementOwnerEquityCheck != null)
            {
                statementOwnerEquityCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry318()) >= 0;
            }
            accountEmailInput.Text = config.CustomerEmail ?? TextTable.TextEntry4();
            accountNameInput.Text = config.CustomerName ?? TextTable.TextEntry4();
            cloudTokenInput.Text = config.CloudToken ?? TextTable.TextEntry4();
            // Seconds are clamped and then turned into whole minutes; for example, 600 seconds
            // gives 10.
            pollMinutesInput.Value = AgentConfig.ClampPollSeconds(config.PollIntervalSeconds) / 60;
            if (!string.IsNullOrEmpty(config.CloudToken))
            {
                cloudStatusLabel.Text = TextTable.TextEntry329();
                cloudStatusLabel.ForeColor = Color.FromArgb(71, 85, 105);
            }
            else
            {
                cloudStatusLabel.Text = TextTable.TextEntry330();
                cloudStatusLabel.ForeColor = ControlFactory.MutedColor;
            }
            UpdateSyncButton();
        }

        /// <summary>
        /// Writes the controls back into config and rebuilds the report list. It does not save, so
        /// callers save afterwards.
        /// </summary>
        private void ReadControlsIntoConfig()
        {
            config.ServerInstance = sqlServerInput.Text.Trim();
            config.DatabaseName = sqlDatabaseInput.Text.Trim();
            config.SqlUsername = sqlUsernameInput.Text.Trim();
            // The password is not trimmed, so leading and trailing spaces stay part of it.
            config.SqlPassword = sqlPasswordInput.Text;
            if (allowSqlCheck != null)
            {
                config.AllowOwnerSql = allowSqlCheck.Checked;
            }
            if (backupCheck != null)
            {
                config.BackupEnabled = backupCheck.Checked;
            }
            // The cloud address is reset to a fixed value on every read, whatever was in the file.
            config.CloudUrl = TextTable.TextEntry5();
            config.CloudToken = cloudTokenInput.Text.Trim();
            // Minutes become seconds; for example, 15 gives 900.
            config.PollIntervalSeconds = (int)pollMinutesInput.Value * 60;
            // A non-empty username switches off Windows authentication. An empty one leaves the
            // stored setting unchanged.
            if (!string.IsNullOrEmpty(config.SqlUsername))
            {
                config.UseWindowsAuth = false;
            }
            ApplyRequestedReports();
        }

        /// <summary>
        /// Chooses the sync button state in a fixed priority: SQL fields missing, then no cloud
        /// token, then unregistered account, then sync in progress, and only then ready. It returns
        /// early when called before the status bar and token box are built.
        /// </summary>
        private void UpdateSyncButton()
        {
            if (syncNowButton == null || statusMessageLabel == null || cloudTokenInput == null) { return; }
            // SQL counts as ready with a server and a database plus either a username or Windows
            // authentication. This reads the controls directly, not config, except for the
            // authentication flag.
            bool sqlReady = !string.IsNullOrEmpty(sqlServerInput.Text.Trim()) &&
                !string.IsNullOrEmpty(sqlDatabaseInput.Text.Trim()) &&
                (!string.IsNullOrEmpty(sqlUsernameInput.Text.Trim()) || config.UseWindowsAuth);
            bool cloudReady = !string.IsNullOrEmpty(cloudTokenInput.Text.Trim());
            if (!sqlReady)
            {
                syncNowButton.Enabled = false;
                syncNowButton.BackColor = Color.FromArgb(203, 213, 225);
                statusMessageLabel.Text = TextTable.TextEntry331();
                statusMessageLabel.ForeColor = ControlFactory.MutedColor;
            }
            else if (!cloudReady)
            {
                syncNowButton.Enabled = false;
                syncNowButton.BackColor = Color.FromArgb(203, 213, 225);
                statusMessageLabel.Text = TextTable.TextEntry332();
                statusMessageLabel.ForeColor = ControlFactory.MutedColor;
            }
            else if (!config.AccountRegistered)
            {
                syncNowButton.Enabled = false;
                syncNowButton.BackColor = Color.FromArgb(203, 213, 225);
                statusMessageLabel.Text = TextTable.TextEntry333();
                statusMessageLabel.ForeColor = Color.FromArgb(217, 119, 6);
            }
            else if (syncInProgress)
            {
                syncNowButton.Enabled = false;
                syncNowButton.BackColor = Color.FromArgb(203, 213, 225);
                statusMessageLabel.Text = syncRequestPending ? TextTable.TextEntry335() : TextTable.TextEntry334();
                statusMessageLabel.ForeColor = Color.FromArgb(16, 185, 129);
            }
            else
            {
                syncNowButton.Enabled = true;
                syncNowButton.BackColor = Color.FromArgb(16, 185, 129);
                statusMessageLabel.Text = TextTable.TextEntry336();
                statusMessageLabel.ForeColor = ControlFactory.AccentColor;
            }
            // The button caption follows only the sync flags, separately from the enabled and
            // colour logic above.
            syncNowButton.Text = syncInProgress
                ? (syncRequestPending ? TextTable.TextEntry338() : TextTable.TextEntry334())
                : TextTable.TextEntry337();
            if (statusWorkProgress != null)
            {
                statusWorkProgress.Visible = syncInProgress;
            }
        }

        /// <summary>
        /// Called on every timer tick. It shows service state, resolves a pending manual sync, and
        /// refreshes the tiles and status message from the status file.
        /// </summary>
        private void RefreshStatus()
        {
            bool running = serviceHealthy;
            // Running requires both a healthy startup check and a current Running status, and any
            // failure reading the service counts as not running.
            try { using (ServiceController controller = new ServiceController(InstallLocation.Current.Service)) { running = running && controller.Status == ServiceControllerStatus.Running; } }
            catch { running = false; }
            statusValue.Text = running ? TextTable.TextEntry340() : TextTable.TextEntry339();
            statusValue.ForeColor = running ? Color.FromArgb(16, 185, 129) : Color.FromArgb(220, 38, 38);
            SyncStatus status = SyncSupport.ReadStatusFile();
            if (syncRequestPending)
            {
                DateTime runStartedAt;
                DateTime runUpdatedAt;
                // The attempt counts as picked up when the file shows either a start time at or
                // after the click, or a completed run with an update time at or after the click.
                // Both times are converted to UTC before they are compared with
                // syncRequestedUtc.
                bool updatedByAttempt = status != null &&
                    ((DateTime.TryParse(status.StartedAtUtc, out runStartedAt) &&
                      runStartedAt.ToUniversalTime() >= syncRequestedUtc) ||
                     (SyncSupport.IsSyncComplete(status) &&
                      DateTime.TryParse(status.UpdatedAtUtc, out runUpdatedAt) &&
                      runUpdatedAt.ToUniversalTime() >= syncRequestedUtc));
                // With a click at 10:00:00 UTC and a file that still shows a start at 09:59:50,
                // the button stays busy until 10:00:20, about ten ticks. After that the request is
                // dropped with the timeout message.
                if (!updatedByAttempt && DateTime.UtcNow < syncRequestedUtc.AddSeconds(20))
                {
                    UpdateSyncButton();
                    return;
                }
                // From here on a pending request is settled. When the file does show the attempt,
                // flow continues below and the file's own state decides syncInProgress.
                syncRequestPending = false;
                if (!updatedByAttempt)
                {
                    syncInProgress = false;
                    UpdateSyncButton();
                    statusMessageLabel.Text = TextTable.TextEntry341();
                    return;
                }
            }
            sqlAccessLabel.Text = LicenseLabels.MapStatusKey(status == null ? null : status.SqlAccessStatus);
            // Three specific access-status values are shown in amber, and every other value,
            // including a missing file, is shown muted.
            sqlAccessLabel.ForeColor = status != null &&
                (status.SqlAccessStatus == TextTable.TextEntry342() ||
                 status.SqlAccessStatus == TextTable.TextEntry343() ||
                 status.SqlAccessStatus == TextTable.TextEntry344())
                ? Color.FromArgb(180, 83, 9)
                : ControlFactory.MutedColor;
            // With no status file both tiles fall back to the default text and all three flags are
            // cleared, so the button cannot stay busy.
            if (status == null)
            {
                sqlTileValue.Text = TextTable.TextEntry345();
                cloudTileValue.Text = TextTable.TextEntry345();
                sqlVerified = false;
                cloudVerified = false;
                syncInProgress = false;
                UpdateSyncButton();
                statusMessageLabel.Text = running ? TextTable.TextEntry347() : TextTable.TextEntry346();
                return;
            }
            sqlVerified = status.SqlVerified;
            cloudVerified = status.CloudVerified;
            // Two state values count as in progress, and any other state value means idle.
            syncInProgress = status.State == TextTable.TextEntry836() || status.State == TextTable.TextEntry845();
            // An unverified SQL tile shows a second text only for one particular state while the
            // cloud is verified. The cloud tile uses that state alone.
            sqlTileValue.Text = sqlVerified
                ? TextTable.TextEntry349()
                : (status.State == TextTable.TextEntry294() && cloudVerified ? TextTable.TextEntry348() : TextTable.TextEntry345());
            cloudTileValue.Text = cloudVerified
                ? TextTable.TextEntry350()
                : (status.State == TextTable.TextEntry294() ? TextTable.TextEntry348() : TextTable.TextEntry345());
            sqlTileValue.ForeColor = sqlVerified ? Color.FromArgb(16, 185, 129) : ControlFactory.MutedColor;
            cloudTileValue.ForeColor = cloudVerified ? Color.FromArgb(16, 185, 129) : ControlFactory.MutedColor;
            DateTime lastSyncUtc;
            if (DateTime.TryParse(status.LastSyncUtc, out lastSyncUtc))
            {
                lastSyncTileValue.Text = AppVersionInfo.FormatLocalTime(lastSyncUtc);
            }
            // The pending count is recomputed from the queue on every tick, not cached.
            pendingTileValue.Text = PendingQueue.CountPending(config) + TextTable.TextEntry351();
            UpdateSyncButton();
            if (config.CanSyncToCloud())
            {
                DateTime startedAt;
                // Elapsed time is taken from the start time when it parses, and is clamped at zero
                // against clock skew. For example, a start 95 seconds ago gives 95, and one 3
                // seconds in the future gives 0. Otherwise the file's own elapsed count is used.
                int elapsed = DateTime.TryParse(status.StartedAtUtc, out startedAt)
                    ? Math.Max(0, (int)(DateTime.UtcNow - startedAt.ToUniversalTime()).TotalSeconds)
                    : status.ElapsedSeconds;
                statusMessageLabel.Text = status.Message +
                    (syncInProgress ? TextTable.TextEntry352() + elapsed + TextTable.TextEntry353() : TextTable.TextEntry4());
                cloudStatusLabel.Text = cloudVerified ? TextTable.TextEntry350() : TextTable.TextEntry354();
            }
        }

        /// <summary>
        /// Requires at least 8 characters, with an uppercase letter, a digit and a character that
        /// is neither letter nor digit; lowercase letters are not required. "Passw0rd!" passes,
        /// while "password1!" fails for lack of an uppercase letter.
        /// </summary>
        private static bool IsStrongPassword(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < 8)
            {
                return false;
            }
            bool hasUpper = false;
            bool hasDigit = false;
            bool hasSymbol = false;
            foreach (char character in password)
            {
                if (char.IsUpper(character))
                {
                    hasUpper = true;
                }
                else if (char.IsDigit(character))
                {
                    hasDigit = true;
                }
                else if (!char.IsLetterOrDigit(character))
                {
                    hasSymbol = true;
                }
            }
            return hasUpper && hasDigit && hasSymbol;
        }

        /// <summary>
        /// Checks the form on the UI thread, then posts the registration on a pool thread through
        /// RetryHelper. That call may ask for an email proof through a dialog. The UI is updated
        /// with Invoke when it finishes, and both password boxes are cleared whatever the outcome.
        /// </summary>
        private void RegisterAccount(object sender, EventArgs e)
        {
            ApplyRequestedReports();
            // The email is trimmed and lowercased before both the pattern check and the request,
            // so the stored address is lowercase.
            string email = accountEmailInput.Text.Trim().ToLowerInvariant();
            string customerName = accountNameInput.Text.Trim();
            string password = accountPasswordInput.Text;
            string confirmPassword = accountPasswordConfirmInput.Text;
            if (customerName.Length == 0 || !Regex.IsMatch(email, TextTable.TextEntry355()))
            {
                MessageBox.Show(TextTable.TextEntry356(), TextTable.TextEntry357(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            if (!IsStrongPassword(password))
            {
                passwordHintToolTip.Show(TextTable.TextEntry358(), accountPasswordInput, accountPasswordInput.Width + 5, 0, 6000);
                MessageBox.Show(TextTable.TextEntry359(), TextTable.TextEntry360(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            if (password != confirmPassword)
            {
                MessageBox.Show(TextTable.TextEntry361(), TextTable.TextEntry357(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            accountActionButton.Enabled = false;
            passwordToggle.Checked = false;
            // A copy of the list is taken so the pool thread sends a fixed snapshot, even if
            // check-box changes rewrite config.RequestedReports meanwhile.
            string[] reports = (string[])config.RequestedReports.Clone();
            Log(TextTable.TextEntry362());
            ThreadPool.QueueUserWorkItem(delegate
            {
                RetryHelper.RequestSender sendRegistration = delegate(string emailProof, out Dictionary<string, object> result, out string error, out int statusCode)
                {
                    return ApiClient.PostJson(
                        TextTable.TextEntry1453(),
                        TextTable.TextEntry4(),
                        new RegistrationData<string, string, string, string, string[], string>(email, customerName, password, confirmPassword, reports, emailProof),
                        out result,
                        out error,
                        out statusCode);
                };
                // Runs on the pool thread but opens the activation dialog on the UI thread. Invoke
                // blocks until the dialog closes, and a cancelled or failed dialog returns a null
                // proof.
                Func<string> requestEmailProof = delegate
                {
                    string emailProof = null;
                    if (IsDisposed || Disposing) { return emailProof; }
                    try
                    {
                        Invoke((Action)delegate
                        {
                            using (ActivationForm dialog = new ActivationForm(email))
                            {
                                if (dialog.ShowDialog(this) == DialogResult.OK)
                                {
                                    emailProof = dialog.EmailProof;
                                }
                            }
                        });
                    }
                    catch (InvalidOperationException) { }
                    return emailProof;
                };
                Dictionary<string, object> response;
                string errorMessage;
                bool alreadyRegistered;
                // RetryHelper gets both delegates. It reports success, an already-registered
                // account, or an error message.
                bool succeeded = RetryHelper.TryRetryWithCode(sendRegistration, requestEmailProof, out response, out errorMessage, out alreadyRegistered);
                if (IsDisposed || Disposing) { return; }
                Invoke((Action)delegate
                {
                    accountActionButton.Enabled = true;
                    passwordToggle.Checked = false;
                    accountPasswordInput.Clear();
                    accountPasswordConfirmInput.Clear();
                    if (succeeded)
                    {
                        // A changed email invalidates the old token, so the token is cleared both
                        // in config and in its box before saving.
                        bool emailChanged = !string.Equals(config.CustomerEmail, email, StringComparison.OrdinalIgnoreCase);
                        config.CustomerEmail = email;
                        config.CustomerName = customerName;
                        config.AccountRegistered = true;
                        if (emailChanged)
                        {
                            config.CloudToken = TextTable.TextEntry4();
                            cloudTokenInput.Clear();
                            cloudVerified = false;
                        }
                        config.Save();
                        // A field in the server response selects which of two status texts is
                        // shown, logged and displayed.
                        string state = Convert.ToString(response[TextTable.TextEntry678()]);
                        cloudStatusLabel.Text = state == TextTable.TextEntry1486() ? TextTable.TextEntry1488() : TextTable.TextEntry1487();
                        Log(cloudStatusLabel.Text);
                        MessageBox.Show(cloudStatusLabel.Text, TextTable.TextEntry1489());
                    }
                    else if (alreadyRegistered)
                    {
                        cloudStatusLabel.Text = TextTable.TextEntry1490();
                        Log(TextTable.TextEntry1491());
                    }
                    else
                    {
                        Log(TextTable.TextEntry1492() + errorMessage);
                        MessageBox.Show(errorMessage, TextTable.TextEntry1493());
                    }
                    UpdateSyncButton();
                });
            });
        }

        /// <summary>
        /// Saves the form and tests the connection on a pool thread using a freshly loaded copy, so
        /// the test uses the values as stored on disk. Its result sets sqlVerified and the SQL
        /// tile.
        /// </summary>
        private void TestSqlConnection(object sender, EventArgs e)
        {
            ReadControlsIntoConfig();
            config.Save();
            testSqlButton.Enabled = false;
            AgentConfig testConfig = AgentConfig.Load();
            Log(TextTable.TextEntry363() + SyncExporter.ResolveDataSource(testConfig.ServerInstance) +
                TextTable.TextEntry364() + testConfig.DatabaseName + TextTable.TextEntry365());
            ThreadPool.QueueUserWorkItem(delegate
            {
                string output;
                bool success = SyncExporter.TryTestConnection(testConfig, out output);
                Invoke((Action)delegate
                {
                    testSqlButton.Enabled = true;
                    sqlVerified = success;
                    if (success)
                    {
                        // The first capture group of the pattern gives the table count. A capture
                        // that does not parse sets the count to 0, which selects the text used
                        // when no count is known.
                        Match match = Regex.Match(output, TextTable.TextEntry1494());
                        if (match.Success)
                        {
                            int.TryParse(match.Groups[1].Value, out verifiedTableCount);
                        }
                        sqlTileValue.Text = TextTable.TextEntry1495() +
                            (verifiedTableCount > 0 ? verifiedTableCount + TextTable.TextEntry1497() : TextTable.TextEntry1496()) +
                            TextTable.TextEntry1209();
                        sqlTileValue.ForeColor = Color.FromArgb(16, 185, 129);
                        Log(output);
                        MessageBox.Show(output, TextTable.TextEntry1498(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else
                    {
                        sqlTileValue.Text = TextTable.TextEntry1499();
                        sqlTileValue.ForeColor = Color.FromArgb(220, 38, 38);
                        lastSqlTestError = output;
                        Log(output);
                        MessageBox.Show(output, TextTable.TextEntry1500(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    UpdateSyncButton();
                });
            });
        }

        /// <summary>
        /// Saves the form and, when cloud sync is allowed, posts the email with the token. The
        /// reply sets cloudVerified, the proof id and the verification time.
        /// </summary>
        private void VerifyCloudStatus(object sender, EventArgs e)
        {
            ReadControlsIntoConfig();
            config.Save();
            if (!config.CanSyncToCloud())
            {
                MessageBox.Show(TextTable.TextEntry366(), TextTable.TextEntry367());
                return;
            }
            verifyCloudButton.Enabled = false;
            Log(TextTable.TextEntry368());
            // Email and token are captured so the reply can be matched against the settings it was
            // sent with.
            string email = config.CustomerEmail;
            string cloudToken = config.CloudToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> response;
                string errorMessage;
                bool succeeded = ApiClient.PostJson(TextTable.TextEntry448(), cloudToken, new EmailOnly<string>(email), out response, out errorMessage);
                Invoke((Action)delegate
                {
                    verifyCloudButton.Enabled = true;
                    // A reply that arrives after the email or token has changed is discarded,
                    // leaving the newer state alone. The button is enabled again either way.
                    if (config.CustomerEmail != email || config.CloudToken != cloudToken)
                    {
                        return;
                    }
                    cloudVerified = succeeded;
                    if (succeeded)
                    {
                        lastProofId = Convert.ToString(response[TextTable.TextEntry694()]);
                        DateTime verifiedAt;
                        // A verification time that parses is shown in local time with a fixed
                        // format. Otherwise the raw value is shown.
                        string verifiedText = DateTime.TryParse(Convert.ToString(response[TextTable.TextEntry1501()]), out verifiedAt)
                            ? verifiedAt.ToLocalTime().ToString(TextTable.TextEntry1502(), CultureInfo.InvariantCulture)
                            : Convert.ToString(response[TextTable.TextEntry1501()]);
                        cloudStatusLabel.Text = TextTable.TextEntry1503() + lastProofId + TextTable.TextEntry1504() + verifiedText;
                        cloudTileValue.Text = TextTable.TextEntry350();
                        cloudTileValue.ForeColor = Color.FromArgb(16, 185, 129);
                        Log(TextTable.TextEntry1505() + verifiedText);
                    }
                    else
                    {
                        cloudStatusLabel.Text = TextTable.TextEntry1506();
                        cloudTileValue.Text = TextTable.TextEntry1499();
                        cloudTileValue.ForeColor = Color.FromArgb(220, 38, 38);
                        Log(TextTable.TextEntry1507() + errorMessage);
                        MessageBox.Show(errorMessage, TextTable.TextEntry1508());
                    }
                    UpdateSyncButton();
                });
            });
        }

        /// <summary>
        /// Marks the sync as busy before doing any work, so the timer sees a pending request from
        /// this click time. The in-memory settings are then applied through
        /// SyncSupport.ApplyIfChanged, with SaveConfig and RequestSyncFromWorker as its save and
        /// request steps.
        /// </summary>
        private void SyncNow(object sender, EventArgs e)
        {
            if (!syncNowButton.Enabled) { return; }
            syncInProgress = true;
            syncRequestPending = true;
            syncRequestedUtc = DateTime.UtcNow;
            UpdateSyncButton();
            // Paints the busy state at once, because the rest of this handler runs on the UI
            // thread before the next paint.
            syncNowButton.Refresh();
            try
            {
                // The stored copy is loaded before the controls are read, so ApplyIfChanged can
                // compare on-disk values with the edited ones.
                AgentConfig saved = AgentConfig.Load();
                ReadControlsIntoConfig();
                if (!SyncSupport.ApplyIfChanged(config, saved, SaveConfig, RequestSyncFromWorker))
                {
                    // The exception only sends a false result into the same catch that undoes the
                    // busy state.
                    throw new InvalidOperationException();
                }
                Log(TextTable.TextEntry369());
            }
            catch
            {
                syncRequestPending = false;
                syncInProgress = false;
                UpdateSyncButton();
                statusMessageLabel.Text = TextTable.TextEntry370();
            }
        }

        /// <summary>
        /// A user close is cancelled and the window hides to the tray. Every other close reason
        /// shuts the application down.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs arguments)
        {
            if (arguments.CloseReason == CloseReason.UserClosing)
            {
                arguments.Cancel = true;
                Hide();
                tray.ShowBalloonTip(2000, TextTable.TextEntry372(), TextTable.TextEntry373(), ToolTipIcon.Info);
                return;
            }
            ShutdownApplication();
        }

        /// <summary>
        /// Stops the timer before the worker so no tick runs during shutdown. The tray icon is
        /// hidden before it is disposed so it does not linger in the notification area.
        /// </summary>
        private void ShutdownApplication()
        {
            if (statusTimer != null) { statusTimer.Stop(); statusTimer.Dispose(); }
            if (worker != null) { worker.Stop(); }
            tray.Visible = false;
            tray.Dispose();
            Application.Exit();
        }

        /// <summary>
        /// Appends a timestamped line from any thread by re-posting itself to the UI thread. Lines
        /// with two specific prefixes also stamp the last-sync tile with the current local time.
        /// Every line refreshes the pending count.
        /// </summary>
        private void Log(string message)
        {
            if (IsDisposed || Disposing || logOutput == null || logOutput.IsDisposed) { return; }
            if (logOutput.InvokeRequired)
            {
                try
                {
                    logOutput.BeginInvoke(new Action<string>(Log), message);
                }
                catch (InvalidOperationException) { }
                return;
            }
            string line = string.Format(
                TextTable.TextEntry374(),
                DateTime.Now.ToString(TextTable.TextEntry375(), CultureInfo.InvariantCulture),
                message);
            logOutput.AppendText(line);
            // Past 100,000 characters only the last 50,000 are kept. For example, 100,050
            // characters are cut to the final 50,000, which may start in the middle of a line.
            if (logOutput.TextLength > 100000)
            {
                logOutput.Text = logOutput.Text.Substring(logOutput.TextLength - 50000);
            }
            if (message.StartsWith(TextTable.TextEntry376()) || message.StartsWith(TextTable.TextEntry377()))
            {
                if (lastSyncTileValue != null)
                {
                    lastSyncTileValue.Text = AppVersionInfo.FormatLocalTime(DateTime.Now);
                    lastSyncTileValue.ForeColor = Color.FromArgb(16, 185, 129);
                }
            }
            if (pendingTileValue != null)
            {
                pendingTileValue.Text = PendingQueue.CountPending(config) + TextTable.TextEntry351();
            }
        }

        /// <summary>
        /// Builds the whole window in code: the left navigation rail, the status bar, the summary
        /// tiles and four stacked page panels. It then shows the first page and arranges for the
        /// scale baseline to be captured once the form is first shown.
        /// </summary>
        private void InitializeComponents()
        {
            SuspendLayout();
            Text = TextTable.TextEntry372();
            Font = new Font(TextTable.TextEntry378(), 10f);
            ForeColor = ControlFactory.TextColor;
            BackColor = ControlFactory.BackgroundColor;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            int preferredWidth = 1000;
            int preferredHeight = 740;
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            // Height is capped to fit the work area with a 70-pixel margin. A 768-pixel work area
            // gives 698, and a 1040-pixel one keeps 740.
            ClientSize = new Size(preferredWidth, Math.Min(preferredHeight, workingArea.Height - 70));
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;

            // The icon is optional. A missing resource leaves the default icon, and the stream is
            // disposed once the icon is built.
            Stream iconStream = typeof(MainForm).Assembly.GetManifestResourceStream(TextTable.TextEntry379());
            try { if (iconStream != null) Icon = new Icon(iconStream); }
            finally { if (iconStream != null) iconStream.Dispose(); }

            trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add(TextTable.TextEntry380(), ShowFromTray);
            trayMenu.MenuItems.Add(TextTable.TextEntry381(), SyncFromTray);
            trayMenu.MenuItems.Add(TextTable.TextEntry382(), CheckUpdatesFromTray);
            trayMenu.MenuItems.Add(TextTable.TextEntry383());
            trayMenu.MenuItems.Add(TextTable.TextEntry384(), ExitFromTray);
            // The tray icon is visible from construction, so the application is reachable even
            // before the window is shown.
            tray = new NotifyIcon { Text = TextTable.TextEntry372(), Icon = Icon, ContextMenu = trayMenu, Visible = true };
            tray.DoubleClick += TrayDoubleClicked;
            FormClosing += OnFormClosing;

            Panel rail = new Panel();
            rail.Dock = DockStyle.Left;
            rail.Width = 180;
            rail.BackColor = ControlFactory.DarkBackgroundColor;
            Controls.Add(rail);
            ControlFactory.CreateLabel(rail, TextTable.TextEntry385(), 24, 30, 160, 34, 21f, true, Color.White);
            string[] titles = { TextTable.TextEntry386(), TextTable.TextEntry387(), TextTable.TextEntry388(), TextTable.TextEntry389() };
            for (int index = 0; index < 4; index++)
            {
                int currentIndex = index;
                NumberedMenuButton button = new NumberedMenuButton();
                button.Text = titles[index];
                // The last button gets its own label text, while the others get a shared prefix
                // followed by 1, 2 or 3.
                button.Number = index == 3 ? TextTable.TextEntry391() : TextTable.TextEntry390() + (index + 1);
                // Buttons sit at y 126, 184, 242 and 300, leaving 10 pixels between 48-pixel
                // buttons.
                button.Location = new Point(12, 126 + index * 58);
                button.Size = new Size(156, 48);
                button.AccessibleName = titles[index];
                // Each closure captures its own currentIndex, so each button opens its own page.
                button.Click += delegate { SelectPage(currentIndex); };
                rail.Controls.Add(button);
                navButtons[index] = button;
            }
            Panel sidebarFooter = new Panel();
            sidebarFooter.Dock = DockStyle.Bottom;
            sidebarFooter.Height = 40;
            sidebarFooter.BackColor = ControlFactory.DarkBackgroundColor;
            rail.Controls.Add(sidebarFooter);
            ControlFactory.CreateLabel(sidebarFooter, TextTable.TextEntry392() + AppVersionInfo.VersionText, 26, 8, 158, 24, 8f, false, Color.FromArgb(180, 185, 205));

            Panel content = new Panel();
            content.Dock = DockStyle.Fill;
            content.BackColor = ControlFactory.BackgroundColor;
            Controls.Add(content);
            // Bringing the fill panel to the front makes WinForms dock it last, so it takes only
            // the space the left rail leaves.
            content.BringToFront();
            Panel statusBar = new Panel();
            statusBar.Dock = DockStyle.Bottom;
            statusBar.Height = 82;
            statusBar.BackColor = Color.FromArgb(252, 252, 255);
            content.Controls.Add(statusBar);
            statusMessageLabel = ControlFactory.CreateLabel(statusBar, TextTable.TextEntry336(), 28, 18, statusBar.Width - 220, 42, 9.5f, false, ControlFactory.MutedColor);
            statusMessageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            syncNowButton = ActionButton(statusBar, TextTable.TextEntry337(), statusBar.Width - 174, 18, 146, 44, true, SyncNow);
            syncNowButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            statusWorkProgress = new ProgressBar();
            statusWorkProgress.Location = new Point(28, 65);
            statusWorkProgress.Size = new Size(statusBar.Width - 220, 4);
            statusWorkProgress.Style = ProgressBarStyle.Marquee;
            statusWorkProgress.MarqueeAnimationSpeed = 25;
            statusWorkProgress.Visible = false;
            statusWorkProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            statusBar.Controls.Add(statusWorkProgress);

            contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.AutoScroll = true;
            contentPanel.BackColor = ControlFactory.BackgroundColor;
            content.Controls.Add(contentPanel);
            // Same docking order: the bottom status bar is placed first, and the scrolling content
            // area fills what remains.
            contentPanel.BringToFront();
            pagePanel = new Panel();
            pagePanel.Location = new Point(24, 0);
            pagePanel.Size = new Size(744, 588);
            pagePanel.BackColor = ControlFactory.BackgroundColor;
            contentPanel.Controls.Add(pagePanel);
            contentPanel.Resize += PageAreaResized;
            ControlFactory.CreateLabel(pagePanel, TextTable.TextEntry393(), 4, 22, 740, 36, 21f, true, ControlFactory.TextColor);
            summaryPanel = new Panel();
            summaryPanel.Location = new Point(0, 74);
            summaryPanel.Size = new Size(744, 82);
            summaryPanel.BackColor = Color.Transparent;
            pagePanel.Controls.Add(summaryPanel);
            // Tiles sit at x 0, 188, 376 and 564 with a width of 180, leaving 8-pixel gaps. The
            // last tile ends at 744, the page width.
            cloudTileValue = SummaryTile(TextTable.TextEntry394(), TextTable.TextEntry395(), TextTable.TextEntry350(), 0);
            sqlTileValue = SummaryTile(TextTable.TextEntry396(), TextTable.TextEntry397(), TextTable.TextEntry398(), 188);
            lastSyncTileValue = SummaryTile(TextTable.TextEntry399(), TextTable.TextEntry400(), TextTable.TextEntry401(), 376);
            pendingTileValue = SummaryTile(TextTable.TextEntry402(), TextTable.TextEntry403(), TextTable.TextEntry404(), 564);
            for (int index = 0; index < 4; index++)
            {
                Panel page = new Panel();
                // All four pages share one slot from y 162 to 588, the page panel's height, and
                // only the selected one is visible.
                page.Location = new Point(0, 162);
                page.Size = new Size(744, 426);
                page.BackColor = Color.Transparent;
                page.Visible = false;
                page.TabIndex = index;
                pagePanel.Controls.Add(page);
                pages[index] = page;
            }
            AddAccountPage(pages[0]);
            AddReportsPage(pages[1]);
            AddDatabasePage(pages[2]);
            AddAdvancedPage(pages[3]);
            SelectPage(0);
            ResumeLayout(true);
            // The baseline is captured once the first layout is done, and the page is then
            // stretched to the current width.
            Shown += delegate
            {
                RecordScaleState(pagePanel);
                ApplyPageLayout();
            };
            // Logged last because the log box is only created by AddAdvancedPage; earlier calls
            // are dropped by Log's null check.
            Log(TextTable.TextEntry405());
        }

        /// <summary>
        /// Records the width of each container and the bounds of each child, recursively. Every
        /// control in the tree must be recorded here, because ApplyResponsiveLayout looks them up
        /// by indexer.
        /// </summary>
        private void RecordScaleState(Control control)
        {
            scaleWidths[control] = control.Width;
            foreach (Control child in control.Controls)
            {
                scaleBounds[child] = child.Bounds;
                RecordScaleState(child);
            }
        }

        /// <summary>
        /// Scales only X and width by each container's current width over its recorded width,
        /// keeping Y and height. With a recorded 744 and a current 930 the factor is 1.25, so a
        /// child at X 380 with width 332 moves to 475 with width 415. Widths stay at least 10.
        /// </summary>
        private void ApplyResponsiveLayout(Control control)
        {
            // Max(1, …) avoids dividing by zero for a container recorded with zero width.
            float factor = (float)control.Width / Math.Max(1, scaleWidths[control]);
            foreach (Control child in control.Controls)
            {
                Rectangle original = scaleBounds[child];
                child.SetBounds(
                    (int)Math.Round(original.X * factor), original.Y,
                    Math.Max(10, (int)Math.Round(original.Width * factor)), original.Height);
                ApplyResponsiveLayout(child);
            }
        }

        /// <summary>
        /// Stretches the page to the content area's width and rescales it. It does nothing before
        /// the baseline exists or while a layout pass is already running.
        /// </summary>
        private void ApplyPageLayout()
        {
            if (applyingPageLayout || pagePanel == null || !scaleWidths.ContainsKey(pagePanel)) { return; }
            applyingPageLayout = true;
            try
            {
                pagePanel.Left = 24;
                // The page keeps 24-pixel margins on both sides and is never narrower than 200;
                // for example, a client width of 976 gives a page width of 928.
                pagePanel.Width = Math.Max(200, contentPanel.ClientSize.Width - 48);
                ApplyResponsiveLayout(pagePanel);
                // The page always fits the width, so only vertical scrolling is needed.
                contentPanel.HorizontalScroll.Visible = false;
            }
            finally
            {
                applyingPageLayout = false;
            }
        }

        /// <summary>
        /// Builds a bold rounded button, wires its click handler and adds it to the owner. Primary
        /// buttons get white text, and the others get the accent colour.
        /// </summary>
        private RoundButton ActionButton(
            Control owner, string text, int x, int y, int width, int height, bool primary, EventHandler handler)
        {
            RoundButton button = new RoundButton();
            button.Text = text;
            button.Location = new Point(x, y);
            button.Size = new Size(width, height);
            button.Font = new Font(TextTable.TextEntry378(), 9.5f, FontStyle.Bold);
            button.ForeColor = primary ? Color.White : ControlFactory.AccentColor;
            button.Click += handler;
            owner.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Each page holds one full-width card at its origin, so only the height differs between
        /// pages.
        /// </summary>
        private CardGroupBox Card(Control owner, string title, int height)
        {
            CardGroupBox card = new CardGroupBox();
            card.Text = title;
            card.Location = Point.Empty;
            card.Size = new Size(744, height);
            card.Font = new Font(TextTable.TextEntry378(), 13f, FontStyle.Bold);
            owner.Controls.Add(card);
            return card;
        }

        /// <summary>
        /// Returns the value label so RefreshStatus and the action handlers can change the tile
        /// text later. The caption and icon stay fixed.
        /// </summary>
        private Label SummaryTile(string kind, string caption, string value, int x)
        {
            CardGroupBox tile = new CardGroupBox();
            tile.Location = new Point(x, 0);
            tile.Size = new Size(180, 82);
            tile.Text = TextTable.TextEntry4();
            summaryPanel.Controls.Add(tile);
            IconView icon = new IconView();
            icon.Kind = kind;
            icon.Location = new Point(14, 18);
            icon.Size = new Size(34, 34);
            tile.Controls.Add(icon);
            ControlFactory.CreateLabel(tile, caption, 58, 14, 112, 20, 7f, true, ControlFactory.MutedColor);
            return ControlFactory.CreateLabel(tile, value, 58, 36, 108, 35, 9.5f, true, ControlFactory.TextColor);
        }

        /// <summary>
        /// Shows only the chosen page, marks its button and repaints all buttons. Scrolling returns
        /// to the top so a long page does not open part-way down.
        /// </summary>
        private void SelectPage(int index)
        {
            for (int page = 0; page < pages.Length; page++)
            {
                pages[page].Visible = page == index;
                navButtons[page].Selected = page == index;
                navButtons[page].Invalidate();
            }
            if (contentPanel != null) { contentPanel.AutoScrollPosition = Point.Empty; }
        }

        private void AddAccountPage(Control page)
        {
            CardGroupBox account = Card(page, TextTable.TextEntry386(), 426);
            accountNameInput = ControlFactory.CreateInputBox(account, TextTable.TextEntry406(), 24, 88, 332, false);
            accountNameInput.MaxLength = 160;
            accountEmailInput = ControlFactory.CreateInputBox(account, TextTable.TextEntry407(), 380, 88, 332, false);
            accountEmailInput.MaxLength = 254;
            // Email and token are read-only. The email comes from config, and the token changes
            // only through sign-in or a cleared registration.
            accountEmailInput.ReadOnly = true;
            accountPasswordInput = ControlFactory.CreateInputBox(account, TextTable.TextEntry408(), 24, 168, 332, true);
            accountPasswordInput.MaxLength = 256;
            accountPasswordConfirmInput = ControlFactory.CreateInputBox(account, TextTable.TextEntry409(), 380, 168, 332, true);
            accountPasswordConfirmInput.MaxLength = 256;
            passwordHintToolTip = new ToolTip();
            passwordHintToolTip.IsBalloon = true;
            passwordHintToolTip.ToolTipTitle = TextTable.TextEntry408();
            passwordHintToolTip.ToolTipIcon = ToolTipIcon.Info;
            passwordHintToolTip.SetToolTip(accountPasswordInput, TextTable.TextEntry410());
            passwordToggle = new PasswordToggleCheckBox(accountPasswordInput, accountPasswordConfirmInput);
            passwordToggle.Location = new Point(24, 248);
            passwordToggle.Size = new Size(250, 25);
            passwordToggle.Font = new Font(TextTable.TextEntry378(), 9f);
            passwordToggle.ForeColor = ControlFactory.MutedColor;
            account.Controls.Add(passwordToggle);
            accountActionButton = ActionButton(account, TextTable.TextEntry411(), 518, 244, 194, 42, true, RegisterAccount);
            cloudTokenInput = ControlFactory.CreateInputBox(account, TextTable.TextEntry412(), 24, 302, 450, true);
            cloudTokenInput.MaxLength = 64;
            cloudTokenInput.ReadOnly = true;
            // Clipboard shortcuts are disabled on the masked token box.
            cloudTokenInput.ShortcutsEnabled = false;
            cloudTokenInput.TextChanged += CloudTokenChanged;
            ActionButton(account, TextTable.TextEntry413(), 494, 327, 218, 44, false, SignInClicked);
            cloudStatusLabel = ControlFactory.CreateLabel(account, TextTable.TextEntry350(), 24, 384, 688, 32, 9f, false, ControlFactory.MutedColor);
        }

        /// <summary>
        /// Wraps one check box in a frame that is highlighted while the box is checked. Each change
        /// rebuilds the in-memory report list, and nothing is saved here.
        /// </summary>
        private CheckBox ReportCheck(
            Control owner, string title, string detail, int x, int y)
        {
            InputFrame optionPanel = new InputFrame();
            optionPanel.Location = new Point(x, y);
            optionPanel.Size = new Size(332, 60);
            owner.Controls.Add(optionPanel);
            CheckBox box = new CheckBox();
            box.Text = title;
            box.Location = new Point(14, 10);
            box.Size = new Size(306, 24);
            box.Font = new Font(TextTable.TextEntry378(), 9.5f, FontStyle.Bold);
            box.ForeColor = ControlFactory.TextColor;
            box.BackColor = Color.Transparent;
            box.Cursor = Cursors.Hand;
            optionPanel.Controls.Add(box);
            // This overrides the Y set by Location above, so the box ends up 18 pixels from the
            // frame's top.
            box.Top = 18;
            box.CheckedChanged += delegate
            {
                optionPanel.FocusedInput = box.Checked;
                optionPanel.Invalidate();
                ApplyRequestedReports();
            };
            return box;
        }

        private void AddReportsPage(Control page)
        {
            CardGroupBox report = Card(page, TextTable.TextEntry414(), 426);
            bankCheck = ReportCheck(report, TextTable.TextEntry415(), TextTable.TextEntry416(), 24, 84);
            generalLedgerCheck = ReportCheck(report, TextTable.TextEntry417(), TextTable.TextEntry418(), 380, 84);
            receiptsCheck = ReportCheck(report, TextTable.TextEntry419(), TextTable.TextEntry420(), 24, 156);
            formSalesCheck = ReportCheck(report, TextTable.TextEntry421(), TextTable.TextEntry422(), 380, 156);
            balanceSheetCheck = ReportCheck(report, TextTable.TextEntry423(), TextTable.TextEntry424(), 24, 228);
            statementIncomeCheck = ReportCheck(report, TextTable.TextEntry425(), TextTable.TextEntry426(), 380, 228);
            statementOwnerEquityCheck = ReportCheck(report, TextTable.TextEntry427(), TextTable.TextEntry428(), 24, 300);
            ActionButton(report, TextTable.TextEntry429(), 380, 310, 156, 42, false, LoadReportsClicked);
            syncReportsButton = ActionButton(report, TextTable.TextEntry430(), 548, 310, 164, 42, true, SaveReportsClicked);
            reportsStatus = ControlFactory.CreateLabel(report, TextTable.TextEntry431(), 24, 380, 688, 32, 9f, false, ControlFactory.MutedColor);
        }

        private void AddDatabasePage(Control page)
        {
            CardGroupBox database = Card(page, TextTable.TextEntry432(), 394);
            sqlServerInput = ControlFactory.CreateInputBox(database, TextTable.TextEntry433(), 24, 84, 332, false);
            sqlDatabaseInput = ControlFactory.CreateInputBox(database, TextTable.TextEntry388(), 380, 84, 332, false);
            sqlUsernameInput = ControlFactory.CreateInputBox(database, TextTable.TextEntry434(), 24, 164, 332, false);
            sqlPasswordInput = ControlFactory.CreateInputBox(database, TextTable.TextEntry435(), 380, 164, 332, true);
            // Any edit to the connection fields clears sqlVerified, so a passed test does not
            // outlast the values it tested.
            EventHandler clearSessionTest = SqlFieldChanged;
            sqlServerInput.TextChanged += clearSessionTest;
            sqlDatabaseInput.TextChanged += clearSessionTest;
            sqlUsernameInput.TextChanged += clearSessionTest;
            sqlPasswordInput.TextChanged += clearSessionTest;
            allowSqlCheck = new CheckBox();
            allowSqlCheck.Text = TextTable.TextEntry436();
            allowSqlCheck.Location = new Point(24, 226);
            allowSqlCheck.Size = new Size(688, 24);
            allowSqlCheck.Font = new Font(TextTable.TextEntry378(), 9f);
            allowSqlCheck.ForeColor = ControlFactory.TextColor;
            database.Controls.Add(allowSqlCheck);
            backupCheck = new CheckBox();
            backupCheck.Text = TextTable.TextEntry437();
            backupCheck.Location = new Point(24, 250);
            backupCheck.Size = new Size(688, 24);
            backupCheck.Font = new Font(TextTable.TextEntry378(), 9f);
            backupCheck.ForeColor = ControlFactory.TextColor;
            database.Controls.Add(backupCheck);
            sqlAccessLabel = ControlFactory.CreateLabel(database, TextTable.TextEntry438(), 24, 280, 688, 52, 9f, false, ControlFactory.MutedColor);
            testSqlButton = ActionButton(database, TextTable.TextEntry439(), 324, 340, 176, 42, false, TestSqlConnection);
            saveSqlButton = ActionButton(database, TextTable.TextEntry411(), 518, 340, 194, 42, true, SaveSqlSettings);
        }

        private void AddAdvancedPage(Control page)
        {
            CardGroupBox automation = Card(page, TextTable.TextEntry389(), 426);
            ControlFactory.CreateLabel(automation, TextTable.TextEntry440(), 24, 82, 220, 24, 9f, true, ControlFactory.TextColor);
            // The interval can be 5, 10 or 15 minutes only.
            pollMinutesInput = new NumericUpDown();
            pollMinutesInput.Minimum = 5;
            pollMinutesInput.Maximum = 15;
            pollMinutesInput.Value = 5;
            pollMinutesInput.Increment = 5;
            pollMinutesInput.Location = new Point(24, 114);
            pollMinutesInput.Size = new Size(74, 28);
            pollMinutesInput.Font = new Font(TextTable.TextEntry378(), 10f);
            automation.Controls.Add(pollMinutesInput);
            ControlFactory.CreateLabel(automation, TextTable.TextEntry441(), 110, 118, 480, 24, 9f, false, ControlFactory.MutedColor);
            ActionButton(automation, TextTable.TextEntry411(), 550, 105, 162, 42, false, SaveAdvancedSettings);
            statusValue = ControlFactory.CreateLabel(automation, TextTable.TextEntry442(), 24, 162, 688, 32, 9f, false, ControlFactory.MutedColor);
            verifyCloudButton = ActionButton(automation, TextTable.TextEntry443(), 24, 204, 144, 42, false, VerifyCloudStatus);
            updateButton = ActionButton(automation, TextTable.TextEntry444(), 184, 204, 176, 42, false, UpdateButtonClicked);
            updateStatusLabel = ControlFactory.CreateLabel(automation, TextTable.TextEntry311(), 380, 206, 332, 48, 9f, false, ControlFactory.MutedColor);
            ControlFactory.CreateLabel(automation, TextTable.TextEntry445(), 24, 268, 440, 24, 8f, true, ControlFactory.MutedColor);
            logOutput = new TextBox();
            logOutput.Multiline = true;
            logOutput.ReadOnly = true;
            logOutput.ScrollBars = ScrollBars.Vertical;
            logOutput.BorderStyle = BorderStyle.None;
            logOutput.BackColor = ControlFactory.DarkBackgroundColor;
            logOutput.ForeColor = Color.FromArgb(229, 218, 245);
            logOutput.Font = new Font(TextTable.TextEntry446(), 9f);
            logOutput.Location = new Point(24, 300);
            logOutput.Size = new Size(688, 100);
            automation.Controls.Add(logOutput);
        }

        /// <summary>
        /// Each tick refreshes status and runs a release check once the hourly time has passed.
        /// </summary>
        private void OnStatusTimerTick(object sender, EventArgs e)
        {
            RefreshStatus();
            if (DateTime.UtcNow >= nextReleaseCheckUtc)
            {
                CheckRelease();
            }
        }

        /// <summary>
        /// The first status read and release check happen as soon as the window appears, not two
        /// seconds later.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            RefreshStatus();
            statusTimer.Start();
            CheckRelease();
        }

        /// <summary>
        /// Runs on a pool thread. Every outcome, including an exception, is posted back to clear
        /// releaseChecking and enable the button.
        /// </summary>
        private void CheckReleaseWorker(object state)
        {
            try
            {
                UpdateInfo release = UpdateService.FetchUpdateInfo();
                RunOnUi(delegate
                {
                    availableUpdate = release;
                    releaseChecking = false;
                    updateButton.Enabled = true;
                    updateButton.Text = release == null ? TextTable.TextEntry444() : TextTable.TextEntry1418();
                    // The size is shown divided by 1024; for example, 2,097,152 bytes is shown as
                    // 2048.
                    updateStatusLabel.Text = release != null
                        ? TextTable.TextEntry392() + release.Version + TextTable.TextEntry1419() + release.Bytes / 1024 + TextTable.TextEntry1420()
                        : TextTable.TextEntry1421();
                    if (release != null && lastOfferedReleaseVersion != release.Version)
                    {
                        lastOfferedReleaseVersion = release.Version;
                        tray.ShowBalloonTip(6000, TextTable.TextEntry1422(), TextTable.TextEntry1423(), ToolTipIcon.Info);
                    }
                });
            }
            catch (Exception exception)
            {
                string message = UpdateService.DescribeError(exception);
                RunOnUi(delegate
                {
                    releaseChecking = false;
                    updateButton.Enabled = true;
                    updateStatusLabel.Text = message;
                });
            }
        }

        /// <summary>
        /// Runs on a pool thread and reads the token, email and report list straight from the
        /// shared config. The result is posted back with Invoke, which waits for the UI thread.
        /// </summary>
        private void SubmitReportsWorker(object state)
        {
            Dictionary<string, object> response;
            string errorText;
            bool success = ApiClient.PostJson(
                TextTable.TextEntry447(),
                config.CloudToken,
                new EmailReportsPair<string, string[]>(config.CustomerEmail, config.RequestedReports),
                out response,
                out errorText);
            Invoke((Action)delegate
            {
                syncReportsButton.Enabled = true;
                if (success)
                {
                    reportsStatus.Text = TextTable.TextEntry1428();
                    reportsStatus.ForeColor = Color.FromArgb(16, 185, 129);
                    return;
                }
                reportsStatus.Text = TextTable.TextEntry1429() + errorText;
                reportsStatus.ForeColor = Color.FromArgb(217, 119, 6);
            });
        }

        /// <summary>
        /// On success the boxes, config.RequestedReports and the saved file are updated only when
        /// the response carries the report field. A failed save is ignored, and the success text is
        /// shown either way.
        /// </summary>
        private void LoadReportsWorker(object state)
        {
            Dictionary<string, object> response;
            string errorMessage;
            bool succeeded = ApiClient.PostJson(
                TextTable.TextEntry448(),
                config.CloudToken,
                new EmailOnly<string>(config.CustomerEmail),
                out response,
                out errorMessage);
            Invoke((Action)delegate
            {
                if (succeeded && response != null)
                {
                    if (response.ContainsKey(TextTable.TextEntry814()))
                    {
                        // Setting each box raises its handler, which rewrites the report list. The
                        // parsed list is assigned afterwards so config ends up with the server's
                        // values.
                        string[] reports = ReportSelectionForm.ParseReportList(response[TextTable.TextEntry814()]);
                        bankCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry6()) >= 0;
                        generalLedgerCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry313()) >= 0;
                        receiptsCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry314()) >= 0;
                        formSalesCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry315()) >= 0;
                        balanceSheetCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry316()) >= 0;
                        statementIncomeCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry317()) >= 0;
                        statementOwnerEquityCheck.Checked = Array.IndexOf(reports, TextTable.TextEntry318()) >= 0;
                        config.RequestedReports = reports;
                        try
                        {
                            config.Save();
                        }
                        catch
                        {
                        }
                    }
                    reportsStatus.Text = TextTable.TextEntry1430();
                    reportsStatus.ForeColor = Color.FromArgb(16, 185, 129);
                    return;
                }
                reportsStatus.Text = TextTable.TextEntry1431() + (errorMessage ?? TextTable.TextEntry1432());
                reportsStatus.ForeColor = Color.FromArgb(217, 119, 6);
            });
        }

        private void SaveConfig()
        {
            config.Save();
        }

        /// <summary>
        /// A missing worker counts as a failed request.
        /// </summary>
        private bool RequestSyncFromWorker()
        {
            return worker != null && worker.RequestSync();
        }

        private void ShowFromTray(object sender, EventArgs e)
        {
            ShowWindow();
        }

        /// <summary>
        /// Uses the sync button's enabled state as the readiness check, so the tray follows the
        /// same rules as the window. The timer keeps refreshing that state while the window is
        /// hidden.
        /// </summary>
        private void SyncFromTray(object sender, EventArgs e)
        {
            if (worker != null && syncNowButton.Enabled)
            {
                worker.RequestSync();
            }
        }

        /// <summary>
        /// Goes to the advanced page and checks only when ShowWindow actually made the window
        /// visible.
        /// </summary>
        private void CheckUpdatesFromTray(object sender, EventArgs e)
        {
            ShowWindow();
            if (Visible)
            {
                SelectPage(3);
                CheckRelease();
            }
        }

        private void ExitFromTray(object sender, EventArgs e)
        {
            ShutdownApplication();
        }

        private void TrayDoubleClicked(object sender, EventArgs e)
        {
            ShowWindow();
        }

        private void PageAreaResized(object sender, EventArgs e)
        {
            ApplyPageLayout();
        }

        /// <summary>
        /// Any token change clears cloud verification until VerifyCloudStatus runs again.
        /// </summary>
        private void CloudTokenChanged(object sender, EventArgs e)
        {
            cloudVerified = false;
            UpdateSyncButton();
        }

        private void SignInClicked(object sender, EventArgs e)
        {
            SignInForToken();
        }

        private void LoadReportsClicked(object sender, EventArgs e)
        {
            LoadReports();
        }

        private void SaveReportsClicked(object sender, EventArgs e)
        {
            SubmitReports();
        }

        private void SqlFieldChanged(object sender, EventArgs e)
        {
            sqlVerified = false;
            UpdateSyncButton();
        }

        /// <summary>
        /// Errors from reading or saving are reported in a message box, and the sync button is
        /// refreshed only after a successful save.
        /// </summary>
        private void SaveSqlSettings(object sender, EventArgs e)
        {
            try
            {
                ReadControlsIntoConfig();
                config.Save();
                Log(TextTable.TextEntry449());
                UpdateSyncButton();
            }
            catch
            {
                MessageBox.Show(TextTable.TextEntry450(), TextTable.TextEntry451());
            }
        }

        /// <summary>
        /// Errors are only logged here, unlike the SQL save, which shows a message box.
        /// </summary>
        private void SaveAdvancedSettings(object sender, EventArgs e)
        {
            try
            {
                ReadControlsIntoConfig();
                config.Save();
                Log(TextTable.TextEntry452());
            }
            catch
            {
                Log(TextTable.TextEntry453());
            }
        }

        /// <summary>
        /// Without a known update the button runs a check; with one, it downloads and launches the
        /// installer.
        /// </summary>
        private void UpdateButtonClicked(object sender, EventArgs e)
        {
            if (availableUpdate == null)
            {
                CheckRelease();
                return;
            }
            ApplyUpdate();
        }
    }
}
