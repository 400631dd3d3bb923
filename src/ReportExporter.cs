/*
 * Builds one JSON payload from a SQL Server database and uploads it compressed, or stores it
 * locally encrypted when the upload fails. UploadCompatibleDatabase drives the run. It reads the
 * server clock and loads a snapshot outside any transaction. Inside one serializable transaction
 * it then loads references and categories (whose SQL is first adapted to the columns the database
 * actually has), merges snapshot keys into them, derives status and lookup tables from the
 * categories, and loads raw, plain, daily and item tables. On SQL errors most loaders log and
 * return null or a placeholder table, while field-length and payload-size limits throw.
 * BuildPayload streams every table through readers into a UTF-8 buffer, section by section, before
 * the transaction commits; date parameters all come from the clock value in UTC plus five hours.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App.Reporting {
    /// <summary>
    /// Holds no state apart from the readonly fields set once at type initialization; every method
    /// works only on the connection, transaction, tables and readers passed to it.
    /// </summary>
    public static class ReportExporter {
        /// <summary>
        /// Extra entropy for ProtectedData.Protect when a failed upload is archived; anything that
        /// decrypts the archive with ProtectedData.Unprotect must pass the same bytes.
        /// </summary>
        private static readonly byte[] Entropy = SecurityHelpers.GetEntropy(TextTable.TextEntry767());
        /// <summary>
        /// SQL text for each section is fixed once at type initialization. PayloadQuery runs
        /// directly inside the upload transaction, and its rows become the main rows array, which
        /// requires non-null first and second fields.
        /// </summary>
        public static readonly string PayloadQuery = TextTable.TextEntry768();

        /// <summary>
        /// Loaded into the references table, which BuildPayload writes as three fields per row and
        /// MergeKeys extends with three-value rows.
        /// </summary>
        public static readonly string ReferenceQuery = TextTable.TextEntry769();

        /// <summary>
        /// Never executed as is: BuildPayloadSql first lets RewriteSection and then ApplyRules
        /// replace its marker texts, and only the result loads the categories table, which is
        /// written as twelve fields per row.
        /// </summary>
        public static readonly string CategoryQuery = TextTable.TextEntry770();

        /// <summary>
        /// Two rules for ApplyRules, five strings each. Index 0 names the markers, 1 is a table
        /// that must have column 2 and two fixed columns, 3 is a column that must exist in a fixed
        /// table, and 4 is spliced into both the select and the join replacement.
        /// </summary>
        private static readonly string[][] OptionalJoins = {
            new[] { TextTable.TextEntry615(), TextTable.TextEntry771(), TextTable.TextEntry772(), TextTable.TextEntry773(), TextTable.TextEntry774() },
            new[] { TextTable.TextEntry775(), TextTable.TextEntry776(), TextTable.TextEntry777(), TextTable.TextEntry180(), TextTable.TextEntry778() }
        };

        /// <summary>
        /// Run by LoadSummaryTable only after a column-type check passes; its rows are reduced by
        /// ApplyRecords.
        /// </summary>
        public static readonly string SummaryQuery = TextTable.TextEntry779();

        /// <summary>
        /// Read by LoadRecordValues as code and amount pairs; the command takes no parameters.
        /// </summary>
        public static readonly string RecordsQuery = TextTable.TextEntry780();

        /// <summary>
        /// DailyQuery, ItemsQuery, PlainQuery, RawQuery and SnapshotQuery each take one DateTime
        /// parameter built from the shifted clock value; ColumnsQuery takes none.
        /// </summary>
        public static readonly string DailyQuery = TextTable.TextEntry781();
        public static readonly string ItemsQuery = TextTable.TextEntry782();
        public static readonly string ColumnsQuery = TextTable.TextEntry783();

        public static readonly string PlainQuery = TextTable.TextEntry784();

        public static readonly string RawQuery = TextTable.TextEntry785();

        /// <summary>
        /// Unlike the other queries it runs without the transaction and with a 60-second timeout.
        /// </summary>
        public static readonly string SnapshotQuery = TextTable.TextEntry786();

        /// <summary>
        /// Replaces the select and join markers of each OptionalJoins rule with either a real
        /// fragment or a neutral one, depending on whether the needed columns exist, and logs one
        /// message per missing join. Replace swaps every occurrence, and SQL without a marker
        /// passes through unchanged. Rules are applied in array order, so the second rule works on
        /// the first rule's output.
        /// </summary>
        public static string ApplyRules(string sql, SqlConnection connection, SqlTransaction transaction, Action<string> log) {
            string result = sql;
            foreach (string[] rule in OptionalJoins) {
                // The && short-circuits, so the second metadata query runs only when the fixed
                // table has column rule[3]; both queries use the caller's transaction.
                bool available = ColumnsExist(connection, transaction, TextTable.TextEntry181(), new[] { rule[3] }) && ColumnsExist(connection, transaction, rule[1], new[] { rule[2], TextTable.TextEntry603(), TextTable.TextEntry604() });
                string fallback = rule[4];
                // Markers are a shared prefix, the rule name and a suffix; RewriteSection builds
                // its markers from the same prefix and suffixes, so both methods use one marker
                // shape.
                string selectMarker = TextTable.TextEntry34() + rule[0] + TextTable.TextEntry605();
                string selectText = !available
                    ? TextTable.TextEntry606()
                    : TextTable.TextEntry607() + fallback + TextTable.TextEntry608() + fallback + TextTable.TextEntry609();
                // Both replacements always run, one way or the other, so neither marker is left in
                // the SQL whatever the outcome.
                string selected = result.Replace(selectMarker, selectText);
                string joinMarker = TextTable.TextEntry34() + rule[0] + TextTable.TextEntry610();
                string joinText = !available
                    ? TextTable.TextEntry4()
                    : TextTable.TextEntry611() + rule[1] + TextTable.TextEntry499() + fallback + TextTable.TextEntry612() + fallback + TextTable.TextEntry613() + rule[2] + TextTable.TextEntry614() + rule[3] + TextTable.TextEntry255();
                result = selected.Replace(joinMarker, joinText);
                if (!available) {
                    // The two rules get different message prefixes, chosen by comparing rule[0]
                    // with the first rule's name, and share one suffix.
                    log((rule[0] == TextTable.TextEntry615() ? TextTable.TextEntry617() : TextTable.TextEntry616()) + TextTable.TextEntry618());
                }
            }
            return result;
        }
        /// <summary>
        /// Returns true only when every requested name appears in the first column returned by the
        /// metadata query for the table, compared case-insensitively. The table name travels as a
        /// parameter with a fixed prefix, not spliced into the SQL. An empty columns array returns
        /// true, though the query still runs.
        /// </summary>
        private static bool ColumnsExist(SqlConnection connection, SqlTransaction transaction, string table, string[] columns) {
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SqlCommand command = new SqlCommand(TextTable.TextEntry619(), connection, transaction)) {
                command.CommandTimeout = 120;
                command.Parameters.AddWithValue(TextTable.TextEntry620(), TextTable.TextEntry621() + table);
                using (SqlDataReader reader = command.ExecuteReader()) while (reader.Read()) existing.Add(reader.GetString(0));
            }
            foreach (string column in columns) if (!existing.Contains(column)) return false;
            return true;
        }
        /// <summary>
        /// Builds one value and status row per category code from RecordsQuery. Each code starts at
        /// status TextEntry622. Its first matching record sets the formatted amount and
        /// TextEntry626, and any later record for it clears the amount and sets TextEntry624. Any
        /// exception, the row limit included, replaces the whole result with a table in which every
        /// code has status TextEntry628.
        /// </summary>
        private static DataTable LoadRecordValues(SqlConnection connection, SqlTransaction transaction, DataTable categories, Action<string> log) {
            string[] codes = new string[categories.Rows.Count];
            for (int index = 0; index < categories.Rows.Count; index++) codes[index] = Convert.ToString(categories.Rows[index][0], CultureInfo.InvariantCulture);
            DataTable values = CreateStatusTable(codes, TextTable.TextEntry622());
            // If the categories repeat a code, the later row replaces the earlier one in this map,
            // so only the later row receives values and the earlier one keeps its initial status.
            Dictionary<string, DataRow> rowsByCode = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            foreach (DataRow row in values.Rows) rowsByCode[Convert.ToString(row[0])] = row;
            const int maxRows = 200000;
            try {
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                using (SqlCommand command = new SqlCommand(RecordsQuery, connection, transaction)) {
                    command.CommandTimeout = 120;
                    using (SqlDataReader reader = command.ExecuteReader()) {
                        int count = 0;
                        while (reader.Read()) {
                            // More than 200,000 rows throws inside the try, so the catch below
                            // returns a fresh fallback table rather than a partly filled one.
                            if (++count > maxRows) throw new InvalidOperationException(TextTable.TextEntry623());
                            string code = Convert.ToString(reader[0], CultureInfo.InvariantCulture);
                            DataRow target;
                            // Codes that are not among the categories are ignored and are not
                            // marked as seen.
                            if (!rowsByCode.TryGetValue(code, out target)) continue;
                            // seen.Add fails for the second and later records of a code. Example:
                            // records (A, 12.5) then (A, 7) leave A with a null amount and status
                            // TextEntry624, and any further A record keeps it that way.
                            if (!seen.Add(code)) { target[1] = DBNull.Value; target[2] = TextTable.TextEntry624(); continue; }
                            // The code is already marked seen at this point, so a null first
                            // amount leaves the initial status, yet a later record for the same
                            // code still counts as a duplicate.
                            if (reader.IsDBNull(1)) continue;
                            decimal amount = Convert.ToDecimal(reader[1], CultureInfo.InvariantCulture);
                            // Accepts 0 up to just under one trillion. Only the first record per
                            // code reaches this line, so the amount cell is still null when
                            // TextEntry625 is set.
                            if (amount < 0 || amount >= 1000000000000m) { target[2] = TextTable.TextEntry625(); continue; }
                            target[1] = amount.ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture);
                            target[2] = TextTable.TextEntry626();
                        }
                    }
                }
                return values;
            } catch {
                // The catch has no type filter, so SQL errors, conversion failures and the row
                // limit all end here with the same log line.
                log(TextTable.TextEntry627());
                return CreateStatusTable(codes, TextTable.TextEntry628());
            }
        }
        /// <summary>
        /// Maps free text to one of three values by substring and exact-match tests on the trimmed,
        /// lower-cased text; null is treated as TextEntry4. The first group that matches wins, so
        /// text that matches both groups gets TextEntry629. Text matching neither returns
        /// TextEntry635, which NormalizeRows takes as the signal to try its roster map.
        /// </summary>
        internal static string ClassifyCategory(string text) {
            string normalized = (text ?? TextTable.TextEntry4()).Trim().ToLowerInvariant();
            if (normalized.Contains(TextTable.TextEntry629()) || normalized == TextTable.TextEntry630())
                return TextTable.TextEntry629();
            if (normalized.Contains(TextTable.TextEntry631()) || normalized.Contains(TextTable.TextEntry632()) || normalized.Contains(TextTable.TextEntry633()) || normalized == TextTable.TextEntry634())
                return TextTable.TextEntry631();
            return TextTable.TextEntry635();
        }
        /// <summary>
        /// Rewrites column 3 of each row into a value from ClassifyCategory, falling back to a name
        /// map built from the roster, and keeps the original column 3 and column 7 values in
        /// columns 8 and 9. The table needs at least eight columns. The roster is stored in the
        /// table's ExtendedProperties even when null, and UploadCompatibleDatabase later reads it
        /// from there to write the roster block.
        /// </summary>
        internal static void NormalizeRows(DataTable rows, DataTable roster) {
            Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Roster rows are read as two name columns and a category text in column 2; rows whose
            // text does not classify add nothing. Each trimmed, non-empty name maps
            // case-insensitively to its category.
            if (roster != null) foreach (DataRow entry in roster.Rows) {
                    string entryCategory = ClassifyCategory(Convert.ToString(entry[2], CultureInfo.InvariantCulture));
                    if (entryCategory == TextTable.TextEntry635()) continue;
                    foreach (int index in new[] { 0, 1 }) {
                        string key = Convert.ToString(entry[index], CultureInfo.InvariantCulture).Trim();
                        if (key.Length == 0) continue;
                        string existing;
                        // A name seen under two different categories becomes TextEntry635 and
                        // stays so, because any later category also differs from TextEntry635.
                        // Example: name X under P, then Q, then P again ends mapped to
                        // TextEntry635.
                        if (known.TryGetValue(key, out existing) && existing != entryCategory)
                            known[key] = TextTable.TextEntry635();
                        else if (!known.ContainsKey(key))
                            known[key] = entryCategory;
                    }
                }
            rows.ExtendedProperties[TextTable.TextEntry636()] = roster;
            // The two counts are checked one after the other, so an eight-column table gets both
            // new columns, a nine-column table gets only column 9, and a second call adds nothing.
            if (rows.Columns.Count == 8) rows.Columns.Add(TextTable.TextEntry637(), typeof(string));
            if (rows.Columns.Count == 9) rows.Columns.Add(TextTable.TextEntry638(), typeof(string));
            // DataTable.Load can mark loaded columns read-only from the reader's schema; clearing
            // the flag lets the assignments below succeed.
            rows.Columns[3].ReadOnly = false;
            rows.Columns[7].ReadOnly = false;
            foreach (DataRow row in rows.Rows) {
                // Originals are copied only while columns 8 and 9 are null, so a repeated call
                // classifies from the saved text rather than from values it has already rewritten.
                if (row.IsNull(8)) row[8] = Convert.ToString(row[3], CultureInfo.InvariantCulture);
                if (row.IsNull(9)) row[9] = Convert.ToString(row[7], CultureInfo.InvariantCulture);
                string original = Convert.ToString(row[8], CultureInfo.InvariantCulture).Trim();
                string category = ClassifyCategory(original);
                string mapped;
                // The roster map is consulted only when the text itself does not classify; its key
                // is the trimmed original, matched case-insensitively.
                if (category == TextTable.TextEntry635() && known.TryGetValue(original, out mapped)) category = mapped;
                row[3] = category;
                // Column 7 changes only for rows that stay at TextEntry635 after the roster
                // lookup, and only when it holds exactly TextEntry639.
                if (category == TextTable.TextEntry635() && Convert.ToString(row[7], CultureInfo.InvariantCulture) == TextTable.TextEntry639()) row[7] = TextTable.TextEntry640();
            }
        }
        /// <summary>
        /// Loads the roster query with a 30-second timeout; a SqlException is logged and yields
        /// null, which NormalizeRows treats as an empty roster.
        /// </summary>
        private static DataTable LoadRosterTable(SqlConnection connection, SqlTransaction transaction, Action<string> log) {
            try { using (SqlCommand command = new SqlCommand(TextTable.TextEntry641(), connection, transaction)) { command.CommandTimeout = 30; DataTable roster = new DataTable(); using (SqlDataReader reader = command.ExecuteReader()) roster.Load(reader); return roster; } }
            catch (SqlException) { log(TextTable.TextEntry642()); return null; }
        }
        /// <summary>
        /// Returns the daily table only when a scalar level check reaches 3; otherwise it logs and
        /// returns null, so the payload has no daily or roster block. The table is normalized with
        /// the roster, and its category counts are logged. A SqlException from the level check or
        /// the daily query is logged with its message and yields null, while LoadRosterTable
        /// handles its own errors.
        /// </summary>
        private static DataTable LoadDailyTable(SqlConnection connection, SqlTransaction transaction, DateTime moment, Action<string> log) {
            try {
                int level;
                using (SqlCommand levelCommand = new SqlCommand(TextTable.TextEntry643(), connection, transaction)) {
                    levelCommand.CommandTimeout = 30;
                    // Convert.ToInt32 turns a null scalar into 0, which fails the level check.
                    level = Convert.ToInt32(levelCommand.ExecuteScalar());
                    if (level < 3) { log(TextTable.TextEntry644()); return null; }
                }
                DataTable roster = LoadRosterTable(connection, transaction, log);
                // The parameter is the clock value in UTC plus five hours, with an unspecified
                // kind; for example 22:30 UTC becomes 03:30 on the following day. The counting
                // loop reads column 3 after NormalizeRows has rewritten it, so rows mapped through
                // the roster count under their mapped category.
                using (SqlCommand command = new SqlCommand(DailyQuery, connection, transaction)) { command.CommandTimeout = 120; DateTime fromDate = DateTime.SpecifyKind(moment.ToUniversalTime().AddHours(5), DateTimeKind.Unspecified); command.Parameters.Add(TextTable.TextEntry645(), SqlDbType.DateTime).Value = fromDate; DataTable daily = new DataTable(); using (SqlDataReader reader = command.ExecuteReader()) daily.Load(reader); NormalizeRows(daily, roster); int firstCount = 0, secondCount = 0, otherCount = 0; foreach (DataRow row in daily.Rows) { string category = Convert.ToString(row[3]); if (category == TextTable.TextEntry629()) firstCount++; else if (category == TextTable.TextEntry631()) secondCount++; else otherCount++; }
                    log(TextTable.TextEntry646() + firstCount + TextTable.TextEntry647() + secondCount + TextTable.TextEntry648() + otherCount);
                    log(TextTable.TextEntry649() + daily.Rows.Count);
                    return daily;
                }
            } catch (SqlException error) { log(TextTable.TextEntry650() + error.Message + TextTable.TextEntry651()); return null; }
        }
        /// <summary>
        /// Builds a five-column string table from ItemsQuery with the same shifted date parameter.
        /// A row needs a non-empty prefix, taken from field 0 by ExtractPrefix, and a non-empty
        /// code in field 1; a null amount becomes 0 before formatting. Example: field 0 "AB-12"
        /// gives prefix "AB". More than 200,000 rows logs and returns null rather than throwing.
        /// Only SqlException is caught, so an over-long field from ReadField propagates.
        /// </summary>
        private static DataTable LoadItemsTable(SqlConnection connection, SqlTransaction transaction, DateTime moment, Action<string> log) { try { using (SqlCommand command = new SqlCommand(ItemsQuery, connection, transaction)) { command.CommandTimeout = 120; DateTime fromDate = DateTime.SpecifyKind(moment.ToUniversalTime().AddHours(5), DateTimeKind.Unspecified); command.Parameters.Add(TextTable.TextEntry645(), SqlDbType.DateTime).Value = fromDate; DataTable items = new DataTable(); items.Columns.Add(TextTable.TextEntry652(), typeof(string)); items.Columns.Add(TextTable.TextEntry653(), typeof(string)); items.Columns.Add(TextTable.TextEntry654(), typeof(string)); items.Columns.Add(TextTable.TextEntry655(), typeof(string)); items.Columns.Add(TextTable.TextEntry127(), typeof(string)); using (SqlDataReader reader = command.ExecuteReader()) { int count = 0; while (reader.Read()) { if (++count > 200000) { log(TextTable.TextEntry656()); return null; } string prefix = ExtractPrefix(ReadField(reader, 0)); if (prefix.Length == 0) continue; string code = ReadField(reader, 1); if (code.Length == 0) continue; decimal amount = reader.IsDBNull(2) ? 0 : Convert.ToDecimal(reader[2]); string third = ReadField(reader, 3), fourth = ReadField(reader, 4); items.Rows.Add(prefix, code, amount.ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture), third, fourth); } } log(TextTable.TextEntry657() + items.Rows.Count + TextTable.TextEntry658()); return items; } } catch (SqlException error) { log(TextTable.TextEntry659() + error.Message + TextTable.TextEntry660()); return null; } }

        /// <summary>
        /// Copies SnapshotQuery results into a table whose columns are named by a fixed prefix plus
        /// position and typed from the reader. Its command has no transaction, and SqlClient
        /// rejects such commands while a local transaction is pending, so it must run before
        /// BeginTransaction. Reaching 500,000 rows logs and returns null, as does a SqlException;
        /// on success the row count and elapsed milliseconds are logged.
        /// </summary>
        internal static DataTable LoadSnapshotTable(SqlConnection connection, DateTime moment, Action<string> log) { try { Stopwatch watch = Stopwatch.StartNew(); using (SqlCommand command = new SqlCommand(SnapshotQuery, connection)) { command.CommandTimeout = 60; command.Parameters.Add(TextTable.TextEntry645(), SqlDbType.DateTime).Value = DateTime.SpecifyKind(moment.ToUniversalTime().AddHours(5), DateTimeKind.Unspecified); DataTable snapshot = new DataTable(); using (SqlDataReader reader = command.ExecuteReader()) { for (int field = 0; field < reader.FieldCount; field++) snapshot.Columns.Add(TextTable.TextEntry661() + field, reader.GetFieldType(field)); while (reader.Read()) { if (snapshot.Rows.Count >= 500000) { log(TextTable.TextEntry662()); return null; } object[] values = new object[reader.FieldCount]; reader.GetValues(values); snapshot.Rows.Add(values); } } log(TextTable.TextEntry663() + snapshot.Rows.Count + TextTable.TextEntry664() + watch.ElapsedMilliseconds + TextTable.TextEntry665()); return snapshot; } } catch (SqlException) { log(TextTable.TextEntry666()); return null; } }
        /// <summary>
        /// Adds each snapshot key missing from the references (field 0) or categories (field 1) as
        /// a placeholder row, so later steps and the payload also cover keys found only in the
        /// snapshot. Reference placeholders have three values and category placeholders twelve,
        /// matching the field counts BuildPayload writes. The key sets grow as rows are added, so
        /// each new key is added once. A null snapshot does nothing, and DBNull keys become empty
        /// strings through Convert.ToString.
        /// </summary>
        public static void MergeKeys(DataTable references, DataTable categories, DataTable snapshot) { if (snapshot == null) return; HashSet<string> referenceKeys = new HashSet<string>(); HashSet<string> categoryKeys = new HashSet<string>(); foreach (DataRow row in references.Rows) referenceKeys.Add(Convert.ToString(row[0])); foreach (DataRow row in categories.Rows) categoryKeys.Add(Convert.ToString(row[0])); foreach (DataRow entry in snapshot.Rows) { string referenceKey = Convert.ToString(entry[0]); string categoryKey = Convert.ToString(entry[1]); if (referenceKeys.Add(referenceKey)) references.Rows.Add(referenceKey, TextTable.TextEntry147() + referenceKey, TextTable.TextEntry4()); if (categoryKeys.Add(categoryKey)) categories.Rows.Add(categoryKey, TextTable.TextEntry4(), TextTable.TextEntry4(), TextTable.TextEntry4(), categoryKey == TextTable.TextEntry667() ? TextTable.TextEntry668() : TextTable.TextEntry4(), TextTable.TextEntry4(), TextTable.TextEntry4(), TextTable.TextEntry4(), TextTable.TextEntry4(), TextTable.TextEntry4(), TextTable.TextEntry4(), TextTable.TextEntry4()); } }
        /// <summary>
        /// Groups raw rows by fields 0 and 1 and sums field 3 over windows counted back from
        /// moment's day: 7 days into the first decimal column, 30 into the second, 120 into the
        /// third, while field 4 is summed over 30 days into the fourth. Only a lower bound applies,
        /// so rows after moment count in every window. The last column keeps the ordinally greatest
        /// non-null field 5. Example: a row dated ten days before moment's day with amount 5 adds 5
        /// to the 30-day and 120-day sums only.
        /// </summary>
        public static DataTable AggregateTotals(DataTable raw, DateTime moment) { DataTable totals = new DataTable(); totals.Columns.Add(TextTable.TextEntry669(), typeof(string)); totals.Columns.Add(TextTable.TextEntry670(), typeof(string)); for (int index = 0; index < 4; index++) totals.Columns.Add(TextTable.TextEntry671() + index, typeof(decimal)); totals.Columns.Add(TextTable.TextEntry672(), typeof(string)); Dictionary<string, DataRow> rowsByKey = new Dictionary<string, DataRow>(); foreach (DataRow row in raw.Rows) { string first = Convert.ToString(row[0]); string second = Convert.ToString(row[1]); string key = first + TextTable.TextEntry111() + second; DataRow total; if (!rowsByKey.TryGetValue(key, out total)) { total = totals.Rows.Add(first, second, 0m, 0m, 0m, 0m, DBNull.Value); rowsByKey[key] = total; } DateTime date = DateTime.ParseExact(Convert.ToString(row[2]), TextTable.TextEntry673(), CultureInfo.InvariantCulture); decimal amount = Convert.ToDecimal(row[3]); if (date >= moment.Date.AddDays(-6)) total[2] = (decimal)total[2] + amount; if (date >= moment.Date.AddDays(-29)) { total[3] = (decimal)total[3] + amount; total[5] = (decimal)total[5] + Convert.ToDecimal(row[4]); } if (date >= moment.Date.AddDays(-119)) total[4] = (decimal)total[4] + amount; if (!row.IsNull(5) && (total.IsNull(6) || string.CompareOrdinal(Convert.ToString(row[5]), Convert.ToString(total[6])) > 0)) total[6] = row[5]; } return totals; }
        /// <summary>
        /// Loads RawQuery into a positional table shaped like the snapshot one. Reaching one
        /// million rows throws InvalidOperationException, which the SqlException-only catch lets
        /// through, so the upload stops. A SqlException logs and returns null, after which
        /// UploadCompatibleDatabase uses LoadPlainTable instead.
        /// </summary>
        private static DataTable LoadRawTable(SqlConnection connection, SqlTransaction transaction, DateTime moment, Action<string> log) { try { using (SqlCommand command = new SqlCommand(RawQuery, connection, transaction)) { command.CommandTimeout = 120; command.Parameters.Add(TextTable.TextEntry645(), SqlDbType.DateTime).Value = DateTime.SpecifyKind(moment.ToUniversalTime().AddHours(5), DateTimeKind.Unspecified); DataTable raw = new DataTable(); using (SqlDataReader reader = command.ExecuteReader()) { for (int field = 0; field < reader.FieldCount; field++) raw.Columns.Add(TextTable.TextEntry661() + field, reader.GetFieldType(field)); while (reader.Read()) { if (raw.Rows.Count >= 1000000) throw new InvalidOperationException(TextTable.TextEntry674()); object[] values = new object[reader.FieldCount]; reader.GetValues(values); raw.Rows.Add(values); } } return raw; } } catch (SqlException) { log(TextTable.TextEntry675()); return null; } }
        /// <summary>
        /// Returns the trimmed text before the first separator. Slashes take precedence: if either
        /// slash occurs, only slashes split; otherwise any of five hyphen or dash characters do.
        /// Example: "12/A-3" gives "12", "AB – 9" gives "AB", and text that starts with a separator
        /// gives an empty string.
        /// </summary>
        public static string ExtractPrefix(string text) { char[] separators = text.IndexOfAny(new[] { '/', '\\' }) < 0 ? new[] { '-', '‐', '‑', '–', '—' } : new[] { '/', '\\' }; return text.Split(separators)[0].Trim(); }

        /// <summary>
        /// Builds one row per code, starting with a null date and status TextEntry622, and keeps
        /// the latest valid date for each prefix. A date after the moment's day, or before 1900,
        /// clears the date and sets TextEntry625, and the status check below keeps that status
        /// for the rest of the read. Duplicate codes throw from Dictionary.Add.
        /// </summary>
        public static DataTable BuildLookupTable(string[] codes, IDataReader reader, DateTime moment) { DataTable table = new DataTable(); table.Columns.Add(TextTable.TextEntry676(), typeof(string)); table.Columns.Add(TextTable.TextEntry677(), typeof(string)); table.Columns.Add(TextTable.TextEntry678(), typeof(string)); Dictionary<string, DataRow> rowsByCode = new Dictionary<string, DataRow>(); foreach (string code in codes) { DataRow added = table.Rows.Add(code, DBNull.Value, TextTable.TextEntry622()); rowsByCode.Add(code, added); } {
            int count = 0;
            while (reader.Read()) {
                // The limit counts every row read, including rows skipped below.
                if (++count > 2000000) throw new InvalidOperationException(TextTable.TextEntry679());
                string prefix = ExtractPrefix(ReadField(reader, 0)); DataRow row;
                // Field 0 is cut to its prefix before matching, so several different reader values
                // can feed one code.
                if (prefix.Length == 0 || !rowsByCode.TryGetValue(prefix, out row) || reader.IsDBNull(1)) continue;
                // .Date drops the time of day, so two readings on the same day produce the same
                // text.
                DateTime date = Convert.ToDateTime(reader[1]).Date;
                if (date > moment.Date || date.Year < 1900) { row[1] = DBNull.Value; row[2] = TextTable.TextEntry625(); continue; }
                if ((string)row[2] == TextTable.TextEntry625()) continue;
                string text = date.ToString(TextTable.TextEntry673(), CultureInfo.InvariantCulture);
                // Only a string that is larger under ordinal comparison replaces the stored one; a
                // smaller valid date still reaches the status line below.
                if (row.IsNull(1) || string.CompareOrdinal(text, (string)row[1]) > 0) row[1] = text;
                row[2] = TextTable.TextEntry626();
            }
            return table;
        } }
        /// <summary>
        /// Builds a lookup key from a code and a label. When the trimmed code is all digits and the
        /// label's prefix is exactly six digits followed by more text, the key is TextEntry681 plus
        /// that prefix; otherwise it is TextEntry680 plus the code's own prefix. Example: code "42"
        /// with label "123456-X" gives TextEntry681 + "123456", but with label "123456" alone the
        /// label is no longer than its prefix, so the key is TextEntry680 + "42".
        /// </summary>
        public static string FormatCode(string code, string label) { code = code.Trim(); label = label.Trim(); string prefix = ExtractPrefix(label); bool numericCode = code.Length > 0; foreach (char digit in code) if (digit < '0' || digit > '9') numericCode = false; bool numericPrefix = prefix.Length == 6 && label.Length > prefix.Length; foreach (char digit in prefix) if (digit < '0' || digit > '9') numericPrefix = false; return numericCode && numericPrefix ? TextTable.TextEntry681() + prefix : TextTable.TextEntry680() + ExtractPrefix(code); }
        /// <summary>
        /// Produces one row per category prefix, holding the date and status BuildLookupTable gives
        /// for the key that FormatCode builds from that category. Prefixes come from column 2 and
        /// keys from columns 2 and 4. When one prefix yields different keys it is a conflict, and
        /// its output row gets a null date and TextEntry625 even if one key has valid dates. Reader
        /// rows are keyed the same way from fields 0 and 2 and kept only for known keys, with field
        /// 1 as the date; more than two million reads throws.
        /// </summary>
        public static DataTable MapCodes(DataTable categories, IDataReader reader, DateTime moment) { Dictionary<string, string> codeByPrefix = new Dictionary<string, string>(); HashSet<string> conflicts = new HashSet<string>(), codes = new HashSet<string>(); foreach (DataRow row in categories.Rows) { string prefix = ExtractPrefix(Convert.ToString(row[2])); if (prefix.Length == 0) continue; string code = FormatCode(Convert.ToString(row[2]), Convert.ToString(row[4])), existing; if (codeByPrefix.TryGetValue(prefix, out existing) && existing != code) conflicts.Add(prefix); else codeByPrefix[prefix] = code; codes.Add(code); } using (DataTable dates = new DataTable()) { dates.Columns.Add(TextTable.TextEntry682(), typeof(string)); dates.Columns.Add(TextTable.TextEntry683(), typeof(DateTime)); int count = 0; while (reader.Read()) { if (++count > 2000000) throw new InvalidOperationException(TextTable.TextEntry679()); string readCode = FormatCode(ReadField(reader, 0), ReadField(reader, 2)); if (codes.Contains(readCode)) dates.Rows.Add(readCode, reader.IsDBNull(1) ? DBNull.Value : reader[1]); } string[] codeList = new string[codes.Count]; codes.CopyTo(codeList); using (DataTable lookup = BuildLookupFromTable(codeList, dates, moment)) { Dictionary<string, DataRow> lookupRows = new Dictionary<string, DataRow>(); foreach (DataRow lookupRow in lookup.Rows) lookupRows[(string)lookupRow[0]] = lookupRow; DataTable result = lookup.Clone(); foreach (KeyValuePair<string, string> pair in codeByPrefix) { DataRow source = lookupRows[pair.Value]; result.Rows.Add(pair.Key, conflicts.Contains(pair.Key) ? DBNull.Value : source[1], conflicts.Contains(pair.Key) ? TextTable.TextEntry625() : source[2]); } return result; } } }
        /// <summary>
        /// Runs BuildLookupTable on position numbers instead of the keys, then writes the keys
        /// back. Position strings are plain digits, so ExtractPrefix inside BuildLookupTable
        /// returns them whole, whereas a key could be cut at a slash or dash. Writing back by
        /// position relies on BuildLookupTable adding one row per code in input order. The keys
        /// come from a HashSet, so each position maps to one distinct key.
        /// </summary>
        private static DataTable BuildLookupFromTable(string[] codes, DataTable dates, DateTime moment) { Dictionary<string, string> indexByCode = new Dictionary<string, string>(); string[] indexes = new string[codes.Length]; for (int index = 0; index < codes.Length; index++) { indexes[index] = index.ToString(CultureInfo.InvariantCulture); indexByCode[codes[index]] = indexes[index]; } using (DataTable indexed = dates.Clone()) { foreach (DataRow row in dates.Rows) indexed.Rows.Add(indexByCode[(string)row[0]], row[1]); using (IDataReader reader = indexed.CreateDataReader()) { DataTable lookup = BuildLookupTable(indexes, reader, moment); for (int position = 0; position < codes.Length; position++) lookup.Rows[position][0] = codes[position]; return lookup; } } }

        /// <summary>
        /// Used only when LoadRawTable returned null. The plain block reads its rows as two texts,
        /// four amounts and one optional text. A SqlException logs and yields null, and the plain
        /// block is then left out.
        /// </summary>
        private static DataTable LoadPlainTable(SqlConnection connection, SqlTransaction transaction, DateTime moment, Action<string> log) { try { using (SqlCommand command = new SqlCommand(PlainQuery, connection, transaction)) { command.CommandTimeout = 120; DateTime fromDate = DateTime.SpecifyKind(moment.ToUniversalTime().AddHours(5), DateTimeKind.Unspecified); command.Parameters.Add(TextTable.TextEntry645(), SqlDbType.DateTime).Value = fromDate; DataTable plain = new DataTable(); using (SqlDataReader reader = command.ExecuteReader()) plain.Load(reader); return plain; } } catch (SqlException) { log(TextTable.TextEntry684()); return null; } }

        /// <summary>
        /// Feeds ColumnsQuery into MapCodes with moment moved to UTC plus five hours, against which
        /// BuildLookupTable rejects later dates. The prefix list built first is used only after a
        /// SqlException: a lookup over an empty reader then gives one row per distinct prefix with
        /// a null date, and each status is set to TextEntry628. Other exceptions, such as the
        /// MapCodes row limit, propagate.
        /// </summary>
        private static DataTable LoadColumnsTable(SqlConnection connection, SqlTransaction transaction, DataTable categories, DateTime moment, Action<string> log) { HashSet<string> prefixes = new HashSet<string>(); foreach (DataRow row in categories.Rows) { string prefix = ExtractPrefix(Convert.ToString(row[2])); if (prefix.Length > 0) prefixes.Add(prefix); } string[] prefixList = new string[prefixes.Count]; prefixes.CopyTo(prefixList); try { using (SqlCommand command = new SqlCommand(ColumnsQuery, connection, transaction)) { command.CommandTimeout = 120; using (SqlDataReader reader = command.ExecuteReader()) return MapCodes(categories, reader, moment.ToUniversalTime().AddHours(5)); } } catch (SqlException) { log(TextTable.TextEntry685()); using (DataTable empty = new DataTable()) { DataTable fallback; using (IDataReader emptyReader = empty.CreateDataReader()) fallback = BuildLookupTable(prefixList, emptyReader, moment); foreach (DataRow fallbackRow in fallback.Rows) fallbackRow[2] = TextTable.TextEntry628(); return fallback; } } }

        /// <summary>
        /// Three string columns holding code, a null value and the given status, one row per code
        /// in input order; repeated codes give repeated rows.
        /// </summary>
        private static DataTable CreateStatusTable(string[] codes, string status) { DataTable table = new DataTable(); table.Columns.Add(TextTable.TextEntry686(), typeof(string)); table.Columns.Add(TextTable.TextEntry687(), typeof(string)); table.Columns.Add(TextTable.TextEntry678(), typeof(string)); foreach (string code in codes) table.Rows.Add(code, DBNull.Value, status); return table; }

        /// <summary>
        /// Derives one amount and status per code from the records in effect at moment. Rows start
        /// at TextEntry622, and Dictionary.Add throws on repeated codes. A record counts only if
        /// its field 2 date is set and not after moment, and its field 3 date is null or not before
        /// moment. The first valid amount sets TextEntry626; a different later amount changes it to
        /// TextEntry624, an invalid one sets TextEntry625, and either of those two statuses then
        /// stays for the rest of the read.
        /// </summary>
        public static DataTable ApplyRecords(string[] codes, IDataReader reader, DateTime moment) { DataTable table = CreateStatusTable(codes, TextTable.TextEntry622()); Dictionary<string, DataRow> rowsByCode = new Dictionary<string, DataRow>(); foreach (DataRow row in table.Rows) rowsByCode.Add((string)row[0], row); {
            int count = 0;
            while (reader.Read()) {
                if (++count > 2000000) throw new InvalidOperationException(TextTable.TextEntry688());
                string code = ReadField(reader, 0); DataRow target;
                // Unknown codes and records without a field 2 date are skipped and leave every row
                // unchanged.
                if (!rowsByCode.TryGetValue(code, out target) || reader.IsDBNull(2)) continue;
                DateTime recorded = Convert.ToDateTime(reader[2]);
                if (recorded > moment) continue;
                if (!reader.IsDBNull(3) && Convert.ToDateTime(reader[3]) < moment) continue;
                if ((string)target[2] == TextTable.TextEntry625() || (string)target[2] == TextTable.TextEntry624()) continue;
                // An amount is valid when field 1 parses as an invariant number from 0 to
                // 999,999,999,999 with at most four decimals. Example: 1.2345 passes, while
                // 1.23456 fails the rounding test and sets TextEntry625. For one code, valid
                // records of 10 and 12 give TextEntry624, while two records with the same
                // formatted text keep TextEntry626.
                decimal amount; if (!reader.IsDBNull(1) && decimal.TryParse(ReadField(reader, 1), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount >= 0 && amount <= 999999999999m && decimal.Round(amount, 4) == amount) { string text = amount.ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture); if ((string)target[2] == TextTable.TextEntry626() && (string)target[1] != text) { target[1] = DBNull.Value; target[2] = TextTable.TextEntry624(); } else { target[1] = text; target[2] = TextTable.TextEntry626(); } } else { target[1] = DBNull.Value; target[2] = TextTable.TextEntry625(); }
            }
            return table;
        } }

        /// <summary>
        /// Returns one status row per category code: either from SummaryQuery through ApplyRecords,
        /// or, when the schema check fails or a SQL error occurs, a table with TextEntry628 for
        /// each code. The check reads name and numeric type pairs from a metadata query. It needs
        /// one column to be present, one column with a type from the first list, and two columns
        /// with types from the second list.
        /// </summary>
        private static DataTable LoadSummaryTable(SqlConnection connection, SqlTransaction transaction, DataTable categories, DateTime moment, Action<string> log) {
            string[] codes = new string[categories.Rows.Count];
            for (int index = 0; index < codes.Length; index++) codes[index] = Convert.ToString(categories.Rows[index][0], CultureInfo.InvariantCulture);
            try {
                Dictionary<string, int> columnTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                using (SqlCommand typeCommand = new SqlCommand(TextTable.TextEntry689(), connection, transaction)) {
                    typeCommand.CommandTimeout = 30;
                    using (SqlDataReader typeReader = typeCommand.ExecuteReader()) while (typeReader.Read()) columnTypes[typeReader.GetString(0)] = Convert.ToInt32(typeReader[1]);
                }
                int typeCode;
                // typeCode is reused by each TryGetValue, so every list test checks the column
                // just looked up; the tests chain with &&, so the first failure settles the
                // result.
                bool supported = columnTypes.ContainsKey(TextTable.TextEntry187()) && columnTypes.TryGetValue(TextTable.TextEntry185(), out typeCode) && Array.IndexOf(new[] { 48, 52, 56, 60, 106, 108, 122, 127 }, typeCode) >= 0;
                foreach (string columnName in new[] { TextTable.TextEntry188(), TextTable.TextEntry189() }) supported = supported && columnTypes.TryGetValue(columnName, out typeCode) && Array.IndexOf(new[] { 40, 42, 58, 61 }, typeCode) >= 0;
                if (!supported) { log(TextTable.TextEntry690()); return CreateStatusTable(codes, TextTable.TextEntry628()); }
                using (SqlCommand command = new SqlCommand(SummaryQuery, connection, transaction)) {
                    command.CommandTimeout = 120; DateTime fromDate = DateTime.SpecifyKind(moment.ToUniversalTime().AddHours(5), DateTimeKind.Unspecified);
                    command.Parameters.Add(TextTable.TextEntry645(), SqlDbType.DateTime).Value = fromDate;
                    // ApplyRecords receives the shifted date as its moment, so record dates are
                    // compared on the same shifted clock as the query parameter.
                    using (SqlDataReader reader = command.ExecuteReader()) return ApplyRecords(codes, reader, fromDate);
                }
            } catch (SqlException) { log(TextTable.TextEntry691()); return CreateStatusTable(codes, TextTable.TextEntry628()); }
        }
        /// <summary>
        /// Returns the first name from a fixed priority list that appears among the columns,
        /// ignoring case; the priority order decides, not the column order. The returned spelling
        /// is the candidate's, not the column's. Without a match it returns TextEntry4, which
        /// RewriteSection tests by length. Example: if the columns hold both the third and the
        /// first candidate, the first is returned.
        /// </summary>
        public static string PickColumn(string[] columns, bool primary) {
            string[] candidates = primary
                ? new[] { TextTable.TextEntry695(), TextTable.TextEntry603(), TextTable.TextEntry696(), TextTable.TextEntry134(), TextTable.TextEntry694() }
                : new[] { TextTable.TextEntry692(), TextTable.TextEntry603(), TextTable.TextEntry693(), TextTable.TextEntry694() };
            foreach (string candidate in candidates)
                foreach (string column in columns)
                    if (string.Equals(candidate, column, StringComparison.OrdinalIgnoreCase))
                        return candidate;
            return TextTable.TextEntry4();
        }
        /// <summary>
        /// RewriteSection runs before ApplyRules, so the category SQL is adapted to its two lookup
        /// tables first and to the OptionalJoins rules second.
        /// </summary>
        private static string BuildPayloadSql(SqlConnection connection, SqlTransaction transaction, Action<string> log) { return ApplyRules(RewriteSection(CategoryQuery, connection, transaction, log), connection, transaction, log); }
        /// <summary>
        /// For the primary table and then the secondary one, reads column names and type codes,
        /// then swaps the section's select and join markers either for fragments built from the
        /// table, an alias, the picked text column and the key column, or for neutral text. A side
        /// is enabled only when its table has the key column and PickColumn finds a column among
        /// those with the listed text type codes; otherwise a message is logged.
        /// </summary>
        public static string RewriteSection(string sql, SqlConnection connection, SqlTransaction transaction, Action<string> log) {
            string result = sql;
            foreach (bool primary in new[] { true, false }) {
                string table = primary ? TextTable.TextEntry698() : TextTable.TextEntry697();
                string keyColumn = primary ? TextTable.TextEntry700() : TextTable.TextEntry699();
                List<string> allColumns = new List<string>(), textColumns = new List<string>();
                // Only columns whose type code is 167, 175, 231 or 239 become PickColumn
                // candidates, while allColumns keeps every name for the key-column check.
                using (SqlCommand command = new SqlCommand(TextTable.TextEntry701(), connection, transaction)) { command.CommandTimeout = 120; command.Parameters.AddWithValue(TextTable.TextEntry620(), TextTable.TextEntry621() + table); using (SqlDataReader reader = command.ExecuteReader()) while (reader.Read()) { string name = reader.GetString(0); allColumns.Add(name); switch (Convert.ToInt32(reader[1])) { case 167: case 175: case 231: case 239: textColumns.Add(name); break; } } }
                string picked = PickColumn(textColumns.ToArray(), primary);
                bool hasKey = allColumns.Exists(x => string.Equals(x, keyColumn, StringComparison.OrdinalIgnoreCase));
                string marker = primary ? TextTable.TextEntry703() : TextTable.TextEntry702(), alias = primary ? TextTable.TextEntry705() : TextTable.TextEntry704();
                result = result.Replace(TextTable.TextEntry34() + marker + TextTable.TextEntry605(), !hasKey || picked.Length <= 0 ? TextTable.TextEntry606() : TextTable.TextEntry706() + alias + TextTable.TextEntry613() + picked + TextTable.TextEntry707()).Replace(TextTable.TextEntry34() + marker + TextTable.TextEntry610(), !hasKey || picked.Length <= 0 ? TextTable.TextEntry4() : TextTable.TextEntry611() + table + TextTable.TextEntry499() + alias + TextTable.TextEntry612() + alias + TextTable.TextEntry613() + keyColumn + TextTable.TextEntry708() + keyColumn + TextTable.TextEntry255());
                if (!hasKey || picked.Length == 0) log((primary ? TextTable.TextEntry710() : TextTable.TextEntry709()) + TextTable.TextEntry711());
            }
            return result;
        }
        /// <summary>
        /// Every text written to the payload passes through here: DBNull becomes TextEntry4, other
        /// values use invariant formatting, and more than 1000 characters throws. None of the
        /// callers in this class catch InvalidOperationException, so the throw ends the run.
        /// </summary>
        private static string ReadField(IDataRecord record, int index) { string value = record.IsDBNull(index) ? TextTable.TextEntry4() : Convert.ToString(record[index], CultureInfo.InvariantCulture); if (value.Length > 1000) throw new InvalidOperationException(TextTable.TextEntry712()); return value; }
        private static string Json(string value) { return AgentConfig.ToJsonString(value); }
        /// <summary>
        /// Flushes first because StreamWriter buffers characters, and without that buffer.Length
        /// would trail what was written. Called after each row, so an oversized payload stops early
        /// instead of at the end.
        /// </summary>
        private static void CheckSize(StreamWriter writer, MemoryStream buffer) { writer.Flush(); if (buffer.Length > 99999998L) throw new InvalidOperationException(TextTable.TextEntry713()); }
        /// <summary>
        /// Overload chain: each shorter form passes null for the sections after its last argument
        /// and forwards to the next longer form; BuildPayloadFromEleven ends in BuildPayload with
        /// records null.
        /// </summary>
        public static byte[] BuildPayloadFromThree(IDataReader references, IDataReader categories, IDataReader payloadRows, DateTime moment, out int rowCount) { return BuildPayloadFromSix(references, categories, payloadRows, null, null, null, moment, out rowCount); }
        public static byte[] BuildPayloadFromFour(IDataReader references, IDataReader categories, IDataReader payloadRows, IDataReader summary, DateTime moment, out int rowCount) { return BuildPayloadFromSix(references, categories, payloadRows, summary, null, null, moment, out rowCount); }
        public static byte[] BuildPayloadFromFive(IDataReader references, IDataReader categories, IDataReader payloadRows, IDataReader summary, IDataReader columns, DateTime moment, out int rowCount) { return BuildPayloadFromSix(references, categories, payloadRows, summary, columns, null, moment, out rowCount); }
        public static byte[] BuildPayloadFromSix(IDataReader references, IDataReader categories, IDataReader payloadRows, IDataReader summary, IDataReader columns, IDataReader plain, DateTime moment, out int rowCount) { return BuildPayloadFromSeven(references, categories, payloadRows, summary, columns, plain, null, moment, out rowCount); }
        public static byte[] BuildPayloadFromSeven(IDataReader references, IDataReader categories, IDataReader payloadRows, IDataReader summary, IDataReader columns, IDataReader plain, IDataReader raw, DateTime moment, out int rowCount) { return BuildPayloadFromEight(references, categories, payloadRows, summary, columns, plain, raw, null, moment, out rowCount); }
        public static byte[] BuildPayloadFromEight(IDataReader references, IDataReader categories, IDataReader payloadRows, IDataReader summary, IDataReader columns, IDataReader plain, IDataReader raw, IDataReader snapshot, DateTime moment, out int rowCount) { return BuildPayloadFromTen(references, categories, payloadRows, summary, columns, plain, raw, snapshot, null, null, moment, out rowCount); }
        public static byte[] BuildPayloadFromTen(IDataReader references, IDataReader categories, IDataReader payloadRows, IDataReader summary, IDataReader columns, IDataReader plain, IDataReader raw, IDataReader snapshot, IDataReader daily, IDataReader items, DateTime moment, out int rowCount) { return BuildPayloadFromEleven(references, categories, payloadRows, summary, columns, plain, raw, snapshot, daily, items, null, moment, out rowCount); }
        public static byte[] BuildPayloadFromEleven(IDataReader references, IDataReader categories, IDataReader payloadRows, IDataReader summary, IDataReader columns, IDataReader plain, IDataReader raw, IDataReader snapshot, IDataReader daily, IDataReader items, IDataReader roster, DateTime moment, out int rowCount) { return BuildPayload(references, categories, payloadRows, summary, columns, plain, raw, snapshot, daily, items, roster, null, moment, out rowCount); }
        /// <summary>
        /// Writes one JSON object into memory: a header with version and UTC moment, then
        /// references, categories and the main rows, then each optional section whose reader is not
        /// null, in the fixed order summary, records, columns, plain, raw, snapshot, daily with
        /// roster, items. Each section caps its row count, and each row is followed by a size
        /// check. rowCount reports only the main rows. Readers are read forward once and are not
        /// disposed here.
        /// </summary>
        public static byte[] BuildPayload(IDataReader references, IDataReader categories, IDataReader payloadRows, IDataReader summary, IDataReader columns, IDataReader plain, IDataReader raw, IDataReader snapshot, IDataReader daily, IDataReader items, IDataReader roster, IDataReader records, DateTime moment, out int rowCount) {
            rowCount = 0;
            int version; int count; int referenceColumn; int categoryColumn; int amountColumn; int plainColumn;
            DateTime windowEnd; string windowStart; int rawColumn; string today; string earliest; string entryDate; int snapshotColumn;
            List<string> dailyNames = null; List<string> dailyCodes = null; decimal dailyAmount; List<string[]> rosterRows; bool rosterTruncated;
            int rosterIndex; int rosterColumn; int nameIndex; int codeIndex; decimal itemAmount;
            using (MemoryStream buffer = new MemoryStream()) {
                // UTF8Encoding(false) writes no byte order mark, so the bytes start directly with
                // the JSON text.
                using (StreamWriter writer = new StreamWriter(buffer, new UTF8Encoding(false))) {
                    // The version is the highest section present: 8 for daily, items or records,
                    // down to 2 when only the three base sections exist. The raw window below
                    // depends on it.
                    version = daily != null || items != null || records != null ? 8 : snapshot != null ? 7 : raw != null ? 6 : plain != null ? 5 : columns != null ? 4 : summary == null ? 2 : 3;
                    // The moment is converted to UTC before formatting, so the header does not
                    // depend on the machine's time zone.
                    writer.Write(TextTable.TextEntry714() + version + TextTable.TextEntry715() + Json(moment.ToUniversalTime().ToString(TextTable.TextEntry716(), CultureInfo.InvariantCulture)) + TextTable.TextEntry717());
                    count = 0;
                    // At most 10,000 references, each written as an array of its first three
                    // fields; a comma goes before every row except the first.
                    while (references.Read()) {
                        if (++count > 10000) throw new InvalidOperationException(TextTable.TextEntry718());
                        if (count > 1) writer.Write(',');
                        writer.Write('[');
                        for (referenceColumn = 0; referenceColumn < 3; referenceColumn++) {
                            if (referenceColumn > 0) writer.Write(',');
                            writer.Write(Json(ReadField(references, referenceColumn)));
                        }
                        writer.Write(']');
                        CheckSize(writer, buffer);
                    }
                    writer.Write(TextTable.TextEntry719());
                    count = 0;
                    while (categories.Read()) {
                        if (++count > 200000) throw new InvalidOperationException(TextTable.TextEntry720());
                        if (count > 1) writer.Write(',');
                        writer.Write('[');
                        for (categoryColumn = 0; categoryColumn < 12; categoryColumn++) {
                            if (categoryColumn > 0) writer.Write(',');
                            writer.Write(Json(ReadField(categories, categoryColumn)));
                        }
                        writer.Write(']');
                        CheckSize(writer, buffer);
                    }
                    writer.Write(TextTable.TextEntry721());
                    // rowCount serves both as the counter for the one-million limit and as the out
                    // value.
                    while (payloadRows.Read()) {
                        if (++rowCount > 1000000) throw new InvalidOperationException(TextTable.TextEntry722());
                        if (rowCount > 1) writer.Write(',');
                        // The first two fields are required, and a null in either ends the export.
                        if (payloadRows.IsDBNull(0) || payloadRows.IsDBNull(1)) throw new InvalidOperationException(TextTable.TextEntry723());
                        writer.Write('[');
                        writer.Write(Json(ReadField(payloadRows, 0)) + TextTable.TextEntry36() + Json(ReadField(payloadRows, 1)));
                        for (amountColumn = 2; amountColumn < 4; amountColumn++) {
                            writer.Write(',');
                            writer.Write(payloadRows.IsDBNull(amountColumn) ? TextTable.TextEntry63() : Json(Convert.ToDecimal(payloadRows[amountColumn]).ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture)));
                        }
                        writer.Write(',');
                        // Field 4 is labelled UTC without conversion, so its stored clock value is
                        // written unchanged in the UTC format.
                        writer.Write(payloadRows.IsDBNull(4) ? TextTable.TextEntry63() : Json(DateTime.SpecifyKind(Convert.ToDateTime(payloadRows[4]), DateTimeKind.Utc).ToString(TextTable.TextEntry716(), CultureInfo.InvariantCulture)));
                        writer.Write(']');
                        CheckSize(writer, buffer);
                    }
                    writer.Write(']');
                    // The summary, records and columns sections share one row shape: a required
                    // text, an optional text written as TextEntry63 when null, and a third text.
                    if (summary != null) {
                        writer.Write(TextTable.TextEntry724());
                        count = 0;
                        while (summary.Read()) {
                            if (++count > 200000) throw new InvalidOperationException(TextTable.TextEntry725());
                            if (count > 1) writer.Write(',');
                            writer.Write('[');
                            writer.Write(Json(ReadField(summary, 0)));
                            writer.Write(',');
                            writer.Write(summary.IsDBNull(1) ? TextTable.TextEntry63() : Json(ReadField(summary, 1)));
                            writer.Write(',');
                            writer.Write(Json(ReadField(summary, 2)));
                            writer.Write(']');
                            CheckSize(writer, buffer);
                        }
                        writer.Write(TextTable.TextEntry516());
                    }
                    if (records != null) {
                        writer.Write(TextTable.TextEntry726());
                        count = 0;
                        while (records.Read()) {
                            if (++count > 200000) throw new InvalidOperationException(TextTable.TextEntry727());
                            if (count > 1) writer.Write(',');
                            writer.Write('[');
                            writer.Write(Json(ReadField(records, 0)));
                            writer.Write(',');
                            writer.Write(records.IsDBNull(1) ? TextTable.TextEntry63() : Json(ReadField(records, 1)));
                            writer.Write(',');
                            writer.Write(Json(ReadField(records, 2)));
                            writer.Write(']');
                            CheckSize(writer, buffer);
                        }
                        writer.Write(TextTable.TextEntry516());
                    }
                    if (columns != null) {
                        writer.Write(TextTable.TextEntry728());
                        count = 0;
                        while (columns.Read()) {
                            if (++count > 200000) throw new InvalidOperationException(TextTable.TextEntry729());
                            if (count > 1) writer.Write(',');
                            writer.Write('[');
                            writer.Write(Json(ReadField(columns, 0)));
                            writer.Write(',');
                            writer.Write(columns.IsDBNull(1) ? TextTable.TextEntry63() : Json(ReadField(columns, 1)));
                            writer.Write(',');
                            writer.Write(Json(ReadField(columns, 2)));
                            writer.Write(']');
                            CheckSize(writer, buffer);
                        }
                        writer.Write(TextTable.TextEntry516());
                    }
                    if (plain != null) {
                        writer.Write(TextTable.TextEntry730());
                        count = 0;
                        while (plain.Read()) {
                            if (++count > 500000) throw new InvalidOperationException(TextTable.TextEntry731());
                            if (count > 1) writer.Write(',');
                            writer.Write('[');
                            writer.Write(Json(ReadField(plain, 0)));
                            writer.Write(',');
                            writer.Write(Json(ReadField(plain, 1)));
                            for (plainColumn = 2; plainColumn <= 5; plainColumn++) {
                                writer.Write(',');
                                // Null plain amounts are written as TextEntry732, not the
                                // TextEntry63 used elsewhere. When this table comes from
                                // AggregateTotals these cells start at 0 and are never null.
                                writer.Write(plain.IsDBNull(plainColumn) ? TextTable.TextEntry732() : Json(Convert.ToDecimal(plain[plainColumn]).ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture)));
                            }
                            writer.Write(',');
                            writer.Write(plain.IsDBNull(6) ? TextTable.TextEntry63() : Json(ReadField(plain, 6)));
                            writer.Write(']');
                            CheckSize(writer, buffer);
                        }
                        writer.Write(TextTable.TextEntry516());
                    }
                    if (raw != null) {
                        windowEnd = moment.ToUniversalTime().AddHours(5).Date;
                        // The window ends on the day of the shifted moment. It starts 24 months
                        // back when version is 7 or more, which happens when a snapshot or a later
                        // section is present, and 6 months back otherwise; AddMonths clamps to the
                        // last valid day of the target month.
                        windowStart = windowEnd.AddMonths(version >= 7 ? -24 : -6).ToString(TextTable.TextEntry673(), CultureInfo.InvariantCulture);
                        writer.Write(TextTable.TextEntry733() + Json(windowStart) + TextTable.TextEntry734() + Json(windowEnd.ToString(TextTable.TextEntry673(), CultureInfo.InvariantCulture)) + TextTable.TextEntry735());
                        count = 0;
                        while (raw.Read()) {
                            // Rows are filtered by comparing field 2 as text against the start, so
                            // field 2 must use the same date format; filtered rows are skipped
                            // before counting and do not count toward the limit, and there is no
                            // upper bound.
                            if (string.CompareOrdinal(ReadField(raw, 2), windowStart) < 0) continue;
                            if (++count > 1000000) throw new InvalidOperationException(TextTable.TextEntry736());
                            if (count > 1) writer.Write(',');
                            writer.Write('[');
                            writer.Write(Json(ReadField(raw, 0))); writer.Write(',');
                            writer.Write(Json(ReadField(raw, 1))); writer.Write(',');
                            writer.Write(Json(ReadField(raw, 2)));
                            for (rawColumn = 3; rawColumn <= 4; rawColumn++) { writer.Write(','); writer.Write(Json(Convert.ToDecimal(raw[rawColumn]).ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture))); }
                            writer.Write(']');
                            CheckSize(writer, buffer);
                        }
                        writer.Write(TextTable.TextEntry516());
                    }
                    if (snapshot != null) {
                        // earliest starts at today, the shifted moment in the date format, so the
                        // value written after the array is never later than today.
                        today = moment.ToUniversalTime().AddHours(5).ToString(TextTable.TextEntry673(), CultureInfo.InvariantCulture); earliest = today;
                        writer.Write(TextTable.TextEntry737() + Json(today) + TextTable.TextEntry735());
                        count = 0;
                        while (snapshot.Read()) {
                            if (++count > 500000) throw new InvalidOperationException(TextTable.TextEntry738());
                            if (count > 1) writer.Write(',');
                            // earliest keeps the ordinally smallest field 4 seen so far.
                            entryDate = ReadField(snapshot, 4); if (string.CompareOrdinal(entryDate, earliest) < 0) earliest = entryDate;
                            writer.Write('[');
                            writer.Write(Json(ReadField(snapshot, 0))); writer.Write(',');
                            writer.Write(Json(ReadField(snapshot, 1)));
                            for (snapshotColumn = 2; snapshotColumn <= 3; snapshotColumn++) { writer.Write(','); writer.Write(Json(Convert.ToDecimal(snapshot[snapshotColumn]).ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture))); }
                            writer.Write(','); writer.Write(Json(entryDate));
                            writer.Write(',');
                            writer.Write(snapshot.IsDBNull(5) ? TextTable.TextEntry63() : Json(ReadField(snapshot, 5)));
                            writer.Write(']');
                            CheckSize(writer, buffer);
                        }
                        writer.Write(TextTable.TextEntry739() + Json(earliest) + TextTable.TextEntry59());
                    }
                    if (daily != null) {
                        // Fields 8 and 9 exist only when NormalizeRows added them, so more than
                        // nine fields switches on the name and code lists and the roster block;
                        // the lists hold the original column 3 and column 7 values.
                        dailyNames = daily.FieldCount > 9 ? new List<string>() : null;
                        dailyCodes = dailyNames == null ? null : new List<string>();
                        writer.Write(TextTable.TextEntry740());
                        count = 0;
                        while (daily.Read()) {
                            if (++count > 500000) throw new InvalidOperationException(TextTable.TextEntry741());
                            if (dailyNames != null) { dailyNames.Add(ReadField(daily, 8)); dailyCodes.Add(ReadField(daily, 9)); }
                            if (count > 1) writer.Write(',');
                            writer.Write('[');
                            writer.Write(Json(ReadField(daily, 0))); writer.Write(',');
                            writer.Write(Json(ReadField(daily, 1))); writer.Write(',');
                            dailyAmount = daily.IsDBNull(2) ? 0 : Convert.ToDecimal(daily[2]);
                            writer.Write(Json(dailyAmount.ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture)));
                            writer.Write(','); writer.Write(Json(ReadField(daily, 3)));
                            writer.Write(','); writer.Write(Json(ReadField(daily, 4)));
                            writer.Write(',');
                            writer.Write(daily.IsDBNull(5) ? TextTable.TextEntry63() : Json(ReadField(daily, 5)));
                            writer.Write(',');
                            writer.Write(daily.IsDBNull(6) ? TextTable.TextEntry63() : Json(ReadField(daily, 6)));
                            writer.Write(',');
                            writer.Write(Json(ReadField(daily, 7)));
                            writer.Write(']');
                            CheckSize(writer, buffer);
                        }
                        writer.Write(']');
                        if (dailyNames != null) {
                            rosterRows = new List<string[]>(); rosterTruncated = false;
                            // More than 1000 roster rows sets the truncated flag and clears every
                            // collected row, so a truncated roster writes an empty array. Example:
                            // 1001 rows give no rows and status TextEntry745.
                            if (roster != null) while (roster.Read()) { if (rosterRows.Count >= 1000) { rosterTruncated = true; rosterRows.Clear(); break; } rosterRows.Add(new[] { ReadField(roster, 0), ReadField(roster, 1), ReadField(roster, 2) }); }
                            // The block also carries the assembly version and a roster status:
                            // TextEntry745 when truncated, TextEntry628 when there is no roster
                            // reader, and TextEntry744 otherwise.
                            writer.Write(TextTable.TextEntry742() + Json(typeof(ReportExporter).Assembly.GetName().Version.ToString()) + TextTable.TextEntry743() + Json(rosterTruncated ? TextTable.TextEntry745() : roster == null ? TextTable.TextEntry628() : TextTable.TextEntry744()) + TextTable.TextEntry746());
                            for (rosterIndex = 0; rosterIndex < rosterRows.Count; rosterIndex++) {
                                if (rosterIndex > 0) writer.Write(',');
                                writer.Write('[');
                                for (rosterColumn = 0; rosterColumn < 3; rosterColumn++) { if (rosterColumn > 0) writer.Write(','); writer.Write(Json(rosterRows[rosterIndex][rosterColumn])); }
                                writer.Write(']');
                            }
                            writer.Write(TextTable.TextEntry747());
                            for (nameIndex = 0; nameIndex < dailyNames.Count; nameIndex++) {
                                if (nameIndex > 0) writer.Write(',');
                                writer.Write(Json(dailyNames[nameIndex]));
                            }
                            writer.Write(TextTable.TextEntry748());
                            for (codeIndex = 0; codeIndex < dailyCodes.Count; codeIndex++) {
                                if (codeIndex > 0) writer.Write(',');
                                writer.Write(Json(dailyCodes[codeIndex]));
                            }
                            writer.Write(TextTable.TextEntry516());
                            CheckSize(writer, buffer);
                        }
                        // Closes the daily object whether or not the roster block was written.
                        writer.Write('}');
                    }
                    if (items != null) {
                        writer.Write(TextTable.TextEntry749());
                        count = 0;
                        while (items.Read()) {
                            if (++count > 500000) throw new InvalidOperationException(TextTable.TextEntry750());
                            if (count > 1) writer.Write(',');
                            writer.Write('[');
                            writer.Write(Json(ReadField(items, 0))); writer.Write(',');
                            writer.Write(Json(ReadField(items, 1))); writer.Write(',');
                            itemAmount = items.IsDBNull(2) ? 0 : Convert.ToDecimal(items[2]);
                            writer.Write(Json(itemAmount.ToString(TextTable.TextEntry579(), CultureInfo.InvariantCulture))); writer.Write(',');
                            writer.Write(Json(ReadField(items, 3))); writer.Write(',');
                            writer.Write(items.IsDBNull(4) ? TextTable.TextEntry63() : Json(ReadField(items, 4)));
                            writer.Write(']');
                            CheckSize(writer, buffer);
                        }
                        writer.Write(TextTable.TextEntry516());
                    }
                    writer.Write('}');
                    writer.Flush();
                    // Checked against CloudExporter.MaxOutputBytes after the final writes, because
                    // the closing text follows the last per-row check.
                    if (buffer.Length > CloudExporter.MaxOutputBytes) throw new InvalidOperationException(TextTable.TextEntry751());
                    return buffer.ToArray();
                }
            }
        }
        /// <summary>
        /// Runs one export from start to finish. After the payload is built and the transaction
        /// committed, the connection is closed, and the payload is compressed and uploaded. On
        /// success any archive left at the archive path is deleted. On failure the compressed bytes
        /// are encrypted for the local machine, saved as the archive, and ArchiveStoredException is
        /// thrown with the upload error.
        /// </summary>
        internal static void UploadCompatibleDatabase(AgentConfig config, Action<string> log) {
            byte[] payload; int rowCount;
            using (SqlConnection connection = new SqlConnection(SyncExporter.BuildConnectionString(config))) {
                connection.Open(); using (SqlCommand setup = new SqlCommand(TextTable.TextEntry752(), connection)) setup.ExecuteNonQuery();
                // The server clock, not the local one, fixes the moment for every later step; it
                // is labelled UTC without conversion.
                DateTime moment; using (SqlCommand clock = new SqlCommand(TextTable.TextEntry753(), connection)) moment = DateTime.SpecifyKind(Convert.ToDateTime(clock.ExecuteScalar()), DateTimeKind.Utc);
                log(TextTable.TextEntry754());
                // Loaded before BeginTransaction because its command has no transaction; a null
                // result leaves references and categories unchanged in MergeKeys.
                DataTable snapshot = LoadSnapshotTable(connection, moment, log);
                // Serializable isolation keeps the rows read inside the transaction from being
                // changed by other sessions until it ends; the transaction commits only after
                // BuildPayload returns.
                using (SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable)) {
                    DataTable references = new DataTable(), categories = new DataTable(); log(TextTable.TextEntry755());
                    using (SqlCommand referenceCommand = new SqlCommand(ReferenceQuery, connection, transaction)) { referenceCommand.CommandTimeout = 120; using (SqlDataReader referenceReader = referenceCommand.ExecuteReader()) references.Load(referenceReader); }
                    log(TextTable.TextEntry756());
                    // The category SQL is rebuilt from metadata on every run before it executes.
                    using (SqlCommand categoryCommand = new SqlCommand(BuildPayloadSql(connection, transaction, log), connection, transaction)) { categoryCommand.CommandTimeout = 120; using (SqlDataReader categoryReader = categoryCommand.ExecuteReader()) categories.Load(categoryReader); }
                    // MergeKeys runs before the category-based loaders, so categories found only
                    // in the snapshot also get summary, record and column rows. The plain table
                    // comes from AggregateTotals over raw when raw loaded, and from PlainQuery
                    // otherwise.
                    MergeKeys(references, categories, snapshot); log(TextTable.TextEntry757()); DataTable summary = LoadSummaryTable(connection, transaction, categories, moment, log); DataTable records = LoadRecordValues(connection, transaction, categories, log); log(TextTable.TextEntry758()); DataTable columns = LoadColumnsTable(connection, transaction, categories, moment, log); log(TextTable.TextEntry759()); DataTable raw = LoadRawTable(connection, transaction, moment, log); DataTable plain = raw == null ? LoadPlainTable(connection, transaction, moment, log) : AggregateTotals(raw, moment.ToUniversalTime().AddHours(5)); log(TextTable.TextEntry760()); DataTable daily = LoadDailyTable(connection, transaction, moment, log); log(TextTable.TextEntry761());
                    DataTable items = LoadItemsTable(connection, transaction, moment, log); log(TextTable.TextEntry762());
                    // Each table is replayed through a DataTableReader, and null tables give null
                    // readers, which BuildPayload treats as absent sections. The roster reader is
                    // taken from the daily table's ExtendedProperties, set by NormalizeRows, and
                    // is null when there is no daily table or no roster. Commit runs only if
                    // BuildPayload returns; otherwise disposing the transaction rolls it back.
                    using (SqlCommand payloadCommand = new SqlCommand(PayloadQuery, connection, transaction)) { payloadCommand.CommandTimeout = 120; using (IDataReader referenceRows = references.CreateDataReader(), categoryRows = categories.CreateDataReader(), summaryRows = summary == null ? null : summary.CreateDataReader(), recordRows = records.CreateDataReader(), columnRows = columns.CreateDataReader(), plainRows = plain == null ? null : plain.CreateDataReader(), rawRows = raw == null ? null : raw.CreateDataReader(), snapshotRows = snapshot == null ? null : snapshot.CreateDataReader(), dailyRows = daily == null ? null : daily.CreateDataReader(), itemRows = items == null ? null : items.CreateDataReader(), rosterRows = daily == null || !(daily.ExtendedProperties[TextTable.TextEntry636()] is DataTable) ? null : ((DataTable)daily.ExtendedProperties[TextTable.TextEntry636()]).CreateDataReader()) using (SqlDataReader payloadReader = payloadCommand.ExecuteReader()) payload = BuildPayload(referenceRows, categoryRows, payloadReader, summaryRows, columnRows, plainRows, rawRows, snapshotRows, dailyRows, itemRows, rosterRows, recordRows, moment, out rowCount); transaction.Commit(); }
                }
            }
            byte[] compressed = CloudExporter.CompressBytes(payload);
            // Sizes are logged in megabytes of one million bytes.
            log(string.Format(CultureInfo.InvariantCulture, TextTable.TextEntry763(), rowCount, payload.Length / 1000000.0, compressed.Length / 1000000.0));
            string archivePath = CloudExporter.BuildArchivePath(config, TextTable.TextEntry315(), AgentConfig.GetDataDirectory());
            log(TextTable.TextEntry764());
            string error;
            // A successful upload removes any archive that an earlier failed run left at this
            // path.
            if (CloudExporter.UploadTo(config, TextTable.TextEntry765(), compressed, out error)) { if (File.Exists(archivePath)) File.Delete(archivePath); log(TextTable.TextEntry766()); return; }
            // The encrypted bytes go to a temporary file first and then replace the archive or are
            // moved into its place, so this method does not leave a half-written archive.
            // LocalMachine scope ties decryption to this machine, and the same Entropy must be
            // supplied to decrypt.
            string tempPath = archivePath + TextTable.TextEntry88(); File.WriteAllBytes(tempPath, ProtectedData.Protect(compressed, Entropy, DataProtectionScope.LocalMachine)); if (File.Exists(archivePath)) File.Replace(tempPath, archivePath, null); else File.Move(tempPath, archivePath); throw new CloudExporter.ArchiveStoredException(error);
        }
    }
}
