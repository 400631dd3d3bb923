/*
 * Dispatches on the lowercased first command-line argument: an updater command prefix, Windows
 * service mode, a self-test, a diagnostics report, or a one-off console sync. With no argument, or
 * one that matches no mode, it hides any console window and starts the WinForms account flow and
 * then the main form. RunSelfTest checks configuration validation, HTTPS URL rejection, writing a
 * payload to the pending queue, and a checkpoint save/load round trip, and returns 0 only when all
 * of them pass.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net.Cache;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO.Compression;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using App;

namespace App.Reporting {
internal static class Program {
    /// <summary>
    /// Command value passed to ShowWindow to hide the console window.
    /// </summary>
    private const int SW_HIDE = 0;
    [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr handle, int command);
    /// <summary>
    /// Stops at the first failing check, printing a message and returning 1; an exception prints
    /// its description and also returns 1.
    /// </summary>
    public static int RunSelfTest() {
        Console.WriteLine(TextTable.TextEntry454());
        try {
            AgentConfig settings = new AgentConfig();
            // These sample settings must pass CanSyncToCloud; failing here means the validation
            // itself rejects a complete configuration.
            settings.SqlPassword = TextTable.TextEntry455();
            settings.CloudToken = TextTable.TextEntry456();
            settings.CloudUrl = TextTable.TextEntry5();
            settings.CustomerEmail = TextTable.TextEntry457();
            settings.AccountRegistered = true;
            if (!settings.CanSyncToCloud()) {
                Console.WriteLine(TextTable.TextEntry458());
                return 1;
            }

            Uri parsedUrl;
            // The sample URL must be rejected; accepting it fails the test.
            if (AgentConfig.TryParseHttpsUrl(TextTable.TextEntry459(), out parsedUrl)) {
                Console.WriteLine(TextTable.TextEntry460());
                return 1;
            }

            // A new GUID makes the marker unique, so the file search below can only match this
            // run's queued file.
            string saleMarker = TextTable.TextEntry461() + Guid.NewGuid().ToString(TextTable.TextEntry61());
            string productMarker = TextTable.TextEntry462();
            bool queued = PendingQueue.EnqueuePayload(saleMarker, productMarker, 1000);
            if (!queued) {
                Console.WriteLine(TextTable.TextEntry463());
                return 1;
            }

            string queueFolder = PendingQueue.GetQueueFolder();
            string[] files = Directory.GetFiles(queueFolder, TextTable.TextEntry464() + saleMarker + TextTable.TextEntry92());
            if (files.Length == 0) {
                Console.WriteLine(TextTable.TextEntry465());
                return 1;
            }
            // Encoding.Default is the system's ANSI code page. The queued file is deleted on both
            // the failing and passing paths, so the test leaves no pending payload behind.
            string actualJson = File.ReadAllText(files[0], Encoding.Default);
            if (actualJson.Contains(TextTable.TextEntry466())) {
                Console.WriteLine(TextTable.TextEntry467());
                File.Delete(files[0]);
                return 1;
            }
            File.Delete(files[0]);

            // The existing checkpoint is loaded first so that it can be restored after the
            // round-trip values overwrite it.
            SyncCheckpoint savedState = SyncCheckpoint.Load();
            SyncCheckpoint roundTripState = new SyncCheckpoint();
            roundTripState.LastSaleId = 9999L;
            roundTripState.LastProductItemId = 8888L;
            roundTripState.LastProductPriceId = 7777L;
            // Save then Load must round-trip all three ids exactly; the saved checkpoint is put
            // back before the result is checked.
            roundTripState.Save();
            SyncCheckpoint loadedState = SyncCheckpoint.Load();
            savedState.Save();
            if (loadedState.LastSaleId != 9999L || loadedState.LastProductItemId != 8888L || loadedState.LastProductPriceId != 7777L) {
                Console.WriteLine(TextTable.TextEntry468());
                return 1;
            }
            Console.WriteLine(TextTable.TextEntry469());
            return 0;
        } catch (Exception ex) {
            Console.WriteLine(TextTable.TextEntry470() + SecurityHelpers.DescribeError(ex));
            return 1;
        }
    }
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main(string[] commandLine) {
        if (commandLine != null && commandLine.Length > 0) {
            // Lowercasing with the invariant culture makes mode matching case-insensitive, and the
            // comparisons below are ordinal.
            string mode = commandLine[0].ToLowerInvariant();
            if (mode.StartsWith(TextTable.TextEntry471(), StringComparison.Ordinal)) {
                // Any argument that starts with this prefix goes to the updater, and its return
                // value becomes the process exit code.
                Environment.ExitCode = ServiceUpdater.RunCommand(mode);
                return;
            }
            if (mode == TextTable.TextEntry472()) {
                ServiceBase.Run(new SyncWindowsService());
                return;
            }
            if (mode == TextTable.TextEntry473()) {
                int exitCode = RunSelfTest();
                // Environment.Exit ends the process at once, so the return below is never reached.
                Environment.Exit(exitCode);
                return;
            }
            if (mode == TextTable.TextEntry474() || mode == TextTable.TextEntry475()) {
                Console.WriteLine(TextTable.TextEntry476());
                Console.WriteLine(TextTable.TextEntry477());
                Console.WriteLine(TextTable.TextEntry478());
                AgentConfig diagConfiguration = AgentConfig.Load();
                Console.WriteLine(TextTable.TextEntry479() + AgentConfig.GetSettingsFilePath());
                Console.WriteLine(TextTable.TextEntry480() + diagConfiguration.ServerInstance + TextTable.TextEntry481() + diagConfiguration.DatabaseName);
                Console.WriteLine(TextTable.TextEntry482());
                string diagSqlError;
                // The exit code depends only on this SQL test; the cloud check below only prints,
                // and it is skipped when the configuration cannot sync.
                bool diagSql = SyncExporter.TryTestConnection(diagConfiguration, out diagSqlError);
                Console.WriteLine(TextTable.TextEntry483() + (diagSql ? TextTable.TextEntry485() + diagSqlError : TextTable.TextEntry484() + diagSqlError));
                if (diagConfiguration.CanSyncToCloud()) {
                    Console.WriteLine(TextTable.TextEntry486());
                    Dictionary<string, object> diagResponse;
                    string diagCloudError;
                    bool diagCloud = ApiClient.PostJson(TextTable.TextEntry448(), diagConfiguration.CloudToken, new EmailOnly<string>(diagConfiguration.CustomerEmail), out diagResponse, out diagCloudError);
                    Console.WriteLine(TextTable.TextEntry487() + (diagCloud ? TextTable.TextEntry488() : TextTable.TextEntry484() + diagCloudError));
                } else {
                    Console.WriteLine(TextTable.TextEntry489());
                }
                Console.WriteLine(string.Concat(TextTable.TextEntry490(), PendingQueue.CountPending(diagConfiguration), TextTable.TextEntry491()));
                Console.WriteLine(TextTable.TextEntry492());
                Environment.ExitCode = diagSql ? 0 : 1;
                return;
            }
            if (mode == TextTable.TextEntry493() || mode == TextTable.TextEntry494()) {
                Console.WriteLine(TextTable.TextEntry495());
                AgentConfig syncConfiguration = AgentConfig.Load();
                SyncCheckpoint syncState = SyncCheckpoint.Load();
                // Console sync goes through SyncExporter with AgentLog as the status callback, not
                // through CloudExporter.RunSync.
                SyncExporter.RunSync(syncConfiguration, syncState, AgentLog);
                Console.WriteLine(TextTable.TextEntry496());
                return;
            }
        }
        try {
            // GetConsoleWindow returns zero when there is no console. Errors are swallowed so the
            // GUI still starts.
            IntPtr windowHandle = GetConsoleWindow();
            if (windowHandle != IntPtr.Zero) {
                ShowWindow(windowHandle, SW_HIDE);
            }
        } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AgentConfig cfg = AgentConfig.Load();
        // When the account flow returns false, the process ends without showing the main form.
        if (!AccountGate.RunAccountFlow(cfg, false, null)) return;
        MainForm main = new MainForm(cfg);
        // Start is called before the message loop begins.
        main.Start();
        Application.Run(main);
    }
    // Writes a timestamped line to the console.
    private static void AgentLog(string message) {
        // Uses local time in the table's format.
        Console.WriteLine(TextTable.TextEntry497() + DateTime.Now.ToString(TextTable.TextEntry498()) + TextTable.TextEntry499() + message);
    }
}
}
