using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace App.Reporting
{
    /// <summary>
    /// The agent's settings, kept as JSON in the data directory. Only public get/set properties
    /// hold state, because SyncSupport.AreEquivalent compares two configurations by serialising
    /// them.
    /// </summary>
    public class AgentConfig
    {
        public string ServerInstance { get; set; }
        public string DatabaseName { get; set; }
        public string SqlUsername { get; set; }
        public string SqlPassword { get; set; }
        public string CloudToken { get; set; }
        public string CloudUrl { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerName { get; set; }
        public bool AccountRegistered { get; set; }
        public bool UseWindowsAuth { get; set; }
        public bool TrustServerCertificate { get; set; }
        public bool AllowOwnerSql { get; set; }
        public bool BackupEnabled { get; set; }
        public bool EnableLocalServer { get; set; }
        public int PollIntervalSeconds { get; set; }
        public int LocalPort { get; set; }
        public int BatchSize { get; set; }
        public int MaxQueueFiles { get; set; }
        public string[] RequestedReports { get; set; }

        public AgentConfig()
        {
            CloudUrl = TextTable.TextEntry5();
            UseWindowsAuth = true;
            EnableLocalServer = true;
            PollIntervalSeconds = 300;
            LocalPort = 3100;
            BatchSize = 500;
            MaxQueueFiles = 1000;
        }

        public static AgentConfig Load()
        {
            string path = GetSettingsFilePath();
            if (!File.Exists(path)) return new AgentConfig();
            return new JavaScriptSerializer().Deserialize<AgentConfig>(File.ReadAllText(path)) ?? new AgentConfig();
        }

        public void Save()
        {
            string path = GetSettingsFilePath();
            string temp = path + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(this));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        public static string GetSettingsFilePath()
        {
            return Path.Combine(GetDataDirectory(), "settings.json");
        }

        /// <summary>
        /// The program's folder under the machine-wide application data folder, named as in
        /// SyncSupport.WakeEventName.
        /// </summary>
        public static string GetDataDirectory()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProgramName);
            Directory.CreateDirectory(directory);
            return directory;
        }

        internal static string ProgramName
        {
            get { return SyncSupport.WakeEventName.Split('\\', '-')[1]; }
        }

        public bool CanSyncToCloud()
        {
            Uri url;
            return AccountRegistered && !string.IsNullOrWhiteSpace(CustomerEmail) && !string.IsNullOrWhiteSpace(CloudToken) && TryParseHttpsUrl(CloudUrl, out url);
        }

        public string GetMissingSettingMessage()
        {
            if (string.IsNullOrWhiteSpace(ServerInstance)) return "The SQL Server instance is not set.";
            if (!UseWindowsAuth && (string.IsNullOrWhiteSpace(SqlUsername) || string.IsNullOrEmpty(SqlPassword)))
                return "The SQL user name and password are not set.";
            return "";
        }

        public static bool TryParseHttpsUrl(string text, out Uri url)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out url) && url.Scheme == Uri.UriSchemeHttps;
        }

        public static int ClampPollSeconds(int seconds)
        {
            return Math.Min(900, Math.Max(300, seconds));
        }

        public static string ToJsonString(string value)
        {
            return CloudExporter.JsonString(value);
        }
    }

    /// <summary>The cursors of the incremental export, kept in the data directory.</summary>
    public class SyncCheckpoint
    {
        public long LastSaleId { get; set; }
        public long LastProductItemId { get; set; }
        public long LastProductPriceId { get; set; }
        public long LastProductId { get; set; }
        public long LastInventoryId { get; set; }
        public long LastLineItemId { get; set; }
        public long LastTenderSaleId { get; set; }
        public long LastInvoiceId { get; set; }

        private static string FilePath
        {
            get { return Path.Combine(AgentConfig.GetDataDirectory(), "checkpoint.json"); }
        }

        public static SyncCheckpoint Load()
        {
            if (!File.Exists(FilePath)) return new SyncCheckpoint();
            return new JavaScriptSerializer().Deserialize<SyncCheckpoint>(File.ReadAllText(FilePath)) ?? new SyncCheckpoint();
        }

        public void Save()
        {
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }
    }

    /// <summary>The state of one sync cycle, written to the status file for the window.</summary>
    public class SyncStatus
    {
        public string State { get; set; }
        public string Message { get; set; }
        public string Phase { get; set; }
        public string LastSyncUtc { get; set; }
        public string UpdatedAtUtc { get; set; }
        public string StartedAtUtc { get; set; }
        public string SqlAccessStatus { get; set; }
        public int NextAttemptSeconds { get; set; }
        public int ElapsedSeconds { get; set; }
        public int ProcessId { get; set; }
        public bool CloudVerified { get; set; }
        public bool SqlVerified { get; set; }
    }

    /// <summary>
    /// The result of one background cycle. SyncLoop tells only Active, Idle and Retry apart, so
    /// every other name is one of those: done is Active, nothing to do is Idle, failed is Retry.
    /// </summary>
    public enum OptionKind
    {
        Active,
        Idle,
        Retry,
        Completed = Active,
        OK = Active,
        Failed = Retry,
        Unknown = Retry,
        Busy = Idle,
        None = Idle,
        NotConfigured = Idle,
        NoAccount = Idle,
        NothingPending = Idle
    }

    /// <summary>Where the Windows service is installed and what it is called.</summary>
    public sealed class InstallLocation
    {
        public static readonly InstallLocation Current = new InstallLocation();

        public string Service
        {
            get { return AgentConfig.ProgramName + "Sync"; }
        }

        public string BinaryPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AgentConfig.ProgramName, Path.GetFileName(Assembly.GetExecutingAssembly().Location)); }
        }
    }

    public static class AppVersionInfo
    {
        public static string VersionText
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public static string FormatLocalTime(DateTime value)
        {
            DateTime local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
            return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
