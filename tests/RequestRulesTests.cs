/*
 * Tests three static components with xUnit: LicenseSync request validation, QueryService handling
 * of query text and statuses, and DatabaseInspector schema and storage checks. Two helpers build a
 * baseline input, a request dictionary and a full schema derived from DatabaseInspector.Rules, and
 * each case changes one part of it before asserting. Keys and names come from TextTable accessors,
 * so the tests use the same names as the code under test. No state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using Xunit;

namespace App.Reporting.Tests
{
    public class RequestRulesTests
    {
        // ---------- LicenseSync.ValidateRequest ----------

        // Passes every rule up to the rate-pattern check. That check needs each rate text to match
        // the placeholder pattern "textentry932" while also parsing with NumberStyles.None, which no
        // text can do under the stand-in, so no request is accepted and only rejections are testable.
        static Dictionary<string, object> Request()
        {
            // A new dictionary with fresh Guid strings is built on every call, so a case that
            // mutates it cannot affect any other case. The pricing fields sit in a nested
            // dictionary under the TextEntry925 key.
            return new Dictionary<string, object> {
                { TextTable.TextEntry925(), new Dictionary<string, object> {
                    { TextTable.TextEntry912(), "Plan" }, { TextTable.TextEntry139(), TextTable.TextEntry909() },
                    { TextTable.TextEntry910(), "5" }, { TextTable.TextEntry930(), "1" }, { TextTable.TextEntry931(), "2" } } },
                { TextTable.TextEntry926(), Guid.NewGuid().ToString() },
                { TextTable.TextEntry927(), Guid.NewGuid().ToString() },
                { TextTable.TextEntry928(), Guid.NewGuid().ToString() },
                { TextTable.TextEntry929(), "name" },
                { TextTable.TextEntry933(), TextTable.TextEntry934() } };
        }

        // Only the two rules met before the pattern check can be told apart: every later rule
        // would reject the request at the pattern check anyway.
        [Theory]
        [InlineData("rates fail the placeholder pattern")]   // without this rule the request would be accepted
        [InlineData("pricing not an object")]
        public void ValidateRequest_rejects(string mutation)
        {
            Dictionary<string, object> request = Request();
            // The first data row applies no mutation, so it checks the unmodified request. The
            // second replaces the nested pricing dictionary with a plain string.
            if (mutation == "pricing not an object") request[TextTable.TextEntry925()] = "x";
            Assert.False(LicenseSync.ValidateRequest(request));
        }

        // ---------- QueryService ----------

        [Theory]
        [InlineData("a--x /* y\nb", "a \nb")]
        [InlineData("a/* x /* y */ z */b", "a b")]
        [InlineData("x 'it''s -- no' y", "x textentry1115 y")]
        [InlineData("[col]]1] \"q\"\"w\" ", "textentry1114 textentry1114 ")]
        [InlineData("a-b/c*d/", "a-b/c*d/")]
        public void StripComments_blanks_comments_and_collapses_literals(string query, string expected)
        {
            // In the first row the line comment is replaced by a space up to the newline, and the
            // newline is kept. The second row shows that block comments nest: the whole outer
            // comment becomes one space. Doubled quote characters are escapes inside a literal.
            // Single-quoted text collapses to one token, and bracketed or double-quoted
            // identifiers collapse to another. A lone '-', '/' or '*' is left alone.
            Assert.Equal(expected, QueryService.StripComments(query));
        }

        [Theory]
        [InlineData("select /* a /* b */", "textentry1112")]
        [InlineData("select 'it''", "textentry1113")]
        [InlineData("select [x", "textentry1113")]
        public void StripComments_rejects_unterminated_text(string query, string message)
        {
            Assert.Equal(message, Assert.Throws<FormatException>(() => QueryService.StripComments(query)).Message);
        }

        [Fact]
        public void DescribeBlockedKeyword_refuses_blank_oversized_or_unreadable_queries()
        {
            // Whitespace-only text and text longer than 20000 characters get the TextEntry1116
            // message. Exactly 20000 characters is still accepted and returns null, meaning no
            // keyword was found. An unclosed double quote produces the TextEntry1113 text as a
            // return value rather than an exception.
            Assert.Equal(TextTable.TextEntry1116(), QueryService.DescribeBlockedKeyword(" \t\n"));
            Assert.Equal(TextTable.TextEntry1116(), QueryService.DescribeBlockedKeyword(new string('x', 20001)));
            Assert.Null(QueryService.DescribeBlockedKeyword(new string('x', 20000)));
            Assert.Equal(TextTable.TextEntry1113(), QueryService.DescribeBlockedKeyword("select \"open"));
        }

        [Theory]
        [InlineData("select 1; TextEntry1148 x", "TEXTENTRY1148")]
        [InlineData("select 'textentry1148'", null)]
        [InlineData("select [textentry1148] from t", null)]
        [InlineData("select 1 -- textentry1148", null)]
        [InlineData("select 1 /* textentry1148 */", null)]
        public void DescribeBlockedKeyword_blocks_the_keyword_only_outside_literals_and_comments(string query, string match)
        {
            // The keyword matches regardless of case and is reported in upper case, between
            // TextEntry1117 and TextEntry1118. It is not reported when it appears only inside a
            // literal, a bracketed name or a comment.
            Assert.Equal(match == null ? null : TextTable.TextEntry1117() + match + TextTable.TextEntry1118(), QueryService.DescribeBlockedKeyword(query));
        }

        [Theory]
        [InlineData("textentry1119", true)]
        [InlineData("textentry344", true)]
        [InlineData("TEXTENTRY344", false)]
        [InlineData("textentry851", false)]
        [InlineData(null, false)]
        public void IsAcceptedStatus_accepts_only_the_two_statuses(string status, bool accepted)
        {
            // The match is case-sensitive, so the upper-case form is refused. Null returns false
            // rather than throwing.
            Assert.Equal(accepted, QueryService.IsAcceptedStatus(status));
        }

        // ---------- DatabaseInspector ----------

        // Every rule's table, with the union of the columns all groups expect.
        static Dictionary<string, HashSet<string>> Schema()
        {
            // Several rules can share a table name, so their column sets are merged. The result is
            // a schema in which every table and column that any rule expects is present.
            Dictionary<string, HashSet<string>> tables = new Dictionary<string, HashSet<string>>();
            foreach (DatabaseInspector.TableRule rule in DatabaseInspector.Rules)
            {
                if (!tables.ContainsKey(rule.Name)) tables[rule.Name] = new HashSet<string>();
                tables[rule.Name].UnionWith(rule.Columns);
            }
            return tables;
        }

        static string Show(Dictionary<string, object> entry)
        {
            // Flattens one report entry into "name|status|[..]|[..]|[..]|[..]" so that a whole
            // entry can be compared as a single string. The four list fields are read as string
            // arrays.
            return string.Join("|", new[] { TextTable.TextEntry1211(), TextTable.TextEntry678() }.Select(k => (string)entry[k]))
                + "|" + string.Join("|", new[] { TextTable.TextEntry1212(), TextTable.TextEntry1213(), TextTable.TextEntry1214(), TextTable.TextEntry1215() }
                    .Select(k => "[" + string.Join(",", (string[])entry[k]) + "]"));
        }

        [Theory]
        [InlineData("none", "textentry6|textentry744|[]|[]|[]|[]", "textentry315|textentry744|[]|[]|[]|[]")]
        [InlineData("drop table 202 and empty 212", "textentry6|textentry622|[textentry202textentry570textentry1240textentry1209]|[]|[textentry212]|[]", "textentry315|textentry744|[]|[]|[]|[]")]
        [InlineData("drop column 181.172", "textentry6|textentry744|[]|[]|[]|[]", "textentry315|textentry622|[]|[textentry181textentry112textentry172]|[]|[]")]
        [InlineData("empty 198", "textentry6|textentry744|[]|[]|[]|[]", "textentry315|textentry1210|[]|[]|[textentry198]|[]")]
        [InlineData("drop advisory 225 and column 1251.1252", "textentry6|textentry744|[]|[]|[]|[]", "textentry315|textentry744|[]|[]|[]|[textentry1251textentry112textentry1252,textentry225textentry570textentry1256textentry1209]")]
        public void BuildRuleReports_sets_one_status_per_group(string change, string first, string second)
        {
            // The baseline has every table present, with all its columns and with data. Each case
            // removes or empties something, and the expected result is exactly two group entries,
            // in order.
            Dictionary<string, HashSet<string>> tables = Schema();
            HashSet<string> populated = new HashSet<string>(tables.Keys);
            switch (change)
            {
                // The missing table and the empty table both appear in the same group, and the
                // status becomes TextEntry622, the same status a missing column gives.
                case "drop table 202 and empty 212": tables.Remove(TextTable.TextEntry202()); populated.Remove(TextTable.TextEntry212()); break;
                case "drop column 181.172": tables[TextTable.TextEntry181()].Remove(TextTable.TextEntry172()); break;
                case "empty 198": populated.Remove(TextTable.TextEntry198()); break;
                case "drop advisory 225 and column 1251.1252":
                    // Only non-advisory tables are left populated, and the expected empty list
                    // stays blank. The advisory findings go into the fourth list and leave the
                    // status at TextEntry744.
                    tables.Remove(TextTable.TextEntry225()); tables[TextTable.TextEntry1251()].Remove(TextTable.TextEntry1252()); populated.Clear();
                    populated.UnionWith(DatabaseInspector.Rules.Where(r => !r.IsAdvisory).Select(r => r.Name)); break;
            }
            Assert.Equal(new[] { first, second }, DatabaseInspector.BuildRuleReports(tables, populated).Select(Show));
        }

        [Fact]
        public void CountRequiredTables_counts_required_names_with_the_collection_comparer()
        {
            // Only three of the five names count, so unknown names such as "other" are ignored and
            // one of the four TextTable names is not counted either.
            Assert.Equal(3, DatabaseInspector.CountRequiredTables(new[] { TextTable.TextEntry202(), TextTable.TextEntry198(), TextTable.TextEntry167(), TextTable.TextEntry190(), "other" }));
            // The set's own case-insensitive comparer is used, so the upper-case name matches.
            Assert.Equal(1, DatabaseInspector.CountRequiredTables(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TEXTENTRY181" }));
            // The distinct names of all rules give six required tables.
            Assert.Equal(6, DatabaseInspector.CountRequiredTables(DatabaseInspector.Rules.Select(r => r.Name).Distinct().ToArray()));
        }

        [Theory]
        [InlineData(0L, 10L, "textentry635")]
        [InlineData(1000L, 199L, "textentry1216")]
        [InlineData(1000L, 200L, "textentry1217")]
        [InlineData(1000L, 800L, "textentry652")]
        public void ClassifyUsage_bands_available_share_of_allocation(long allocated, long available, string expected)
        {
            // A zero allocation gets its own band whatever value is available. With 1000
            // allocated, 199 and 200 available fall in different bands, so 200 is the first value
            // in the TextEntry1217 band.
            Assert.Equal(expected, DatabaseInspector.ClassifyUsage(allocated, available));
        }
    }
}
