using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;

namespace App.Reporting
{
    /// <summary>
    /// Once a day, when BackupEnabled is set, makes a copy-only full backup of the configured
    /// database into the data directory's backups folder.
    /// </summary>
    public static class BackupManager
    {
        public static OptionKind RunBackup(AgentConfig config, Action<string> log)
        {
            if (config == null || !config.BackupEnabled || string.IsNullOrEmpty(config.DatabaseName) || config.GetMissingSettingMessage().Length != 0) return OptionKind.Idle;
            string folder = Path.Combine(AgentConfig.GetDataDirectory(), "backups");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, string.Join("_", config.DatabaseName.Split(Path.GetInvalidFileNameChars())) + ".bak");
            if (File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromDays(1)) return OptionKind.Idle;
            try
            {
                using (SqlConnection connection = new SqlConnection(SyncExporter.BuildConnectionString(config)))
                using (SqlCommand command = new SqlCommand("BACKUP DATABASE @database TO DISK = @file WITH COPY_ONLY, INIT", connection))
                {
                    command.CommandTimeout = 3600;
                    command.Parameters.Add("@database", SqlDbType.NVarChar, 128).Value = config.DatabaseName;
                    command.Parameters.Add("@file", SqlDbType.NVarChar, 4000).Value = file;
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                log("Backup written to " + file);
                return OptionKind.Completed;
            }
            catch (Exception ex)
            {
                log("Backup failed: " + SecurityHelpers.DescribeError(ex));
                return OptionKind.Failed;
            }
        }
    }

    public static class DataSnapshots
    {
        /// <summary>
        /// Runs the snapshot query of the shared-report export at the database server's clock and
        /// returns its rows with the time they were read.
        /// </summary>
        public static Dictionary<string, object> ExecuteSnapshot(AgentConfig config, Dictionary<string, object> request)
        {
            using (SqlConnection connection = new SqlConnection(SyncExporter.BuildConnectionString(config)))
            {
                connection.Open();
                DateTime moment;
                using (SqlCommand clock = new SqlCommand(TextTable.TextEntry753(), connection))
                    moment = DateTime.SpecifyKind(Convert.ToDateTime(clock.ExecuteScalar()), DateTimeKind.Utc);
                DataTable snapshot = ReportExporter.LoadSnapshotTable(connection, moment, delegate { });
                if (snapshot == null) throw new InvalidOperationException("The snapshot query failed.");
                return new Dictionary<string, object> { { TextTable.TextEntry971(), moment.ToString(TextTable.TextEntry296(), CultureInfo.InvariantCulture) }, { TextTable.TextEntry1097(), ToRows(snapshot) } };
            }
        }

        internal static List<object> ToRows(DataTable table)
        {
            List<object> rows = new List<object>();
            foreach (DataRow row in table.Rows)
            {
                object[] values = new object[table.Columns.Count];
                for (int index = 0; index < values.Length; index++)
                    values[index] = row.IsNull(index) ? null : Convert.ToString(row[index], CultureInfo.InvariantCulture);
                rows.Add(values);
            }
            return rows;
        }
    }
}
