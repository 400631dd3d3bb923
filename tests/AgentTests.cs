/*
 * xUnit tests for the agent's report text, its local report server, the sync orchestration, the
 * sync loop's retry timing, and the saved settings and checkpoints. Expected texts mostly come
 * from TextTable entries and are compared only as strings. Server tests set an environment
 * variable for one ReportServer on a freshly found port and restore it afterwards. Orchestration
 * and loop tests pass delegates that record each call, and tests that save or load files run
 * inside a DataScope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using App;
using Xunit;

namespace App.Reporting.Tests
{
    public class AgentTests
    {
        // ---- local report server ----

        private static int FreePort()
        {
            // Binding port 0 lets the system pick a free port, which is released again so the
            // ReportServer can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string Token(string variant)
        {
            // The token is entry 276 followed by the Base64 of the UTF-8 bytes of the variant with
            // "textentry7" appended, so different variants give different tokens.
            return TextTable.TextEntry276() + Convert.ToBase64String(Encoding.UTF8.GetBytes(variant + "textentry7"));
        }

        /// <summary>Sends one raw request (request line, headers, blank line) and reads until the server closes.</summary>
        private static string Ask(int port, string path, params string[] headers)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                // After 10 seconds without data the read fails with an IOException, which the
                // catch below also turns into an empty reply.
                client.ReceiveTimeout = 10000;
                NetworkStream stream = client.GetStream();
                // The request line starts with entry 273 and ends with HTTP/1.1; each header gets
                // its own CRLF, and a bare CRLF closes the header block with no body after it.
                byte[] request = Encoding.UTF8.GetBytes(TextTable.TextEntry273() + " " + path + " HTTP/1.1\r\n" + string.Concat(headers.Select(h => h + "\r\n")) + "\r\n");
                stream.Write(request, 0, request.Length);
                // A reset (the server closing with request bytes unread) also means no reply.
                try { using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd(); }
                catch (IOException) { return ""; }
            }
        }

        private static string TokenHeader(string variant)
        {
            return TextTable.TextEntry274() + ": " + Token(variant);
        }

        private static SyncSnapshot Snapshot()
        {
            SyncSnapshot snapshot = new SyncSnapshot();
            snapshot.Invoices.Add(new Invoice { SaleId = "1", ShopId = "s1", InvoiceNo = "INV-1", NetAmountPKR = 100 });
            snapshot.Invoices.Add(new Invoice { SaleId = "2", ShopId = "s2", InvoiceNo = "INV-2", CardPKR = 5 });
            snapshot.Shops.Add(new Shop { Id = "s1", Name = "North", Code = "N" });
            snapshot.Shops.Add(new Shop { Id = "s2", Name = "South", Code = "S" });
            return snapshot;
        }

        private static void WithServer(string pattern, Action<int> body)
        {
            // The previous value is restored in the finally block even when an assertion in the
            // body throws; a null saved value removes the variable again.
            string saved = Environment.GetEnvironmentVariable(TextTable.TextEntry260());
            Environment.SetEnvironmentVariable(TextTable.TextEntry260(), pattern);
            SyncSnapshot snapshot = Snapshot();
            int port = FreePort();
            // The server gets a factory returning the one snapshot built here, so every request
            // sees the same two invoices and two shops.
            ReportServer server = new ReportServer(port, () => snapshot);
            try
            {
                server.Start();
                body(port);
            }
            finally
            {
                server.Stop();
                Environment.SetEnvironmentVariable(TextTable.TextEntry260(), saved);
            }
        }

        private static int Count(string text, string part)
        {
            // Regex.Escape makes the part match literally, and non-overlapping matches are
            // counted.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void ReportTextHoldsOneEntryPerInvoiceAndShop()
        {
            string report = SyncExporter.BuildReportText(Snapshot());
            // Each marker appearing exactly twice, together with the Contains checks below, means
            // the two entries of each kind stand next to each other with only entry 36 between
            // them.
            Assert.Equal(2, Count(report, TextTable.TextEntry254()));
            Assert.Equal(2, Count(report, TextTable.TextEntry245()));
            Assert.Contains(TextTable.TextEntry245() + TextTable.TextEntry36() + TextTable.TextEntry245(), report);
            Assert.Contains(TextTable.TextEntry254() + TextTable.TextEntry36() + TextTable.TextEntry254(), report);
        }

        [Fact]
        public void ReportServerRejectsEveryRequestUnderTheStandInTable()
        {
            WithServer("textentry7", port =>
            {
                // A wrong token is refused with entry 281.
                Assert.Equal(TextTable.TextEntry281(), Ask(port, TextTable.TextEntry282(), TokenHeader("wrong")));
                // The right token (either variant) is refused too: the Host value defaults to
                // entry 4, which is not empty under the stand-in, and never equals entry 279/280 +
                // port; a Host header cannot help as Substring(7) keeps "ry275...".
                Assert.Equal(TextTable.TextEntry281(), Ask(port, TextTable.TextEntry282(), TokenHeader(TextTable.TextEntry277())));
                Assert.Equal(TextTable.TextEntry281(), Ask(port, "/", TokenHeader(TextTable.TextEntry278()), TextTable.TextEntry275() + ": textentry279" + port));
                // More than 8192 header characters close the connection without a reply.
                Assert.Equal("", Ask(port, "/", "X-Pad: " + new string('a', 5000), "X-Pad: " + new string('b', 5000), TokenHeader(TextTable.TextEntry277())));
            });
        }

        [Fact]
        public void ReportServerDoesNotListenWhenThePatternFailsTheCheck()
        {
            // With this pattern the test expects no listener, so connecting to the port is refused
            // with a SocketException.
            WithServer("no-match", port =>
            {
                using (TcpClient client = new TcpClient())
                    Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, port));
            });
        }

        // ---- orchestrated sync ----

        private static readonly DateTime Fixed = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        private static AgentConfig SyncableConfig()
        {
            // These settings pass CanSyncToCloud, as a test below checks; other tests change one
            // field at a time from here.
            return new AgentConfig { AccountRegistered = true, CustomerEmail = "owner@example.com", CloudToken = "token-1", CloudUrl = "https://cloud.example/", ServerInstance = "localhost", DatabaseName = "pos" };
        }

        private static Dictionary<string, object> WithReports(params string[] reports)
        {
            // The verify reply lists report names under entry 814.
            return new Dictionary<string, object> { { TextTable.TextEntry814(), reports } };
        }

        private static SyncStatus Run(AgentConfig config, Func<AgentConfig, Dictionary<string, object>> verify, Action<AgentConfig> provision, List<string> calls = null)
        {
            // Reusing a caller's list lets a test read the order of delegate calls across runs;
            // polling always succeeds and the access probe always answers "granted".
            calls = calls ?? new List<string>();
            SyncOrchestrator orchestrator = new SyncOrchestrator(
                c => { calls.Add("verify"); return verify(c); },
                c => { calls.Add("provision"); provision(c); },
                (c, log) => { calls.Add("poll"); return true; },
                c => { calls.Add("probe"); return "granted"; },
                () => Fixed);
            return orchestrator.RunSync(config, m => { }, s => { });
        }

        [Fact]
        public void RunSyncSucceedsWithAccessAndRecordsTheProbe()
        {
            // The reply lists entry 6 among another report name, and the extra name does not stop
            // the run.
            SyncStatus status = Run(SyncableConfig(), c => WithReports("other", TextTable.TextEntry6()), c => { });
            Assert.Equal(TextTable.TextEntry852(), status.State);
            Assert.Equal(TextTable.TextEntry855(), status.Phase);
            Assert.Equal(Fixed.ToString(TextTable.TextEntry296()), status.LastSyncUtc);
            Assert.Equal("granted", status.SqlAccessStatus);
            // A successful run schedules the next attempt after 300 seconds, against 60 after the
            // failure in the next test.
            Assert.Equal(300, status.NextAttemptSeconds);
            Assert.True(status.CloudVerified && status.SqlVerified);
        }

        [Fact]
        public void RunSyncNamesTheStepThatThrew()
        {
            // Provisioning throws here, so the message is entry 857, then entry 859, then the
            // exception's type name and message.
            SyncStatus sql = Run(SyncableConfig(), c => WithReports(TextTable.TextEntry6()), c => { throw new InvalidOperationException("no sql"); });
            Assert.Equal(TextTable.TextEntry294(), sql.State);
            Assert.Equal(60, sql.NextAttemptSeconds);
            Assert.Equal(TextTable.TextEntry857() + TextTable.TextEntry859() + "InvalidOperationException: no sql", sql.Message);

            // Here verification throws instead, giving the prefix entry 858 and leaving
            // CloudVerified false.
            SyncStatus cloud = Run(SyncableConfig(), c => { throw new TimeoutException("late"); }, c => { });
            Assert.Equal(TextTable.TextEntry294(), cloud.State);
            Assert.StartsWith(TextTable.TextEntry858() + TextTable.TextEntry859(), cloud.Message);
            Assert.False(cloud.CloudVerified);
        }

        [Fact]
        public void RunSyncStopsEarlyWithoutSettingsOrAccess()
        {
            List<string> calls = new List<string>();
            AgentConfig unregistered = SyncableConfig();
            unregistered.AccountRegistered = false;
            // Without registration the run ends with entry 838 before any delegate is called.
            SyncStatus status = Run(unregistered, c => WithReports(TextTable.TextEntry6()), c => { }, calls);
            Assert.Equal(TextTable.TextEntry838(), status.State);
            Assert.Empty(calls);

            // The same list is reused; since the first run added nothing, a verify reply without
            // entry 6 gives entry 840 after exactly one call.
            status = Run(SyncableConfig(), c => WithReports("something-else"), c => { }, calls);
            Assert.Equal(TextTable.TextEntry840(), status.State);
            Assert.Equal(new[] { "verify" }, calls);
        }

        // ---- sync loop backoff ----

        private static List<long> RunLoop(int calls, int pollMilliseconds, Func<int, OptionKind> cycle, List<string> log)
        {
            // Each entry is the elapsed milliseconds when the loop called the cycle; n is the
            // 1-based call number passed to cycle.
            List<long> times = new List<long>();
            Stopwatch clock = Stopwatch.StartNew();
            using (ManualResetEvent done = new ManualResetEvent(false))
            using (SyncLoop loop = new SyncLoop(() => new AgentConfig(), m => { lock (log) log.Add(m); }, (c, l) =>
            {
                int n;
                lock (times) { times.Add(clock.ElapsedMilliseconds); n = times.Count; }
                // Reaching the requested call count releases the wait below, and the 15-second
                // limit fails the test instead of hanging it.
                if (n == calls) done.Set();
                return cycle(n);
            }, pollMilliseconds))
            {
                loop.Start();
                Assert.True(done.WaitOne(15000));
            }
            // The copy is taken under the same lock the cycle delegate uses to add times.
            lock (times) return times.ToList();
        }

        [Fact]
        public void RetryResultsBackOffOneThenTwoSeconds()
        {
            List<long> times = RunLoop(3, 20, n => OptionKind.Retry, new List<string>());
            // The 50 ms margins under one and two seconds allow for timer resolution; the 20 ms
            // poll interval shows that the waits come from the retry backoff, not the poll.
            Assert.True(times[1] - times[0] >= 950, "first wait " + (times[1] - times[0]));
            Assert.True(times[2] - times[1] >= 1950, "second wait " + (times[2] - times[1]));
        }

        [Fact]
        public void ThrowingCycleIsLoggedAndRetriedAfterOneSecond()
        {
            List<string> log = new List<string>();
            // Only the first call throws, so the second call, about a second later, ends the run.
            List<long> times = RunLoop(2, 20, n => { if (n == 1) throw new InvalidOperationException(); return OptionKind.Active; }, log);
            Assert.Contains(TextTable.TextEntry886(), log);
            Assert.True(times[1] - times[0] >= 950, "wait " + (times[1] - times[0]));
        }

        [Fact]
        public void ActiveResultWaitsThePollInterval()
        {
            List<long> times = RunLoop(2, 300, n => OptionKind.Active, new List<string>());
            // A 300 ms poll interval is expected between Active results, with 10 ms allowed for
            // timer resolution.
            Assert.True(times[1] - times[0] >= 290, "wait " + (times[1] - times[0]));
        }

        // ---- settings and state ----

        [Fact]
        public void ConfigSaveLoadRoundTripsEveryKindOfProperty()
        {
            using (new DataScope())
            {
                // The values include a backslash, a double quote and an accented character, so
                // escaping and UTF-8 encoding are exercised along with every property type.
                AgentConfig saved = new AgentConfig { ServerInstance = "srv\\pos", DatabaseName = "db", SqlUsername = "u", SqlPassword = "p\"w", CloudToken = "t", CloudUrl = "https://c.example/", CustomerEmail = "e@x", CustomerName = "Shop \u00e9", AccountRegistered = true, UseWindowsAuth = false, TrustServerCertificate = true, AllowOwnerSql = true, BackupEnabled = true, EnableLocalServer = false, PollIntervalSeconds = 600, LocalPort = 4000, BatchSize = 7, MaxQueueFiles = 9, RequestedReports = new[] { "a", "b" } };
                saved.Save();
                saved.BatchSize = 8;
                saved.Save(); // replaces the existing file
                AgentConfig loaded = AgentConfig.Load();
                Assert.True(SyncSupport.AreEquivalent(saved, loaded));
                Assert.Equal(new[] { "a", "b" }, loaded.RequestedReports);
                // BatchSize 8 shows that the second Save replaced the first file.
                Assert.Equal(8, loaded.BatchSize);
            }
        }

        [Fact]
        public void ConfigLoadWithoutFileGivesDefaults()
        {
            using (new DataScope())
            {
                AgentConfig config = AgentConfig.Load();
                Assert.Equal(TextTable.TextEntry5(), config.CloudUrl);
                Assert.True(config.UseWindowsAuth && config.EnableLocalServer && !config.AccountRegistered);
                // The defaults checked are a 300-second poll, port 3100, batch size 500 and 1000
                // queue files.
                Assert.Equal(new[] { 300, 3100, 500, 1000 }, new[] { config.PollIntervalSeconds, config.LocalPort, config.BatchSize, config.MaxQueueFiles });
            }
        }

        [Fact]
        public void CanSyncToCloudNeedsRegistrationTokenAndHttps()
        {
            Assert.True(SyncableConfig().CanSyncToCloud());
            AgentConfig unregistered = SyncableConfig(); unregistered.AccountRegistered = false;
            // A token of only whitespace counts as missing.
            AgentConfig noToken = SyncableConfig(); noToken.CloudToken = " ";
            AgentConfig noEmail = SyncableConfig(); noEmail.CustomerEmail = "";
            AgentConfig http = SyncableConfig(); http.CloudUrl = "http://cloud.example/";
            Assert.False(unregistered.CanSyncToCloud());
            Assert.False(noToken.CanSyncToCloud());
            Assert.False(noEmail.CanSyncToCloud());
            Assert.False(http.CanSyncToCloud());
        }

        [Theory]
        [InlineData("https://cloud.example/api/", true)]
        [InlineData("http://cloud.example/", false)]
        [InlineData("/relative/path", false)]
        [InlineData("not a url", false)]
        [InlineData(null, false)]
        public void TryParseHttpsUrlAcceptsOnlyAbsoluteHttps(string text, bool expected)
        {
            Uri url;
            Assert.Equal(expected, AgentConfig.TryParseHttpsUrl(text, out url));
            // For the accepted case the parsed Uri prints back exactly as given.
            if (expected) Assert.Equal(text, url.ToString());
        }

        [Theory]
        [InlineData(10, 300)]
        [InlineData(450, 450)]
        [InlineData(5000, 900)]
        public void ClampPollSecondsKeepsTheRange(int seconds, int expected)
        {
            // Values below 300 rise to 300, values above 900 fall to 900, and values inside the
            // range stay as they are.
            Assert.Equal(expected, AgentConfig.ClampPollSeconds(seconds));
        }

        [Fact]
        public void MissingSettingMessageNamesServerOrCredentials()
        {
            // With only a server set, the message is empty.
            Assert.Equal("", new AgentConfig { ServerInstance = "srv" }.GetMissingSettingMessage());
            string noServer = new AgentConfig { ServerInstance = " " }.GetMissingSettingMessage();
            string noUser = new AgentConfig { ServerInstance = "srv", UseWindowsAuth = false, SqlPassword = "p" }.GetMissingSettingMessage();
            string noPassword = new AgentConfig { ServerInstance = "srv", UseWindowsAuth = false, SqlUsername = "u" }.GetMissingSettingMessage();
            Assert.NotEqual("", noServer);
            Assert.NotEqual("", noUser);
            // A missing username and a missing password give the same message, which differs from
            // the one for a missing server.
            Assert.Equal(noUser, noPassword);
            Assert.NotEqual(noServer, noUser);
            Assert.Equal("", new AgentConfig { ServerInstance = "srv", UseWindowsAuth = false, SqlUsername = "u", SqlPassword = "p" }.GetMissingSettingMessage());
        }

        [Fact]
        public void CheckpointSaveLoadRoundTripsAllCursors()
        {
            using (new DataScope())
            {
                // With no saved checkpoint the cursors start at 0.
                Assert.Equal(0, SyncCheckpoint.Load().LastInvoiceId);
                // 8000000000 exceeds the int range, so the round trip shows that the invoice
                // cursor is kept as a 64-bit value.
                new SyncCheckpoint { LastSaleId = 1, LastProductItemId = 2, LastProductPriceId = 3, LastProductId = 4, LastInventoryId = 5, LastLineItemId = 6, LastTenderSaleId = 7, LastInvoiceId = 8000000000L }.Save();
                SyncCheckpoint c = SyncCheckpoint.Load();
                Assert.Equal(new[] { 1L, 2, 3, 4, 5, 6, 7, 8000000000L }, new[] { c.LastSaleId, c.LastProductItemId, c.LastProductPriceId, c.LastProductId, c.LastInventoryId, c.LastLineItemId, c.LastTenderSaleId, c.LastInvoiceId });
            }
        }

        [Fact]
        public void ApplyIfChangedWakesWhenEquivalentAndRestartsOtherwise()
        {
            AgentConfig active = SyncableConfig();
            AgentConfig same = SyncableConfig();
            AgentConfig changed = SyncableConfig(); changed.LocalPort = 3200;
            Assert.True(SyncSupport.AreEquivalent(active, same));
            Assert.False(SyncSupport.AreEquivalent(active, changed));

            int restarts = 0, wakes = 0;
            // Equivalent settings only call the wake delegate and return false; settings that
            // differ call restart instead and return true, leaving wakes at 1.
            Assert.False(SyncSupport.ApplyIfChanged(active, same, () => restarts++, () => { wakes++; return false; }));
            Assert.Equal(new[] { 0, 1 }, new[] { restarts, wakes });
            Assert.True(SyncSupport.ApplyIfChanged(active, changed, () => restarts++, () => { wakes++; return false; }));
            Assert.Equal(new[] { 1, 1 }, new[] { restarts, wakes });
        }

        [Theory]
        [InlineData(0, -1, -60, true)]     // written a minute ago by this process
        [InlineData(1, -1, -60, false)]    // another process id
        [InlineData(0, -21, -60, false)]   // older than 20 minutes
        [InlineData(0, 2, -60, false)]     // more than a minute in the future
        [InlineData(0, -10, -5, false)]    // before the process started
        public void IsStatusFreshChecksProcessAndTimeWindow(int pidOffset, int updatedMinutes, int startedMinutes, bool expected)
        {
            DateTime now = new DateTime(2024, 5, 6, 12, 0, 0, DateTimeKind.Utc);
            // UpdatedAtUtc is written in the round-trip "o" format; with now at 12:00 and process
            // id 42, the first row has it at 11:59 after a start at 11:00 and counts as fresh.
            SyncStatus status = new SyncStatus { ProcessId = 42 + pidOffset, UpdatedAtUtc = now.AddMinutes(updatedMinutes).ToString("o") };
            Assert.Equal(expected, SyncSupport.IsStatusFresh(status, 42, now.AddMinutes(startedMinutes), now));
        }

        [Fact]
        public void ParsePhaseRecognisesOnlyKnownMarkers()
        {
            Assert.Null(SyncOrchestrator.ParsePhase(null));
            // A known marker after the entry 860 prefix comes back unchanged and an unknown one
            // gives null, while entry 869 at the start of a line maps to entry 870 whatever
            // follows.
            Assert.Equal(TextTable.TextEntry861(), SyncOrchestrator.ParsePhase(TextTable.TextEntry860() + TextTable.TextEntry861()));
            Assert.Equal(TextTable.TextEntry868(), SyncOrchestrator.ParsePhase(TextTable.TextEntry860() + TextTable.TextEntry868()));
            Assert.Null(SyncOrchestrator.ParsePhase(TextTable.TextEntry860() + "unknown"));
            Assert.Equal(TextTable.TextEntry870(), SyncOrchestrator.ParsePhase(TextTable.TextEntry869() + " 12 rows"));
            Assert.Equal(TextTable.TextEntry872(), SyncOrchestrator.ParsePhase(TextTable.TextEntry871()));
            Assert.Null(SyncOrchestrator.ParsePhase("plain log line"));
        }
    }
}
