using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace App.Reporting
{
    /// <summary>
    /// The licence status that the cloud last gave. It is kept protected in the data directory,
    /// one file per cloud URL and token, so a status never carries over to other credentials.
    /// </summary>
    public static class LicenseLabels
    {
        internal const string Label = "license-status";

        internal static string StatusPath(AgentConfig config)
        {
            return CloudExporter.BuildArchivePath(config, Label, AgentConfig.GetDataDirectory());
        }

        /// <summary>The stored status key, or entry 851 when none is known.</summary>
        public static string ReadLicenseStatus(AgentConfig config)
        {
            try { return Encoding.UTF8.GetString(SecurityHelpers.Unprotect(File.ReadAllBytes(StatusPath(config)), Label)); }
            catch { return TextTable.TextEntry851(); }
        }

        public static string MapStatusKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key == TextTable.TextEntry851()) return "Licence status not known yet";
            return "Licence status: " + key;
        }
    }

    public static class LicenseValidator
    {
        /// <summary>
        /// Asks the cloud for the licence status and stores what it answers. Any failure drops the
        /// stored status, so only a status the cloud gave is ever read back.
        /// </summary>
        public static OptionKind TryRunExclusive(AgentConfig config, Action<string> log)
        {
            if (config == null || !config.CanSyncToCloud()) return OptionKind.NotConfigured;
            using (Mutex mutex = SecurityHelpers.CreateMutex("license-validator"))
            {
                bool owned = false;
                try
                {
                    try { owned = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) return OptionKind.Busy;
                    string path = LicenseLabels.StatusPath(config);
                    Dictionary<string, object> reply;
                    string error;
                    object status;
                    if (!ApiClient.PostJson("license/status", config.CloudToken, new EmailOnly<string>(config.CustomerEmail), out reply, out error) || !reply.TryGetValue(TextTable.TextEntry678(), out status) || status == null)
                    {
                        File.Delete(path);
                        log("The licence check failed: " + error);
                        return OptionKind.Failed;
                    }
                    File.WriteAllBytes(path, SecurityHelpers.Protect(Encoding.UTF8.GetBytes(Convert.ToString(status)), LicenseLabels.Label));
                    return OptionKind.Completed;
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
    }
}
