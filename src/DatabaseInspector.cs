/*
 * Checks a SQL Server instance against a fixed set of expected tables and columns and posts the
 * findings to a remote endpoint, at most once per six hours for the same target.
 * SubmitDatabaseReport checks the configuration and the throttle, then calls QueryDatabaseReport.
 * That method opens one connection, runs a setup command, and reads a list of database names. It
 * scores up to 40 of them by how many RequiredTables they contain, then loads column and populated
 * data for every rule table and passes it to BuildRuleReports. If collection throws, a small error
 * report is posted instead, and the static lastSent/lastIdentity pair changes only after a
 * successful post.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using App;

namespace App.Reporting
{
    /// <summary>
    /// Holds the rule table, the throttle state shared by every caller in the process, and the
    /// query and report logic that uses them.
    /// </summary>
    public static class DatabaseInspector
    {
        /// <summary>
        /// Written into both the full report and the fallback error report built in
        /// SubmitDatabaseReport.
        /// </summary>
        public const int SchemaVersion = 1;
        /// <summary>
        /// One expectation: a table Name within a Group, the Columns it must have, and the
        /// Recommendation text attached when it is absent. IsAdvisory sends any miss to the
        /// advisories list instead of the missing lists, and exempts the table from the empty-table
        /// check.
        /// </summary>
        public sealed class TableRule
        {
            public string Group;
            public string Name;
            public string[] Columns;
            public bool IsAdvisory;
            public string Recommendation;
        }
        /// <summary>
        /// Fifteen rules in two groups. The same table name can appear in both groups with
        /// different column sets: rules 3 and 7 share a name, and rule 7 requires one extra column.
        /// </summary>
        public static readonly TableRule[] Rules;
        /// <summary>
        /// Six table names used only to score databases in QueryDatabaseReport; each one is also
        /// the Name of a rule in the first group.
        /// </summary>
        public static readonly string[] RequiredTables;
        /// <summary>
        /// Minimum gap between two posts for the same target identity, checked in
        /// SubmitDatabaseReport.
        /// </summary>
        private static readonly TimeSpan SendInterval;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first call in a process is never throttled by
        /// elapsed time.
        /// </summary>
        private static DateTime lastSent;
        /// <summary>
        /// Identity of the last target posted successfully; a different identity bypasses the
        /// interval check.
        /// </summary>
        private static string lastIdentity;
        static DatabaseInspector()
        {
            // The array size must equal the highest index used below plus one, so adding a rule
            // means growing it.
            TableRule[] rules= new TableRule[15];
            rules[0]= new TableRule{
                    Group = TextTable.TextEntry6(),
                    Name = TextTable.TextEntry202(),
                    Columns = new string[] { TextTable.TextEntry127(), TextTable.TextEntry154(), TextTable.TextEntry155(), TextTable.TextEntry156(), TextTable.TextEntry157(), TextTable.TextEntry158(), TextTable.TextEntry159(), TextTable.TextEntry160(), TextTable.TextEntry161(), TextTable.TextEntry1238(), TextTable.TextEntry1239() },
                    Recommendation = TextTable.TextEntry1240(),
                };
            rules[1]= new TableRule{
                    Group = TextTable.TextEntry6(),
                    Name = TextTable.TextEntry212(),
                    Columns = new string[] { TextTable.TextEntry127(), TextTable.TextEntry154(), TextTable.TextEntry205(), TextTable.TextEntry138(), TextTable.TextEntry207(), TextTable.TextEntry211(), TextTable.TextEntry208(), TextTable.TextEntry1241() },
                    Recommendation = TextTable.TextEntry1242(),
                };
            rules[2]= new TableRule{
                    Group = TextTable.TextEntry6(),
                    Name = TextTable.TextEntry167(),
                    Columns = new string[] { TextTable.TextEntry127(), TextTable.TextEntry128(), TextTable.TextEntry129() },
                    Recommendation = TextTable.TextEntry1243(),
                };
            rules[3]= new TableRule{
                    Group = TextTable.TextEntry6(),
                    Name = TextTable.TextEntry181(),
                    Columns = new string[] { TextTable.TextEntry138(), TextTable.TextEntry174() },
                    Recommendation = TextTable.TextEntry1244(),
                };
            rules[4]= new TableRule{
                    Group = TextTable.TextEntry6(),
                    Name = TextTable.TextEntry194(),
                    Columns = new string[] { TextTable.TextEntry132(), TextTable.TextEntry700(), TextTable.TextEntry699() },
                    Recommendation = TextTable.TextEntry1245(),
                };
            rules[5]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry198(),
                    Columns = new string[] { TextTable.TextEntry127(), TextTable.TextEntry138(), TextTable.TextEntry139(), TextTable.TextEntry140(), TextTable.TextEntry1246() },
                    Recommendation = TextTable.TextEntry1247(),
                };
            rules[6]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry167(),
                    Columns = new string[] { TextTable.TextEntry127(), TextTable.TextEntry128(), TextTable.TextEntry129() },
                    Recommendation = TextTable.TextEntry1243(),
                };
            rules[7]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry181(),
                    Columns = new string[] { TextTable.TextEntry138(), TextTable.TextEntry174(), TextTable.TextEntry172() },
                    Recommendation = TextTable.TextEntry1248(),
                };
            rules[8]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry194(),
                    Columns = new string[] { TextTable.TextEntry132(), TextTable.TextEntry133(), TextTable.TextEntry134(), TextTable.TextEntry700(), TextTable.TextEntry699() },
                    Recommendation = TextTable.TextEntry1249(),
                };
            rules[9]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry190(),
                    Columns = new string[] { TextTable.TextEntry187(), TextTable.TextEntry185(), TextTable.TextEntry188(), TextTable.TextEntry189() },
                    Recommendation = TextTable.TextEntry1250(),
                };
            rules[10]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry1251(),
                    Columns = new string[] { TextTable.TextEntry127(), TextTable.TextEntry1252(), TextTable.TextEntry1253(), TextTable.TextEntry1254(), TextTable.TextEntry1255() },
                    IsAdvisory = true,
                    Recommendation = TextTable.TextEntry1256(),
                };
            // Rules 11 to 14 list no columns, so they only test whether the table exists. Being
            // advisory, a missing table lands in advisories and is never counted as empty.
            rules[11]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry225(),
                    Columns = new string[0],
                    IsAdvisory = true,
                    Recommendation = TextTable.TextEntry1256(),
                };
            rules[12]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry1257(),
                    Columns = new string[0],
                    IsAdvisory = true,
                    Recommendation = TextTable.TextEntry1258(),
                };
            rules[13]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry1259(),
                    Columns = new string[0],
                    IsAdvisory = true,
                    Recommendation = TextTable.TextEntry1258(),
                };
            rules[14]= new TableRule{
                    Group = TextTable.TextEntry315(),
                    Name = TextTable.TextEntry1260(),
                    Columns = new string[0],
                    IsAdvisory = true,
                    Recommendation = TextTable.TextEntry1258(),
                };
            Rules=rules;
            RequiredTables=new string[] { TextTable.TextEntry202(), TextTable.TextEntry212(), TextTable.TextEntry198(), TextTable.TextEntry181(), TextTable.TextEntry194(), TextTable.TextEntry167() };
            SendInterval=TimeSpan.FromHours(6d);
            lastSent=DateTime.MinValue;
            lastIdentity=TextTable.TextEntry4();
        }
        /// <summary>
        /// Builds one summary per distinct Group, in the order groups first appear in Rules. Table
        /// lookups follow the comparers of the passed collections; QueryDatabaseReport supplies
        /// case-insensitive ones. A group whose required tables exist with all columns and rows
        /// gets the third status.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> BuildRuleReports(System.Collections.Generic.IDictionary<string, System.Collections.Generic.HashSet<string>> tableColumns, System.Collections.Generic.ICollection<string> populatedTables)
        {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> report=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            foreach(string groupName in Rules.Select(delegate(TableRule rule) {
                    return rule.Group;
                  }).Distinct()){
                System.Collections.Generic.List<string> missingTables=new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<string> missingColumns=new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<string> emptyTables=new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<string> advisories=new System.Collections.Generic.List<string>();
                foreach(TableRule rule in Rules.Where(delegate(TableRule candidate) {
                         return candidate.Group==groupName;
                       })){
                    System.Collections.Generic.HashSet<string> columns;
                    // A missing table skips its column check. Because of the continue, it is also
                    // not reported a second time as empty.
                    bool found=tableColumns.TryGetValue(rule.Name,out columns);
                    if(!found){
                        (rule.IsAdvisory ? advisories : missingTables).Add(rule.Name+TextTable.TextEntry570()+rule.Recommendation+TextTable.TextEntry1209());
                        continue;
                    }
                    // Each absent column is recorded as table name, separator and column name.
                    // Rules with an empty Columns array add nothing here.
                    foreach(string expected in rule.Columns){
                        if(!columns.Contains(expected))
                            (rule.IsAdvisory ? advisories : missingColumns).Add(rule.Name+TextTable.TextEntry112()+expected);
                    }
                    // Only required rules are checked for rows, so an advisory table with no rows
                    // is not reported.
                    if(!populatedTables.Contains(rule.Name) && !rule.IsAdvisory)
                        emptyTables.Add(rule.Name);
                }
                // Precedence example: one missing column plus one empty table yields the first
                // status, because missing tables or columns outrank empty tables.
                string status=missingTables.Count>0 || missingColumns.Count>0 ? TextTable.TextEntry622():emptyTables.Count>0 ? TextTable.TextEntry1210():TextTable.TextEntry744();
                report.Add(new System.Collections.Generic.Dictionary<string, object>{
                        { TextTable.TextEntry1211(),groupName},
                        { TextTable.TextEntry678(),status},
                        { TextTable.TextEntry1212(),missingTables.ToArray()},
                        { TextTable.TextEntry1213(),missingColumns.ToArray()},
                        { TextTable.TextEntry1214(),emptyTables.ToArray()},
                        { TextTable.TextEntry1215(),advisories.ToArray()}});
            }
            return report;
        }
        /// <summary>
        /// Returns how many of the six RequiredTables appear in names (0 to 6), using names' own
        /// Contains, so case handling depends on the collection passed in.
        /// </summary>
        public static int CountRequiredTables(System.Collections.Generic.ICollection<string> names)
        {
            return RequiredTables.Count(delegate(string table) {
                       return names.Contains(table);
                     });
        }
        /// <summary>
        /// Classifies the available share of allocated space with integer cross-multiplication
        /// instead of division. For allocated 1000: available 150 gives 15000 &lt; 20000, the first
        /// label; 500 gives 50000, which is under 80000 but not under 20000, the second; 900 gives
        /// the third. Allocated at or below zero returns the same label the SqlException path in
        /// QueryDatabaseReport stores.
        /// </summary>
        public static string ClassifyUsage(long allocatedBytes, long availableBytes)
        {
            if(allocatedBytes<=0) return TextTable.TextEntry635();
            if(availableBytes*100<allocatedBytes*80)
            {
                if(availableBytes*100<allocatedBytes*20) return TextTable.TextEntry1216();
                return TextTable.TextEntry1217();
            }
            return TextTable.TextEntry652();
        }
        /// <summary>
        /// The header entries are set before connecting. Failures in Open, in the setup command or
        /// in the name listing propagate to the caller, while per-database and usage-query
        /// SqlExceptions are absorbed here.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> QueryDatabaseReport(AgentConfig target)
        {
            System.Collections.Generic.Dictionary<string, object> report=new System.Collections.Generic.Dictionary<string, object>{
                { TextTable.TextEntry1135(),SchemaVersion},
                { TextTable.TextEntry1082(),typeof(DatabaseInspector).Assembly.GetName().Version.ToString()},
                { TextTable.TextEntry971(),DateTime.UtcNow.ToString(TextTable.TextEntry296())},
                { TextTable.TextEntry1218(),target.DatabaseName ?? TextTable.TextEntry4()}};
            // One connection serves every command. Each reader is disposed by its using block
            // before the next command runs, since a SqlConnection allows only one open reader
            // unless multiple active result sets are enabled.
            using(SqlConnection connection=new SqlConnection(SyncExporter.BuildConnectionString(target))) {
                connection.Open();
                // Runs before any query; if it fails, the whole report is abandoned and the
                // caller's fallback applies.
                using(SqlCommand setup=new SqlCommand(TextTable.TextEntry1049(),connection)){
                    setup.ExecuteNonQuery();
                }
                System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> candidates=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                System.Collections.Generic.List<string> databases=new System.Collections.Generic.List<string>();
                // All names are read into a list first, so this reader is closed before the
                // per-database commands reuse the connection.
                using(SqlCommand command=new SqlCommand(TextTable.TextEntry1219(),connection)){
                    command.CommandTimeout=10;
                    using(SqlDataReader reader=command.ExecuteReader()){
                        while(reader.Read()) databases.Add(reader.GetString(0));
                    }
                }
                // Only the first 40 names returned are probed.
                foreach(string database in databases.Take(40))
                {
                    // A SqlException for one database, such as lacking access, drops only that
                    // database; any other exception type escapes to the caller.
                    try{
                        System.Collections.Generic.HashSet<string> tables=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // The database name is spliced in through QuoteIdentifier because an
                        // identifier cannot be a parameter. The table names go in as numbered
                        // parameters joined by a separator, so six RequiredTables give parameters
                        // suffixed 0 through 5.
                        string query=TextTable.TextEntry1220()+QuoteIdentifier(database)+TextTable.TextEntry1221()+string.Join(TextTable.TextEntry36(),RequiredTables.Select(delegate(string table, int index) {
                                  return TextTable.TextEntry1222()+index;
                                }))+TextTable.TextEntry1209();
                        using(SqlCommand command=new SqlCommand(query,connection)){
                            command.CommandTimeout=10;
                            // Parameter names must be built from the same prefix and index as in
                            // the query text above, or the command fails.
                            for(int i = 0; i < RequiredTables.Length; i++)
                                command.Parameters.AddWithValue(TextTable.TextEntry1222()+i,RequiredTables[i]);
                            using(SqlDataReader reader=command.ExecuteReader()){
                                while(reader.Read()) tables.Add(reader.GetString(0));
                            }
                        }
                        // Goes through CountRequiredTables, and tables is case-insensitive, so
                        // case differences in returned names still match.
                        int score=DatabaseInspector.CountRequiredTables(tables);
                        // Only databases with a score above zero are kept, each with its name, its
                        // score and the fixed total of required tables.
                        if(score>0) candidates.Add(new System.Collections.Generic.Dictionary<string, object>{
                                { TextTable.TextEntry396(),database},
                                { TextTable.TextEntry1223(),score},
                                { TextTable.TextEntry1224(),DatabaseInspector.RequiredTables.Length}});
                    }catch(SqlException){}
                }
                // Highest score first. The cast is valid because scores are stored as int, and
                // OrderByDescending is stable, so ties keep the order in which they were probed.
                report[TextTable.TextEntry1225()]=candidates.OrderByDescending(delegate(System.Collections.Generic.Dictionary<string, object> row) {
                    return (int)row[TextTable.TextEntry1223()];
                  }).ToArray();
                // Names are de-duplicated so tables shared by both groups are queried once.
                string[] tableNames=DatabaseInspector.Rules.Select(delegate(TableRule rule) {
                         return rule.Name;
                       }).Distinct().ToArray();
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> tableColumns=new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                System.Collections.Generic.HashSet<string> populatedTables=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each row is read as table name (string), column name (nullable) and an int where
                // 1 marks the table as populated. The parameters follow the same numbered scheme
                // as the probe query.
                using(SqlCommand command=new SqlCommand(TextTable.TextEntry1226()+string.Join(TextTable.TextEntry36(),tableNames.Select(delegate(string table, int index) {
                          return TextTable.TextEntry1227()+index;
                        }))+TextTable.TextEntry1209(),connection)){
                    command.CommandTimeout=15;
                    for(int i = 0; i < tableNames.Length; i++)
                        command.Parameters.AddWithValue(TextTable.TextEntry1227()+i,tableNames[i]);
                    using(SqlDataReader reader=command.ExecuteReader()){
                        while(reader.Read())
                        {
                            string tableName=reader.GetString(0);
                            System.Collections.Generic.HashSet<string> names;
                            // A table gets its set on its first row. A row with a null column
                            // still creates the entry, so the table counts as found in
                            // BuildRuleReports.
                            if(!tableColumns.TryGetValue(tableName,out names)){
                                names=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                tableColumns[tableName]=names;
                            }
                            if(!reader.IsDBNull(1)) names.Add(reader.GetString(1));
                            if(reader.GetInt32(2)==1) populatedTables.Add(tableName);
                        }
                    }
                }
                // Stored as an array of the per-group summaries.
                report[TextTable.TextEntry402()]=DatabaseInspector.BuildRuleReports(tableColumns,populatedTables).ToArray();
                // The usage block is attempted only when the table of rules 4 and 8 exists, has
                // one of rule 8's columns, and is populated; otherwise the report has no usage key
                // at all.
                if(tableColumns.ContainsKey(TextTable.TextEntry194()) && tableColumns[TextTable.TextEntry194()].Contains(TextTable.TextEntry133()) && populatedTables.Contains(TextTable.TextEntry194()))
                    try{
                        // Gets a longer timeout than the other queries. If it returns no row, no
                        // usage entry is written.
                        using(SqlCommand command=new SqlCommand(TextTable.TextEntry1228(),connection)){
                            command.CommandTimeout=30;
                            using(SqlDataReader reader=command.ExecuteReader()){
                                if(reader.Read())
                                {
                                    // A null size becomes 0; a null allocated size then falls into
                                    // ClassifyUsage's zero-or-less case.
                                    long allocated=reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                                    long available=reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
                                    report[TextTable.TextEntry1229()]=new System.Collections.Generic.Dictionary<string, object>{
                                        { TextTable.TextEntry1230(),allocated},
                                        { TextTable.TextEntry1231(),available},
                                        { TextTable.TextEntry1232(),DatabaseInspector.ClassifyUsage(allocated,available)}};
                                }
                            }
                        }
                    }catch(SqlException){
                          // On a SqlException, the usage entry carries only a status, the same
                          // label ClassifyUsage returns for non-positive allocation.
                          report[TextTable.TextEntry1229()]=new System.Collections.Generic.Dictionary<string, object>{
                              { TextTable.TextEntry1232(),TextTable.TextEntry635()}};
                    }
            }
            return report;
        }
        /// <summary>
        /// Wraps the name between two text-table delimiters after replacing every occurrence of the
        /// closing delimiter inside it, so the name cannot end the identifier early when spliced
        /// into the probe query.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return TextTable.TextEntry497()+name.Replace(TextTable.TextEntry255(),TextTable.TextEntry1233())+TextTable.TextEntry255();
        }
        /// <summary>
        /// Returns NoAccount for a null or incomplete configuration, and OK without posting when
        /// the same identity was sent within SendInterval. Returns Failed when the post fails;
        /// throttle state is then left unchanged, so the next call tries again. onStatus is invoked
        /// only after a successful post.
        /// </summary>
        public static OptionKind SubmitDatabaseReport(AgentConfig target, Action<string> onStatus)
        {
            if(target==null || !target.CanSyncToCloud() || target.GetMissingSettingMessage().Length!=0)
                return OptionKind.NoAccount;
            // Null server or database names are replaced by the same text-table entry before being
            // joined with a separator.
            string identity=(target.ServerInstance ?? TextTable.TextEntry4())+TextTable.TextEntry557()+(target.DatabaseName ?? TextTable.TextEntry4());
            // Example: after a successful post at 10:00, a call at 15:59 for the same identity
            // returns OK without sending, while one at 16:00 sends. Alternating between two
            // targets sends every time, since only one identity is remembered.
            if(identity==lastIdentity && DateTime.UtcNow-lastSent<SendInterval)
                return OptionKind.OK;
            System.Collections.Generic.Dictionary<string, object> report;
            // Any exception during collection is caught. The fallback report holds the schema
            // version, a timestamp, and an error entry carrying the SqlException number (in
            // invariant culture) or a generic entry for other errors.
            try{ report=QueryDatabaseReport(target);}
            catch(Exception collectionError)
            {
                SqlException sqlError=collectionError as SqlException;
                report=new System.Collections.Generic.Dictionary<string, object>{
                    { TextTable.TextEntry1135(),SchemaVersion},
                    { TextTable.TextEntry971(),DateTime.UtcNow.ToString(TextTable.TextEntry296())},
                    { TextTable.TextEntry544(),sqlError!=null ? TextTable.TextEntry1235()+sqlError.Number.ToString(CultureInfo.InvariantCulture):TextTable.TextEntry1234()}};
            }
            // Added after collection, so both the full and the fallback report carry it.
            report[TextTable.TextEntry1040()]=target.CustomerEmail;
            System.Collections.Generic.Dictionary<string, object> response;
            string sendFailure;
            if(!ApiClient.PostJson(TextTable.TextEntry1236(),target.CloudToken,report,out response,out sendFailure))
                return OptionKind.Failed;
            // Throttle state is stamped only here, after the post succeeded.
            lastSent=DateTime.UtcNow;
            lastIdentity=identity;
            onStatus(TextTable.TextEntry1237());
            return OptionKind.OK;
        }
    }
    /// <summary>
    /// Mutable holder of five values whose setters store input as-is, with no validation or change
    /// notification.
    /// </summary>
    public sealed class ServiceSettings
    {
        private string binaryPath;
        private string account;
        private int start;
        private bool delayed;
        private bool running;
        public string BinaryPath {
            get { return binaryPath; }
            set { binaryPath=value; }
        }
        public string Account {
            get { return account; }
            set { account=value; }
        }
        public int Start {
            get { return start; }
            set { start=value; }
        }
        public bool Delayed {
            get { return delayed; }
            set { delayed=value; }
        }
        public bool Running {
            get { return running; }
            set { running=value; }
        }
    }
}
