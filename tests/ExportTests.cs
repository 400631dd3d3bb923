/*
 * Checks the export side of the reporting agent. CloudExporter builds the sync payload, gzips it,
 * escapes JSON text and maps HTTP statuses to messages. ReportExporter parses codes, picks
 * columns, classifies and normalizes rows, merges keys, sums dated windows and builds lookup
 * tables and payloads. ReportBuilder splits amounts by weight and builds the final report file.
 * Inputs are small in-memory DataTables passed as IDataReader through CreateDataReader, and most
 * outputs are compared as exact UTF-8 JSON text built from TextTable fragments, J and Sep.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using App;
using Xunit;

namespace App.Reporting.Tests
{
    public class ExportTests
    {
        // JsonString opens with TextEntry64 and closes with '"'.
        static string J(string inner) { return TextTable.TextEntry64() + inner + "\""; }
        /// <summary>
        /// The separator the exporters write between some fields of a record, such as the shop
        /// fields and payload key parts. Other fields are joined by a plain comma.
        /// </summary>
        static readonly string Sep = TextTable.TextEntry36();

        /// <summary>
        /// Columns are named c0, c1 and so on. Any letter other than s, d, i or l becomes a
        /// DateTime column, so 't' relies on that fallback. Null cells are stored as DBNull.
        /// </summary>
        static DataTable Table(string columns, params object[][] rows)
        {
            // columns: one letter per column, s=string d=decimal i=int l=long t=DateTime
            DataTable table = new DataTable();
            for (int i = 0; i < columns.Length; i++)
                table.Columns.Add("c" + i, columns[i] == 's' ? typeof(string) : columns[i] == 'd' ? typeof(decimal) : columns[i] == 'i' ? typeof(int) : columns[i] == 'l' ? typeof(long) : typeof(DateTime));
            foreach (object[] row in rows) table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
            return table;
        }

        /// <summary>
        /// Formats a date the way the exporters write dates (TextEntry673, invariant culture), for
        /// building expected text and raw date cells.
        /// </summary>
        static string Day(int y, int m, int d) { return new DateTime(y, m, d).ToString(TextTable.TextEntry673(), CultureInfo.InvariantCulture); }

        // ---------- CloudExporter ----------

        static DataTable Shops() { DataTable t = Table("sss", new object[] { "1", "Main", "M1" }, new object[] { "2", "Second", "S2" }); t.Columns[1].ColumnName = "name"; return t; }

        [Fact]
        public void SyncPayload_sums_the_sales_lists_the_shops_and_gzips_back()
        {
            // Column 2 holds invoices and columns 4 to 6 hold net, cash and card. Invoices are 3+1
            // = 4, net is 100.50+50 = 150.5, cash is 60.25+50 = 110.25, card is 40.25, and the
            // average basket is 150.5 / 4 = 37.625.
            DataTable sales = Table("ssisddds",
                new object[] { "a", "b", 3, "c", 100.50m, 60.25m, 40.25m, "d" },
                new object[] { "e", "f", 1, "g", 50m, 50m, 0m, "h" });
            SyncSnapshot counts;
            byte[] payload = CloudExporter.BuildSyncPayload(Shops().CreateDataReader(), sales.CreateDataReader(), out counts);

            Assert.Equal(new[] { "1|Main|M1", "2|Second|S2" }, counts.Shops.Select(s => s.Id + "|" + s.Name + "|" + s.Code));
            Assert.Equal(4, counts.TotalInvoices);
            Assert.Equal(150.5, counts.TotalNetSalesPKR);
            Assert.Equal(110.25, counts.TotalCashPKR);
            Assert.Equal(40.25, counts.TotalCardPKR);
            Assert.Equal(37.625, counts.AverageBasketPKR);
            Assert.True(counts.Connected);
            Assert.Equal(TextTable.TextEntry518(), counts.OperatingMode);
            // Decimals are written as quoted strings keeping their own scale, so 100.50 stays
            // "100.50" and 50m becomes "50". The int invoice count is written bare.
            string expected = TextTable.TextEntry511()
                + TextTable.TextEntry497() + J("1") + Sep + J("Main") + Sep + J("M1") + TextTable.TextEntry255() + ","
                + TextTable.TextEntry497() + J("2") + Sep + J("Second") + Sep + J("S2") + TextTable.TextEntry255()
                + TextTable.TextEntry513()
                + "[" + J("a") + "," + J("b") + ",3," + J("c") + "," + J("100.50") + "," + J("60.25") + "," + J("40.25") + "," + J("d") + "],"
                + "[" + J("e") + "," + J("f") + ",1," + J("g") + "," + J("50") + "," + J("50") + "," + J("0") + "," + J("h") + "]"
                + TextTable.TextEntry516();
            Assert.Equal(expected, Encoding.UTF8.GetString(payload));

            // Decompressing CompressBytes output must give back the payload byte for byte, so it
            // is plain gzip.
            using (GZipStream gz = new GZipStream(new MemoryStream(CloudExporter.CompressBytes(payload)), CompressionMode.Decompress))
            using (MemoryStream back = new MemoryStream())
            {
                gz.CopyTo(back);
                Assert.Equal(payload, back.ToArray());
            }
        }

        [Fact]
        public void SyncPayload_with_zero_invoices_has_average_zero()
        {
            SyncSnapshot counts;
            // With zero invoices the average basket is 0 instead of a division by zero, while net
            // sales of 70 are still summed.
            CloudExporter.BuildSyncPayload(Table("sss").CreateDataReader(), Table("ssisddds", new object[] { "a", "b", 0, "c", 70m, 70m, 0m, "d" }).CreateDataReader(), out counts);
            Assert.Equal(0, counts.TotalInvoices);
            Assert.Equal(70.0, counts.TotalNetSalesPKR);
            Assert.Equal(0.0, counts.AverageBasketPKR);
        }

        [Fact]
        public void SyncPayload_aborts_on_a_null_column_naming_it()
        {
            // A null shop name aborts the build, and the message ends with the offending column
            // name, here "name" as set by Shops.
            DataTable shops = Shops();
            shops.Rows[1][1] = DBNull.Value;
            SyncSnapshot counts;
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => CloudExporter.BuildSyncPayload(shops.CreateDataReader(), Table("ssisddds").CreateDataReader(), out counts));
            Assert.Equal(TextTable.TextEntry510() + "name", error.Message);
        }

        [Fact]
        public void SyncPayload_invoice_total_above_int_max_overflows()
        {
            // The invoice column here is long: int.MaxValue plus 1 cannot fit the int total, so
            // the build throws OverflowException instead of wrapping.
            DataTable sales = Table("sslsddds", new object[] { "a", "b", (long)int.MaxValue, "c", 1m, 1m, 0m, "d" }, new object[] { "a", "b", 1L, "c", 1m, 1m, 0m, "d" });
            SyncSnapshot counts;
            Assert.Throws<OverflowException>(() => CloudExporter.BuildSyncPayload(Table("sss").CreateDataReader(), sales.CreateDataReader(), out counts));
        }

        [Fact]
        public void JsonString_escapes_quotes_backslashes_and_control_chars()
        {
            // Quotes and backslashes are escaped with a backslash, and a non-ASCII letter such as
            // é is written unescaped.
            Assert.Equal(J("a\\\"b\\\\c é"), CloudExporter.JsonString("a\"b\\c é"));
            // The stand-in format "textentry509" holds one '0' digit placeholder, which takes the
            // whole character code (10, 31) between the literal "textentry5" and "9". Space (32) stays as is.
            Assert.Equal(J("x" + TextTable.TextEntry508() + "textentry5109" + TextTable.TextEntry508() + "textentry5319 y"), CloudExporter.JsonString("x\n\u001f y"));
        }

        [Theory]
        [InlineData(429, "textentry502")]
        [InlineData(413, "textentry503")]
        [InlineData(409, "textentry504")]
        [InlineData(403, "textentry505")]
        [InlineData(401, "textentry506")]
        [InlineData(400, "textentry507")]
        [InlineData(500, "textentry500500textentry501")]
        public void HttpErrorMessage_maps_known_statuses(int status, string expected)
        {
            // Each listed status has its own message. Any other code, such as 500, gets a general
            // message with the number placed between two fixed texts.
            Assert.Equal(expected, CloudExporter.HttpErrorMessage(status));
        }

        // ---------- ReportExporter ----------

        [Theory]
        [InlineData("12-A/3", "12-A")]
        [InlineData("AB-7", "AB")]
        [InlineData(" X\\Y-Z ", "X")]
        [InlineData("P\u2013Q", "P")]
        [InlineData("  NoSep  ", "NoSep")]
        public void ExtractPrefix_splits_on_slash_before_dash(string text, string expected)
        {
            // The text is trimmed, then cut at a slash or backslash if one exists, otherwise at a
            // hyphen or en dash. "12-A/3" gives "12-A" because the slash wins, and "  NoSep  "
            // keeps its whole trimmed text.
            Assert.Equal(expected, ReportExporter.ExtractPrefix(text));
        }

        [Theory]
        [InlineData("42", "123456-Shop", "textentry681123456")]
        [InlineData(" 42 ", " 123456/x ", "textentry681123456")]
        [InlineData("42", "12345-Shop", "textentry68042")]
        [InlineData("42", "123456", "textentry68042")]
        [InlineData("42", "12345a-Shop", "textentry68042")]
        [InlineData("4a-9", "123456-Shop", "textentry6804a")]
        public void FormatCode_uses_a_six_digit_label_prefix_only_for_numeric_codes(string code, string label, string expected)
        {
            // Both inputs are trimmed. Only a numeric code whose label starts with six digits
            // followed by "-" or "/" gets the first prefix plus those digits. Otherwise the second
            // prefix is joined to ExtractPrefix of the code, so "4a-9" yields "4a".
            Assert.Equal(expected, ReportExporter.FormatCode(code, label));
        }

        [Theory]
        [InlineData(true, "TEXTENTRY134,TextEntry696", "textentry696")]
        [InlineData(false, "TextEntry694,textentry603", "textentry603")]
        [InlineData(false, "textentry695,other", "textentry4")]
        public void PickColumn_returns_first_preferred_candidate_in_its_own_spelling(bool primary, string columns, string expected)
        {
            // Matching ignores case, and the chosen column comes back in the column's own
            // spelling. The flag selects which candidate list applies, and when no column matches
            // a fixed default value is returned.
            Assert.Equal(expected, ReportExporter.PickColumn(columns.Split(','), primary));
        }

        [Theory]
        [InlineData("  TextEntry629 shop", "textentry629")]
        [InlineData("TEXTENTRY630 ", "textentry629")]
        [InlineData("x textentry630", "textentry635")]
        [InlineData("a textentry632", "textentry631")]
        [InlineData("textentry633", "textentry631")]
        [InlineData("TextEntry634", "textentry631")]
        [InlineData(null, "textentry635")]
        public void ClassifyCategory_matches_normalized_text(string text, string expected)
        {
            // Input is trimmed and compared without case, and a keyword may appear after other
            // words. Null and unmatched text fall to the default category.
            Assert.Equal(expected, ReportExporter.ClassifyCategory(text));
        }

        [Fact]
        public void NormalizeRows_classifies_from_originals_with_roster_fallback()
        {
            string unknown = TextTable.TextEntry639();
            DataTable roster = Table("sss",
                new object[] { "Alias", "Code1", TextTable.TextEntry629() },
                new object[] { "alias", "X", TextTable.TextEntry634() },   // same key, other category: ambiguous
                new object[] { "Code2", "Y", "plain" });                  // unclassified entries are ignored
            DataTable rows = Table("ssssssss",
                new object[] { "", "", "", "Code1", "", "", "", unknown },
                new object[] { "", "", "", "Alias", "", "", "", unknown },
                new object[] { "", "", "", TextTable.TextEntry631(), "", "", "", unknown },
                new object[] { "", "", "", "Code2", "", "", "", "keep" });
            // The second call shows the step can be repeated: the column count stays 10 (8 plus 2
            // added once), because classification reads the originals kept in columns 8 and 9
            // rather than the rewritten columns 3 and 7.
            ReportExporter.NormalizeRows(rows, roster);
            ReportExporter.NormalizeRows(rows, roster);

            Assert.Equal(10, rows.Columns.Count);
            // The roster table is kept on the rows table under the TextEntry636 key.
            Assert.Same(roster, rows.ExtendedProperties[TextTable.TextEntry636()]);
            string[] got = rows.Rows.Cast<DataRow>().Select(r => r[3] + "|" + r[7] + "|" + r[8] + "|" + r[9]).ToArray();
            // "Code1" takes its roster category. "Alias" matches two roster rows with different
            // categories, so it falls to the default and column 7 is set to TextEntry640. A value
            // already naming a category stays. "Code2" has an unclassified roster entry, so it
            // gets the default and keeps its own column 7.
            Assert.Equal(new[] {
                "textentry629|" + unknown + "|Code1|" + unknown,
                "textentry635|textentry640|Alias|" + unknown,
                "textentry631|" + unknown + "|textentry631|" + unknown,
                "textentry635|keep|Code2|keep" }, got);
        }

        [Fact]
        public void MergeKeys_adds_missing_snapshot_keys_once()
        {
            DataTable references = Table("sss", new object[] { "R1", "n", "x" });
            DataTable categories = Table("ssssssssssss", new object[] { "C1", "", "", "", "", "", "", "", "", "", "", "" });
            DataTable snapshot = Table("ss", new object[] { "R1", "C1" }, new object[] { "R2", TextTable.TextEntry667() }, new object[] { "R2", "C3" });
            // R2 appears twice in the snapshot but is added to references only once, with a
            // generated name and the default third field. C3 and TextEntry667 are added to
            // categories, and the existing R1 and C1 are not duplicated.
            ReportExporter.MergeKeys(references, categories, snapshot);

            Assert.Equal(new[] { "R1|n|x", "R2|textentry147R2|textentry4" }, references.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
            Assert.Equal(new[] { "C1", TextTable.TextEntry667(), "C3" }, categories.Rows.Cast<DataRow>().Select(r => (string)r[0]));
            Assert.Equal(TextTable.TextEntry668(), categories.Rows[1][4]);
            Assert.Equal(TextTable.TextEntry4(), categories.Rows[2][4]);
            // Apart from column 4, which holds TextEntry668 for the TextEntry667 row, every added
            // category column holds the TextEntry4 default.
            Assert.All(Enumerable.Range(1, 11).Where(i => i != 4), i => Assert.Equal(TextTable.TextEntry4(), categories.Rows[1][i]));
        }

        // The stand-in date format keeps only a two-digit year, so every row date parses to 1 Jan.
        [Theory]
        [InlineData(1, 7, 1, 1, 1)]
        [InlineData(1, 8, 0, 1, 1)]
        [InlineData(1, 30, 0, 1, 1)]
        [InlineData(1, 31, 0, 0, 1)]
        [InlineData(4, 29, 0, 0, 1)]
        [InlineData(4, 30, 0, 0, 0)]
        public void AggregateTotals_sums_into_7_30_and_120_day_windows(int month, int day, int in7, int in30, int in120)
        {
            // The moment is 18:00, so whole days count: 7 Jan is 6 days back and inside the 7-day
            // window, 8 Jan is not. 31 Jan is outside 30 days. 29 Apr 2024 is 119 days after 1 Jan
            // in a leap year and inside 120, 30 Apr is not. Column 4 is summed only in the 30-day
            // window.
            DataTable raw = Table("sssdds", new object[] { "S", "P", Day(2024, 1, 1), 5m, 2m, null });
            DataRow total = ReportExporter.AggregateTotals(raw, new DateTime(2024, month, day, 18, 0, 0)).Rows[0];
            Assert.Equal(new object[] { "S", "P", 5m * in7, 5m * in30, 5m * in120, 2m * in30, DBNull.Value }, total.ItemArray);
        }

        [Fact]
        public void AggregateTotals_groups_by_key_pair_and_keeps_greatest_column_5()
        {
            string d = Day(2024, 1, 1);
            DataTable raw = Table("sssdds",
                new object[] { "S", "P", d, 1m, 0m, "c" },
                new object[] { "S", "P", d, 2m, 1m, "b" },
                new object[] { "S", "P", d, 4m, 0m, null },
                new object[] { "S", "Q", d, 8m, 0m, "a" });
            // S|P sums 1+2+4 = 7 in each window with column 4 totalling 1. Column 5 keeps the
            // greatest text, "c" over "b" and null. S|Q forms its own group.
            DataTable totals = ReportExporter.AggregateTotals(raw, new DateTime(2024, 1, 2));
            Assert.Equal(new[] { "S|P|7|7|7|1|c", "S|Q|8|8|8|0|a" }, totals.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
            // A date text not in Day's format makes the whole aggregation throw FormatException.
            raw.Rows.Add("S", "P", "2024-01-01", 1m, 0m, "z");
            Assert.Throws<FormatException>(() => ReportExporter.AggregateTotals(raw, new DateTime(2024, 1, 2)));
        }

        [Fact]
        public void BuildLookupTable_keeps_latest_valid_date_and_marks_invalid_dates_final()
        {
            DataTable dates = Table("st",
                new object[] { "A-1", new DateTime(2023, 5, 1) },
                new object[] { "A/x", new DateTime(2024, 2, 1) },
                new object[] { "A", new DateTime(2022, 1, 1) },
                new object[] { "B", new DateTime(2024, 6, 16) },
                new object[] { "B", new DateTime(2024, 1, 1) },
                new object[] { "C", null },
                new object[] { "D", new DateTime(1899, 12, 31) },
                new object[] { "Z", new DateTime(2024, 1, 1) });
            // "A-1" and "A/x" both reduce to A, and the latest date, 1 Feb 2024, is kept. B has a
            // date after the moment and 1899 is invalid for D, so both get TextEntry625 with no
            // date even where a valid date exists. A null date gives C TextEntry622, and Z is not
            // a requested key, so it is dropped.
            DataTable lookup = ReportExporter.BuildLookupTable(new[] { "A", "B", "C", "D" }, dates.CreateDataReader(), new DateTime(2024, 6, 15, 10, 0, 0));
            Assert.Equal(new[] {
                "A|" + Day(2024, 2, 1) + "|textentry626", "B||textentry625", "C||textentry622", "D||textentry625" },
                lookup.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
        }

        [Fact]
        public void MapCodes_maps_each_prefix_and_nulls_conflicting_prefixes()
        {
            DataTable categories = Table("sssss",
                new object[] { "", "", "42", "", "123456-Shop" },
                new object[] { "", "", "42/B", "", "x" },
                new object[] { "", "", "77", "", "" });
            DataTable reader = Table("sts",
                new object[] { "42", new DateTime(2024, 2, 1), "123456-Shop" },
                new object[] { "77", new DateTime(2023, 3, 1), "" });
            // "42" and "42/B" share the prefix 42 but carry different labels, so 42 is a conflict
            // and gets no date with TextEntry625. 77 maps once and keeps its date with
            // TextEntry626.
            DataTable result = ReportExporter.MapCodes(categories, reader.CreateDataReader(), new DateTime(2024, 6, 1));
            Assert.Equal(new[] { "42||textentry625", "77|" + Day(2023, 3, 1) + "|textentry626" }, result.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
        }

        [Theory]
        [InlineData("5", 1, null, "textentry626")]
        [InlineData("999999999999.0000", 152, 152, "textentry626")]   // recorded and ended on the moment: still effective
        [InlineData("5", 153, null, "textentry622")]                 // recorded after the moment
        [InlineData("5", 1, 151, "textentry622")]                    // ended before the moment
        [InlineData("1.00001", 1, null, "textentry625")]
        [InlineData("-1", 1, null, "textentry625")]
        [InlineData("1000000000000", 1, null, "textentry625")]
        [InlineData("x", 1, null, "textentry625")]
        public void ApplyRecords_takes_effective_valid_values(string amount, int recordedDay, int? endDay, string status)
        {
            // The moment is 31 May 2024 at noon, which is start plus 151 days. Day 152 therefore
            // falls exactly on the moment and counts as effective at both ends, while day 153 is
            // after it and end day 151 is before it.
            DateTime moment = new DateTime(2024, 1, 1).AddDays(151).AddHours(12);   // 31 May 2024 noon
            DateTime start = new DateTime(2024, 1, 1).AddHours(12);
            DataTable rows = Table("sstt", new object[] { "A", amount, start.AddDays(recordedDay - 1), endDay.HasValue ? (object)start.AddDays(endDay.Value - 1) : null });
            // An accepted amount gives status TextEntry626 and the value TextEntry579, not the
            // amount itself. Amounts with more than four decimals, negatives, 13 integer digits or
            // non-numbers give TextEntry625 and DBNull.
            DataRow row = ReportExporter.ApplyRecords(new[] { "A" }, rows.CreateDataReader(), moment).Rows[0];
            Assert.Equal(status, row[2]);
            Assert.Equal(status == "textentry626" ? (object)TextTable.TextEntry579() : DBNull.Value, row[1]);
        }

        [Fact]
        public void ApplyRecords_invalid_or_null_amount_is_final_and_unknown_codes_are_ignored()
        {
            DateTime day = new DateTime(2024, 1, 1);
            DataTable rows = Table("sstt",
                new object[] { "A", "bad", day, null }, new object[] { "A", "3", day, null },
                new object[] { "Q", "3", day, null }, new object[] { "B", null, day, null });
            // A's bad record makes it final even though a valid "3" follows. Q is not a requested
            // code and is skipped. B's null amount is final too.
            DataTable table = ReportExporter.ApplyRecords(new[] { "A", "B" }, rows.CreateDataReader(), day.AddDays(1));
            Assert.Equal(new[] { "A||textentry625", "B||textentry625" }, table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)));
        }

        [Fact]
        public void BuildPayloadFromThree_writes_the_three_base_sections()
        {
            DateTime moment = new DateTime(2024, 3, 1, 13, 0, 0, DateTimeKind.Utc);
            DateTime sold = new DateTime(2024, 2, 1, 9, 0, 0);
            // The local F formats expected timestamps with TextEntry716 in the invariant culture,
            // the same format the payload uses for both the moment and row dates.
            string F(DateTime d) { return d.ToString(TextTable.TextEntry716(), CultureInfo.InvariantCulture); }
            DataTable references = Table("sss", new object[] { "r1", "r2", null });
            DataTable categories = Table("ssssssssssss", Enumerable.Range(0, 12).Select(i => (object)("c" + i)).ToArray());
            DataTable rows = Table("ssddt", new object[] { "K1", "K2", 12.5m, null, sold }, new object[] { "K3", "K4", null, 1m, null });
            int count;
            byte[] payload = ReportExporter.BuildPayloadFromThree(references.CreateDataReader(), categories.CreateDataReader(), rows.CreateDataReader(), moment, out count);

            Assert.Equal(2, count);
            // A non-null decimal is written as the quoted TextEntry579 text and a null as
            // TextEntry63. The two key fields are joined by Sep, and a null reference field
            // becomes TextEntry4.
            string amount = J(TextTable.TextEntry579()), none = TextTable.TextEntry63();
            string expected = TextTable.TextEntry714() + "2" + TextTable.TextEntry715() + J(F(moment)) + TextTable.TextEntry717()
                + "[" + J("r1") + "," + J("r2") + "," + J(TextTable.TextEntry4()) + "]"
                + TextTable.TextEntry719() + "[" + string.Join(",", Enumerable.Range(0, 12).Select(i => J("c" + i))) + "]"
                + TextTable.TextEntry721()
                + "[" + J("K1") + Sep + J("K2") + "," + amount + "," + none + "," + J(F(sold)) + "],"
                + "[" + J("K3") + Sep + J("K4") + "," + none + "," + amount + "," + none + "]"
                + "]}";
            Assert.Equal(expected, Encoding.UTF8.GetString(payload));
        }

        [Theory]
        [InlineData(0, 3)]
        [InlineData(1, 4)]
        [InlineData(2, 5)]
        [InlineData(3, 6)]
        [InlineData(4, 7)]
        [InlineData(5, 8)]
        [InlineData(6, 8)]
        [InlineData(7, 8)]
        public void BuildPayload_version_is_the_highest_section_present(int section, int version)
        {
            // section order: summary, columns, plain, raw, snapshot, daily, items, records
            IDataReader[] s = new IDataReader[8];
            // Exactly one optional section gets a reader, an empty table, per case. The version is
            // the section index plus 3, capped at 8, so daily, items and records all give 8. The
            // null passed before s[7] is never set.
            s[section] = new DataTable().CreateDataReader();
            int count;
            byte[] payload = ReportExporter.BuildPayload(Table("sss").CreateDataReader(), Table("s").CreateDataReader(), Table("ssddt").CreateDataReader(),
                s[0], s[1], s[2], s[3], s[4], s[5], s[6], null, s[7], new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), out count);
            Assert.StartsWith(TextTable.TextEntry714() + version + TextTable.TextEntry715(), Encoding.UTF8.GetString(payload));
            // The count reports payload rows, and the rows table here is empty.
            Assert.Equal(0, count);
        }

        [Fact]
        public void BuildPayload_rejects_a_payload_row_with_a_null_key()
        {
            int count;
            // A payload row whose second key field is null aborts the build with TextEntry723.
            DataTable rows = Table("ssddt", new object[] { "K1", null, 1m, 1m, null });
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => ReportExporter.BuildPayloadFromThree(Table("sss").CreateDataReader(), Table("s").CreateDataReader(), rows.CreateDataReader(), DateTime.UtcNow, out count));
            Assert.Equal(TextTable.TextEntry723(), error.Message);
        }

        // ---------- ReportBuilder ----------

        [Fact]
        public void AllocatePairs_splits_by_weight_and_gives_remainder_to_largest_absolute_weight()
        {
            // weights 5,-7,5 over amount 3: 16.6667 - 23.3333 + 16.6667 = 10.0001, so row 1 absorbs -0.0001
            decimal[][] split = ReportBuilder.AllocatePairs(3m, 10m, 1m, new[] { 5m, -7m, 5m });
            Assert.Equal(new[] { 16.6667m, -23.3334m, 16.6667m }, split.Select(r => r[0]));
            // The second column scales the same weights by 1/3, so -7/3 gives -2.3333 and takes
            // the -0.0001 remainder as -2.3334.
            Assert.Equal(new[] { 1.6667m, -2.3334m, 1.6667m }, split.Select(r => r[1]));
            // ties keep the earliest row
            Assert.Equal(new[] { 3.3334m, 3.3333m, 3.3333m }, ReportBuilder.AllocatePairs(3m, 10m, 0m, new[] { 1m, 1m, 1m }).Select(r => r[0]));
        }

        [Fact]
        public void AllocateAmounts_adds_scaled_weights_and_keeps_the_total()
        {
            // weights sum 4.8, which rounds to outgo 5; each share 1.6 * 5 / 4.8 rounds to 1.6667
            decimal[] result = ReportBuilder.AllocateAmounts(10m, 5m, new[] { 1m, 1m, 3m }, new[] { 1.6m, 1.6m, 1.6m });
            // Each result is base plus share: 1+1.6667, 1+1.6667 and 3+1.6666. The shares 3 ×
            // 1.6667 sum to 5.0001, so one share drops to 1.6666 to keep the total at 10.
            Assert.Equal(new[] { 2.6667m, 2.6667m, 4.6666m }, result);
            Assert.Equal(10m, result.Sum());
        }

        [Theory]
        [InlineData("10", "1,2", "3.3333,6.6667")]
        [InlineData("1", "5,-7,5", "1.6667,-2.3334,1.6667")]   // remainder to the largest absolute weight
        [InlineData("0", "2,-2", "2,-2")]
        public void AllocateByWeight_splits_proportionally_preserving_the_sum(string total, string weights, string expected)
        {
            // 10 over weights 1 and 2 gives 3.3333 and 6.6667. A zero total with weights summing
            // to zero returns the weights unchanged, as the third case shows.
            Func<string, decimal[]> parse = s => s.Split(',').Select(x => decimal.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            decimal[] result = ReportBuilder.AllocateByWeight(decimal.Parse(total, CultureInfo.InvariantCulture), parse(weights));
            Assert.Equal(parse(expected), result);
            Assert.Equal(decimal.Parse(total, CultureInfo.InvariantCulture), result.Sum());
        }

        [Theory]
        [InlineData("pairs: weights do not sum to amount", "textentry581")]
        [InlineData("pairs: zero amount with outgo", "textentry581")]
        [InlineData("pairs: no rows", "textentry581")]
        [InlineData("amounts: length mismatch", "textentry582")]
        [InlineData("amounts: weights do not round to outgo", "textentry582")]
        [InlineData("amounts: base plus outgo not amount", "textentry583")]
        [InlineData("weight: zero weights with non-zero sum", "textentry584")]
        [InlineData("weight: no rows", "textentry584")]
        public void Allocators_reject_inconsistent_inputs(string rule, string message)
        {
            // Each rule makes one precondition fail. Weights 1+2 are not amount 4, outgo 1 comes
            // with a zero amount, or no rows are given. Lengths 1 and 2 differ, 1.4 rounds to 1
            // rather than outgo 2, base 1 plus outgo 2 is not 4, or weights 1 and -1 sum to zero
            // under total 5.
            Action call;
            switch (rule)
            {
                case "pairs: weights do not sum to amount": call = () => ReportBuilder.AllocatePairs(4m, 1m, 1m, new[] { 1m, 2m }); break;
                case "pairs: zero amount with outgo": call = () => ReportBuilder.AllocatePairs(0m, 0m, 1m, new[] { 1m, -1m }); break;
                case "pairs: no rows": call = () => ReportBuilder.AllocatePairs(0m, 0m, 0m, new decimal[0]); break;
                case "amounts: length mismatch": call = () => ReportBuilder.AllocateAmounts(2m, 1m, new[] { 1m }, new[] { 1m, 0m }); break;
                case "amounts: weights do not round to outgo": call = () => ReportBuilder.AllocateAmounts(3m, 2m, new[] { 1m }, new[] { 1.4m }); break;
                case "amounts: base plus outgo not amount": call = () => ReportBuilder.AllocateAmounts(4m, 2m, new[] { 1m }, new[] { 2m }); break;
                case "weight: zero weights with non-zero sum": call = () => ReportBuilder.AllocateByWeight(5m, new[] { 1m, -1m }); break;
                default: call = () => ReportBuilder.AllocateByWeight(0m, new decimal[0]); break;
            }
            // Failures raise ReportBuilder.ReportException, with one message per allocator and a
            // separate one for the base-plus-outgo rule.
            Assert.Equal(message, Assert.Throws<ReportBuilder.ReportException>(call).Message);
        }

        // 33 columns: 0 region, 1 period (10 chars), 2 group, 3 category, 4 code, 5 sub, 6 sub text,
        // 7 base, 8 alternate, 9-17 nine values, 18 ac, 19 end, 20 begin, 21 (=1), 22 inc, 23 part of inc,
        // 24 (=0), 25 chcBgn, 26 weight, 27 sr, 28-29 extras, 30 endChc, 31 hour, 32 chc.
        // Under the stand-in a missing hour reads as "textentry4", which fails the 0-23 check, so
        // only 33-column readers with an hour can be accepted.
        static DataTable ReportRows()
        {
            // Columns 0–6 and 31 are text and the rest are decimal. Two rows share the same header
            // and differ in base, alternate, column 12 and column 23.
            DataTable t = new DataTable();
            for (int i = 0; i < 33; i++) t.Columns.Add("c" + i, i < 7 || i == 31 ? typeof(string) : typeof(decimal));
            foreach (decimal[] n in new[] { new[] { 7m, 8m, 3m, 2m }, new[] { 1m, 8m, 5m, 3m } })
            {
                object[] row = new object[33];
                new object[] { "R1", "2024010100", "G1", "CAT", "C-1", "SUB", "Sub text", n[0], n[1] }.CopyTo(row, 0);
                // Of the nine value columns only column 12 is non-zero, 3 and 5, so type 0 rests
                // on it.
                for (int i = 9; i < 18; i++) row[i] = i == 12 ? n[2] : 0m;
                // Columns 18 to 32 get ac 10, end 4, begin 6, 1, inc 5, part 2 or 3 (summing to
                // inc 5), 0, chcBgn 2, weight 1, sr 0, extras 0, endChc 0, hour "13" and chc 7.
                new object[] { 10m, 4m, 6m, 1m, 5m, n[3], 0m, 2m, 1m, 0m, 0m, 0m, 0m, "13", 7m }.CopyTo(row, 18);
                t.Rows.Add(row);
            }
            return t;
        }
        /// <summary>
        /// A one-row report whose trailing numbers 1,0,10,4,6,7 must agree with the rows' header
        /// and split.
        /// </summary>
        const string Report = "{\"textentry6\":[[\"R1\",\"2024010100\",1,0,10,4,6,7]]}";

        [Fact]
        public void BuildReportFile_appends_group_and_hour_totals_to_the_report()
        {
            byte[] result = ReportBuilder.BuildReportFile(Encoding.UTF8.GetBytes(Report), ReportRows().CreateDataReader());

            // Type 0 is rebuilt from column 12 plus the chcBgn 2 split by weights 1,1: 4 and 6, summing to
            // ac 10; the report's end 4 / begin 6 and the hour detail [1,0,10,4,6,7] must match.
            string sub = "CAT" + TextTable.TextEntry557() + "SUB", head = J("R1") + Sep + J("2024010100") + Sep;
            string amounts4 = string.Concat(Enumerable.Repeat(Sep + J(TextTable.TextEntry579()), 4));
            // The expected file is Report with character 11 changed to "4" and its closing brace
            // dropped, followed by the appended code, sub, group, hour and hour-detail sections
            // and a new close.
            string expected = Report.Substring(0, 11) + "4" + Report.Substring(12, Report.Length - 13)
                + TextTable.TextEntry596() + "[[\"CAT\",\"C-1\"]]"
                + TextTable.TextEntry597() + "[[\"" + sub + "\",\"Sub text\",\"CAT\"]]"
                + TextTable.TextEntry598() + "[" + head + J("CAT") + Sep + J(sub) + amounts4 + "]]"
                + TextTable.TextEntry600() + TextTable.TextEntry497() + head + "13" + Sep + "1" + amounts4 + Sep + J(TextTable.TextEntry579()) + "]"
                + TextTable.TextEntry601() + TextTable.TextEntry497() + head + "13" + Sep + J("CAT") + Sep + J(sub) + amounts4 + "]]}";
            Assert.Equal(expected, Encoding.UTF8.GetString(result));
        }

        [Theory]
        [InlineData(21, "2", "textentry587")]           // column 21 must be 1
        [InlineData(31, "24", "textentry587")]          // hour must be 0-23
        [InlineData(18, "11", "textentry587")]          // header must repeat on every row of a group
        [InlineData(23, "4", "textentry586")]           // column 23 must sum to column 22
        [InlineData(9, null, "textentry578")]           // numeric columns must not be null
        [InlineData(12, "7", "textentry583")]           // no source of type-0 values rounds to ac
        [InlineData(-1, null, "textentry594")]          // report end total differs from the split
        public void BuildReportFile_rejects_inconsistent_rows(int column, string value, string message)
        {
            DataTable rows = ReportRows();
            string report = Report;
            // Column -1 changes the report's end total from 4 to 5. Any other column overwrites
            // row 1's cell, parsing decimals invariantly and storing DBNull for null, so exactly
            // one rule breaks.
            if (column < 0) report = report.Replace(",4,6,", ",5,6,");
            else rows.Rows[1][column] = value == null ? DBNull.Value : column < 7 || column == 31 ? (object)value : decimal.Parse(value, CultureInfo.InvariantCulture);
            ReportBuilder.ReportException error = Assert.Throws<ReportBuilder.ReportException>(() => ReportBuilder.BuildReportFile(Encoding.UTF8.GetBytes(report), rows.CreateDataReader()));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void BuildReportFile_reads_fractional_report_values_alike_in_a_comma_decimal_culture()
        {
            DataTable rows = ReportRows();
            // Column 32 and the report's last number are both 7.5, so a fractional value must be
            // parsed from the report text.
            foreach (DataRow row in rows.Rows) row[32] = 7.5m;
            byte[] report = Encoding.UTF8.GetBytes("{\"textentry6\":[[\"R1\",\"2024010100\",1,0,10,4,6,7.5]]}");
            // The thread culture is saved and restored in finally so de-DE, which uses a comma as
            // decimal separator, cannot leak into other cases on this thread.
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            byte[] invariant = ReportBuilder.BuildReportFile(report, rows.CreateDataReader());
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // Output under de-DE must equal the invariant-culture output byte for byte, so
                // report numbers are read the same way regardless of culture.
                Assert.Equal(invariant, ReportBuilder.BuildReportFile(report, rows.CreateDataReader()));
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }
    }
}
