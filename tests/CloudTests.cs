/*
 * Checks the agent's cloud-facing code against a local CloudStand: the offline payload queue, the
 * JSON client, the proof retry helper, the licence check, the cloud-driven background jobs, the
 * update check and two console modes. Each case opens a DataScope, which SaveConfig uses to write
 * settings pointing at the stand's Url. It then calls the code under check and asserts on return
 * values, files on disk and the requests recorded per path. The stand's Reply sets the status and
 * body served for a path, and Requests returns the recorded request texts. Those texts put a
 * bare-newline header block before a blank line and the body, which Body depends on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using App;
using Xunit;

namespace App.Reporting.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// Returns everything after the first "\n\n" in a recorded request, which is its body. If
        /// the text had no blank line, IndexOf would give -1 and the result would be the text minus
        /// its first character, so it suits only recorded requests.
        /// </summary>
        private static string Body(string request)
        {
            return request.Substring(request.IndexOf("\n\n", StringComparison.Ordinal) + 2);
        }

        /// <summary>
        /// Builds the path the queue uses for one payload id: the queue folder, then the TextTable
        /// prefix, the id and the TextTable suffix. This lets assertions reach a file directly.
        /// </summary>
        private static string QueueFile(string id)
        {
            return Path.Combine(PendingQueue.GetQueueFolder(), TextTable.TextEntry464() + id + TextTable.TextEntry92());
        }

        // ---- offline queue ----

        [Fact]
        public void EnqueueStoresProtectedFilesUpToTheCap()
        {
            // The last argument of EnqueuePayload is the cap on queued files. Two payloads at cap
            // 2 fill the queue exactly, and the third must be refused.
            using (DataScope data = new DataScope())
            {
                AgentConfig config = data.SaveConfig("https://localhost:1/");
                Assert.True(PendingQueue.EnqueuePayload("a", "{\"sale\":\"first-payload\"}", 2));
                Assert.True(PendingQueue.EnqueuePayload("b", "{\"sale\":\"second-payload\"}", 2));
                // Unprotecting the stored bytes with the "pending-queue" purpose yields the JSON
                // payload again. The next two asserts show the raw file bytes never hold the
                // payload text, so files are stored protected.
                Assert.Contains("first-payload", Encoding.UTF8.GetString(SecurityHelpers.Unprotect(File.ReadAllBytes(QueueFile("a")), "pending-queue")));
                Assert.DoesNotContain("first-payload", Encoding.UTF8.GetString(File.ReadAllBytes(QueueFile("a"))));
                Assert.DoesNotContain("second-payload", Encoding.UTF8.GetString(File.ReadAllBytes(QueueFile("b"))));
                Assert.Equal(2, PendingQueue.CountPending(config));

                // With two files already queued at cap 2, the third enqueue returns false and
                // leaves no file behind. The folder count of 2 shows nothing else was written.
                Assert.False(PendingQueue.EnqueuePayload("c", "third", 2));
                Assert.False(File.Exists(QueueFile("c")));
                Assert.Equal(2, Directory.GetFiles(PendingQueue.GetQueueFolder()).Length);
            }
        }

        [Fact]
        public void FlushQueueSendsEachPayloadAndEmptiesTheQueue()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                PendingQueue.EnqueuePayload("a", "{\"n\":1}", 10);
                PendingQueue.EnqueuePayload("b", "{\"n\":2}", 10);
                // FlushQueue returns how many payloads were delivered, here 2, and a delivered
                // payload's file is removed, so the folder ends empty.
                Assert.Equal(2, PendingQueue.FlushQueue(cloud.Url, "textentry7-token", m => { }));
                Assert.Empty(Directory.GetFiles(PendingQueue.GetQueueFolder()));

                string[] requests = cloud.Requests(TextTable.TextEntry99());
                Assert.Equal(2, requests.Length);
                // Every queued send is checked for its request line (method, space, slash and
                // queue path, then newline) and for the token header built from TextEntry102,
                // TextEntry103 and the token.
                Assert.All(requests, r => Assert.StartsWith(TextTable.TextEntry100() + " /" + TextTable.TextEntry99() + "\n", r));
                Assert.All(requests, r => Assert.Contains("\n" + TextTable.TextEntry102() + ": " + TextTable.TextEntry103() + "textentry7-token\n", r));
                // The bodies are sorted before comparing because this case does not pin the order
                // in which queue files are sent.
                Assert.Equal(new[] { "{\"n\":1}", "{\"n\":2}" }, requests.Select(Body).OrderBy(b => b));
            }
        }

        [Fact]
        public void FlushQueueKeepsEverythingWhenTheCloudFails()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                // A 500 reply for the queue path makes every send fail.
                cloud.Reply(TextTable.TextEntry99(), 500, "{}");
                PendingQueue.EnqueuePayload("a", "{\"n\":1}", 10);
                PendingQueue.EnqueuePayload("b", "{\"n\":2}", 10);
                List<string> log = new List<string>();
                // With the failure, FlushQueue reports 0 sent and both files stay on disk.
                Assert.Equal(0, PendingQueue.FlushQueue(cloud.Url, "textentry7-token", log.Add));
                Assert.True(File.Exists(QueueFile("a")) && File.Exists(QueueFile("b")));
                // Only one request reaches the stand although two payloads were queued, so the
                // flush stops at the first failure instead of trying the rest.
                Assert.Single(cloud.Requests(TextTable.TextEntry99()));
                // Exactly one log line is written, naming the status code 500 after the
                // TextEntry104 text.
                Assert.Equal("Queued payloads wait for the next run: " + TextTable.TextEntry104() + "500", Assert.Single(log));
            }
        }

        // ---- cloud client ----

        [Fact]
        public void PostJsonSendsTokenAndBodyAndParsesTheReply()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                data.SaveConfig(cloud.Url);
                cloud.Reply(TextTable.TextEntry448(), 200, "{\"a\":1,\"b\":\"two\"}");
                Dictionary<string, object> reply;
                string error;
                int status;
                // On a 200 reply PostJson returns true, leaves error as an empty string and parses
                // the JSON body. The number 1 compares equal to a boxed int, so whole JSON numbers
                // come back as int.
                Assert.True(ApiClient.PostJson(TextTable.TextEntry448(), "token-1", new EmailOnly<string>("owner@example.com"), out reply, out error, out status));
                Assert.Equal(200, status);
                Assert.Equal("", error);
                Assert.Equal(1, reply["a"]);
                Assert.Equal("two", reply["b"]);

                string request = Assert.Single(cloud.Requests(TextTable.TextEntry448()));
                Assert.StartsWith("POST /" + TextTable.TextEntry448() + "\n", request);
                Assert.Contains("\n" + TextTable.TextEntry102() + ": " + TextTable.TextEntry103() + "token-1\n", request);
                // EmailOnly serializes to a single "email" property. The request line and token
                // header are checked the same way as for queued sends.
                Assert.Equal("{\"email\":\"owner@example.com\"}", Body(request));
            }
        }

        [Fact]
        public void PostJsonRefusesANonHttpsBaseWithoutSending()
        {
            using (DataScope data = new DataScope())
            {
                // Port 0 lets the OS pick a free loopback port, so the http URL points at a real
                // listener. Pending staying false afterwards proves PostJson never opened a
                // connection.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                try
                {
                    data.SaveConfig("http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
                    Dictionary<string, object> reply;
                    string error;
                    int status;
                    // A non-https base makes PostJson fail before sending. It reports status 0,
                    // the settings message and an empty reply dictionary.
                    Assert.False(ApiClient.PostJson(TextTable.TextEntry448(), "token-1", new EmailOnly<string>("owner@example.com"), out reply, out error, out status));
                    Assert.Equal(0, status);
                    Assert.Equal("The cloud URL in the settings is not an absolute https address.", error);
                    Assert.Empty(reply);
                    Assert.False(listener.Pending());
                }
                finally { listener.Stop(); }
            }
        }

        [Fact]
        public void PostJsonReportsAConflictStatus()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                data.SaveConfig(cloud.Url);
                cloud.Reply(TextTable.TextEntry448(), 409, "{\"error\":\"exists\"}");
                Dictionary<string, object> reply;
                string error;
                int status;
                // An empty token is passed here. The last assert shows no token header is sent at
                // all in that case.
                Assert.False(ApiClient.PostJson(TextTable.TextEntry448(), "", new EmailOnly<string>("owner@example.com"), out reply, out error, out status));
                Assert.Equal(409, status);
                // A 409 makes PostJson return false with the mapped HTTP message, while the reply
                // body is still parsed so callers can read its "error" field.
                Assert.Equal(CloudExporter.HttpErrorMessage(409), error);
                Assert.Equal("exists", reply["error"]);
                Assert.DoesNotContain("\n" + TextTable.TextEntry102() + ":", Assert.Single(cloud.Requests(TextTable.TextEntry448())));
            }
        }

        /// <summary>A fake sender answering from a list, recording the proof of each call.</summary>
        private static RetryHelper.RequestSender Sender(List<string> proofs, params Tuple<bool, int, Dictionary<string, object>>[] replies)
        {
            // The call number is proofs.Count, so call n answers with replies[n]. A call beyond
            // the list throws IndexOutOfRangeException, which shows an unexpected extra send.
            // Success gives an empty error; failure gives "failed " plus the status.
            return (string proof, out Dictionary<string, object> result, out string error, out int statusCode) =>
            {
                Tuple<bool, int, Dictionary<string, object>> reply = replies[proofs.Count];
                proofs.Add(proof);
                result = reply.Item3;
                error = reply.Item1 ? "" : "failed " + reply.Item2;
                statusCode = reply.Item2;
                return reply.Item1;
            };
        }

        /// <summary>
        /// A successful reply whose only entry is EmailProofRequiredKey set to true. This is the
        /// answer that makes TryRetryWithCode ask for a code and resend.
        /// </summary>
        private static Dictionary<string, object> AsksProof()
        {
            return new Dictionary<string, object> { { RetryHelper.EmailProofRequiredKey, true } };
        }

        [Fact]
        public void RetryWithCodeResendsWithTheRequestedProof()
        {
            List<string> proofs = new List<string>();
            Dictionary<string, object> done = new Dictionary<string, object> { { "token", "t" } };
            Dictionary<string, object> response;
            string error;
            bool conflict;
            // The first send carries a null proof and is answered with AsksProof. The code
            // provider returns "123456", and the second send with that proof returns done. The
            // helper hands back that same dictionary instance and no conflict.
            Assert.True(RetryHelper.TryRetryWithCode(Sender(proofs, Tuple.Create(true, 200, AsksProof()), Tuple.Create(true, 200, done)), () => "123456", out response, out error, out conflict));
            Assert.Equal(new[] { null, "123456" }, proofs);
            Assert.Same(done, response);
            Assert.False(conflict);
        }

        [Fact]
        public void RetryWithCodeStopsWhenNoProofIsGiven()
        {
            List<string> proofs = new List<string>();
            Dictionary<string, object> response;
            string error;
            bool conflict;
            // When the code provider returns null, the helper stops after the single first send
            // and fails with the not-verified message instead of resending.
            Assert.False(RetryHelper.TryRetryWithCode(Sender(proofs, Tuple.Create(true, 200, AsksProof())), () => null, out response, out error, out conflict));
            Assert.Equal(new string[] { null }, proofs);
            Assert.Equal("The e-mail address was not verified.", error);
            Assert.False(conflict);
        }

        [Fact]
        public void RetryWithCodeFlagsAConflictOnlyFor409()
        {
            List<string> proofs = new List<string>();
            Dictionary<string, object> response;
            string error;
            bool conflict;
            // The provider throws if it is called, so a passing run proves a failed 409 send never
            // asks for a code. The conflict flag is set and the sender's own error text is passed
            // through.
            Assert.False(RetryHelper.TryRetryWithCode(Sender(proofs, Tuple.Create(false, 409, new Dictionary<string, object>())), () => { throw new InvalidOperationException("not asked"); }, out response, out error, out conflict));
            Assert.True(conflict);
            Assert.Equal("failed 409", error);
            // A 500 failure also returns false but leaves conflict unset, so only 409 counts as a
            // conflict.
            Assert.False(RetryHelper.TryRetryWithCode(Sender(new List<string>(), Tuple.Create(false, 500, new Dictionary<string, object>())), () => null, out response, out error, out conflict));
            Assert.False(conflict);
        }

        [Fact]
        public void RegistrationAsTheFormsSendItReportsAnExistingAccount()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                data.SaveConfig(cloud.Url, registered: false);
                cloud.Reply(TextTable.TextEntry1453(), 409, "{}");
                bool asked = false;
                Dictionary<string, object> response;
                string error;
                bool conflict;
                // The sender wraps PostJson with RegistrationData and the current proof. The stand
                // answers 409, so the provider is never asked and asked stays false.
                bool ok = RetryHelper.TryRetryWithCode(
                    (string proof, out Dictionary<string, object> result, out string err, out int status) =>
                        ApiClient.PostJson(TextTable.TextEntry1453(), TextTable.TextEntry4(), new RegistrationData<string, string, string, string, string[], string>("owner@example.com", "Shop", "pw", "pw", new[] { TextTable.TextEntry6() }, proof), out result, out err, out status),
                    () => { asked = true; return "123456"; }, out response, out error, out conflict);
                Assert.False(ok);
                Assert.True(conflict);
                Assert.False(asked);
                Assert.Equal(CloudExporter.HttpErrorMessage(409), error);

                string request = Assert.Single(cloud.Requests(TextTable.TextEntry1453()));
                Assert.Contains("\n" + TextTable.TextEntry102() + ": " + TextTable.TextEntry103() + TextTable.TextEntry4() + "\n", request);
                // The body keeps the constructor's field order, and emailProof is serialized as
                // null on the first attempt.
                Assert.Equal("{\"email\":\"owner@example.com\",\"companyName\":\"Shop\",\"password\":\"pw\",\"confirmPassword\":\"pw\",\"reports\":[\"" + TextTable.TextEntry6() + "\"],\"emailProof\":null}", Body(request));
            }
        }

        // ---- licence check ----

        [Fact]
        public void LicenceCheckRefusedByTheCloudDropsTheStoredStatus()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                AgentConfig config = data.SaveConfig(cloud.Url);
                // Seeds a protected "active" licence status under LicenseLabels.Label, and the
                // next line confirms it reads back before the check runs.
                File.WriteAllBytes(LicenseLabels.StatusPath(config), SecurityHelpers.Protect(Encoding.UTF8.GetBytes("active"), LicenseLabels.Label));
                Assert.Equal("active", LicenseLabels.ReadLicenseStatus(config));

                List<string> log = new List<string>();
                // No reply is set for license/status, and the expected log shows the check failing
                // with status 403. The run returns Failed and replaces the stored status with
                // TextEntry851.
                Assert.Equal(OptionKind.Failed, LicenseValidator.TryRunExclusive(config, log.Add));
                Assert.Equal(TextTable.TextEntry851(), LicenseLabels.ReadLicenseStatus(config));
                Assert.Equal("The licence check failed: " + CloudExporter.HttpErrorMessage(403), Assert.Single(log));
                Assert.Equal("{\"email\":\"owner@example.com\"}", Body(Assert.Single(cloud.Requests("license/status"))));
            }
        }

        [Fact]
        public void LicenceCheckIsIdleWithoutAccount()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                // With registered set to false there is no account, so the licence check returns
                // Idle and sends nothing.
                AgentConfig config = data.SaveConfig(cloud.Url, registered: false);
                Assert.Equal(OptionKind.Idle, LicenseValidator.TryRunExclusive(config, m => { }));
                Assert.Empty(cloud.Requests("license/status"));
            }
        }

        // ---- background jobs that the cloud drives ----

        /// <summary>Settings for the stand-in with a SQL data source that fails at once under Mono.</summary>
        private static AgentConfig JobConfig(DataScope data, CloudStand cloud)
        {
            // ServerInstance is changed and saved so every job that reads the settings sees a SQL
            // source that cannot be reached.
            AgentConfig config = data.SaveConfig(cloud.Url);
            config.ServerInstance = "np:unreachable";
            config.Save();
            return config;
        }

        [Fact]
        public void DefaultOrchestratorVerifiesWithTheCloudThenFailsAtTheSqlStep()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                AgentConfig config = JobConfig(data, cloud);
                cloud.Reply(TextTable.TextEntry448(), 200, "{\"" + TextTable.TextEntry814() + "\":[\"" + TextTable.TextEntry6() + "\"]}");
                // RunSync first posts to the verification path and succeeds, which sets
                // CloudVerified. It then fails on SQL, so SqlVerified stays false and the message
                // starts with the exception type name.
                SyncStatus status = new SyncOrchestrator().RunSync(config, m => { }, s => { });
                Assert.Equal(TextTable.TextEntry294(), status.State);
                Assert.True(status.CloudVerified && !status.SqlVerified);
                Assert.StartsWith(TextTable.TextEntry857() + TextTable.TextEntry859() + "PlatformNotSupportedException", status.Message);
                // The verification body names the account with a "customerEmail" key, not the
                // "email" key PostJson callers use elsewhere.
                Assert.Equal("{\"customerEmail\":\"owner@example.com\"}", Body(Assert.Single(cloud.Requests(TextTable.TextEntry448()))));
            }
        }

        [Fact]
        public void QueryJobRefusesOwnerSqlWhenNotAllowedAndReportsBack()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                AgentConfig config = JobConfig(data, cloud);
                // A fresh GUID job id keeps the completion path unique, so Requests can pick out
                // exactly that completion.
                string id = Guid.NewGuid().ToString();
                // The poll reply wraps one job object holding the id and the offer value under
                // TextTable keys.
                cloud.Reply(TextTable.TextEntry1136(), 200, "{\"" + TextTable.TextEntry1028() + "\":{\"" + TextTable.TextEntry926() + "\":\"" + id + "\",\"" + TextTable.TextEntry928() + "\":\"offer-1\"}}");
                Assert.Equal(OptionKind.Completed, QueryService.ExecuteWithMutex(config, m => { }));
                // The poll body reports the TextEntry1133 flag as false, and the job is still
                // completed rather than run.
                Assert.Contains("\"" + TextTable.TextEntry1133() + "\":false", Body(Assert.Single(cloud.Requests(TextTable.TextEntry1136()))));
                // The completion is posted to a path made of TextEntry1147, the job id and
                // TextEntry1041. Its body echoes the owner e-mail and offer and carries the
                // TextEntry1138 outcome.
                string completion = Body(Assert.Single(cloud.Requests(TextTable.TextEntry1147() + id + TextTable.TextEntry1041())));
                Assert.Equal("{\"" + TextTable.TextEntry1040() + "\":\"owner@example.com\",\"" + TextTable.TextEntry928() + "\":\"offer-1\",\"" + TextTable.TextEntry1031() + "\":\"" + TextTable.TextEntry1138() + "\"}", completion);
            }
        }

        [Fact]
        public void DatabaseReportJobSendsTheErrorReportWhenTheDatabaseFails()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                AgentConfig config = JobConfig(data, cloud);
                List<string> log = new List<string>();
                // The database report job returns OK even though the database cannot be reached.
                // It logs one line and sends a report carrying the schema version, an error field
                // and the owner e-mail.
                Assert.Equal(OptionKind.OK, DatabaseInspector.SubmitDatabaseReport(config, log.Add));
                Assert.Equal(new[] { TextTable.TextEntry1237() }, log);
                string report = Body(Assert.Single(cloud.Requests(TextTable.TextEntry1236())));
                Assert.Contains("\"" + TextTable.TextEntry1135() + "\":" + DatabaseInspector.SchemaVersion, report);
                Assert.Contains("\"" + TextTable.TextEntry544() + "\":\"" + TextTable.TextEntry1234() + "\"", report);
                Assert.Contains("\"" + TextTable.TextEntry1040() + "\":\"owner@example.com\"", report);
            }
        }

        [Fact]
        public void BackupJobIsIdleUntilEnabledThenTriesTheDatabase()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                AgentConfig config = JobConfig(data, cloud);
                List<string> log = new List<string>();
                // With backups disabled the job is Idle. BackupEnabled is then set only on this
                // object without Save, so RunBackup reads the flag from the config it is given.
                Assert.Equal(OptionKind.Idle, BackupManager.RunBackup(config, log.Add));
                config.BackupEnabled = true;
                Assert.Equal(OptionKind.Failed, BackupManager.RunBackup(config, log.Add));
                Assert.StartsWith("Backup failed: PlatformNotSupportedException", Assert.Single(log));
            }
        }

        [Fact]
        public void UpdateCheckOffersANewerReleaseAndDownloadsItsInstaller()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                data.SaveConfig(cloud.Url);
                // A latest version of 0.9 is not newer than the running agent, so FetchUpdateInfo
                // returns null. A 99.1 reply is offered with its version and byte count.
                cloud.Reply("releases/latest", 200, "{\"version\":\"0.9\",\"bytes\":5}");
                Assert.Null(UpdateService.FetchUpdateInfo());
                cloud.Reply("releases/latest", 200, "{\"version\":\"99.1\",\"bytes\":5}");
                UpdateInfo update = UpdateService.FetchUpdateInfo();
                Assert.Equal("99.1", update.Version);
                Assert.Equal(5, update.Bytes);
                // "MZ123" is 5 bytes and matches Bytes = 5, so the installer is written and
                // returned as a path. The download request body names the version.
                cloud.Reply("releases/download", 200, "MZ123");
                Assert.Equal("MZ123", File.ReadAllText(UpdateService.DownloadInstaller(update)));
                Assert.Equal("{\"version\":\"99.1\"}", Body(Assert.Single(cloud.Requests("releases/download"))));
                // "MZ1234" is 6 bytes against the expected 5, so DownloadInstaller throws
                // InvalidDataException instead of returning a file.
                cloud.Reply("releases/download", 200, "MZ1234");
                Assert.Throws<InvalidDataException>(() => UpdateService.DownloadInstaller(update));
            }
        }

        // ---- console modes ----

        private static string[] RunAgent(string mode, out int exitCode)
        {
            // Starts ReportingAgent.exe from the output folder under mono with stdout redirected.
            // The output is read to the end before WaitForExit, because waiting first can block
            // once the pipe buffer fills.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportingAgent.exe");
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + mode) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                // Drops carriage returns and trailing newlines, then splits, so the lines compare
                // alike on any platform.
                return output.Replace("\r", "").TrimEnd('\n').Split('\n');
            }
        }

        [Fact]
        public void SelfTestModeStopsAtTheFixedNonHttpsUrl()
        {
            // With no saved settings the self-test mode prints exactly two lines and exits with
            // code 1.
            using (new DataScope())
            {
                int exitCode;
                Assert.Equal(new[] { TextTable.TextEntry454(), TextTable.TextEntry458() }, RunAgent(TextTable.TextEntry473(), out exitCode));
                Assert.Equal(1, exitCode);
            }
        }

        [Fact]
        public void DiagnosticsModeReportsSqlAndCloudChecks()
        {
            using (DataScope data = new DataScope())
            using (CloudStand cloud = new CloudStand())
            {
                AgentConfig config = data.SaveConfig(cloud.Url);
                // Clearing ServerInstance makes the SQL part of diagnostics print the config's
                // missing-setting message. The cloud part still runs.
                config.ServerInstance = null;
                config.Save();
                int exitCode;
                string[] lines = RunAgent(TextTable.TextEntry474(), out exitCode);
                Assert.Equal(1, exitCode);
                // The whole console output is pinned line by line, including the settings file
                // path, "pos" and a count of 0. The exit code is 1.
                Assert.Equal(new[]
                {
                    TextTable.TextEntry476(), TextTable.TextEntry477(), TextTable.TextEntry478(),
                    TextTable.TextEntry479() + AgentConfig.GetSettingsFilePath(),
                    TextTable.TextEntry480() + TextTable.TextEntry481() + "pos",
                    TextTable.TextEntry482(),
                    TextTable.TextEntry483() + TextTable.TextEntry484() + config.GetMissingSettingMessage(),
                    TextTable.TextEntry486(),
                    TextTable.TextEntry487() + TextTable.TextEntry488(),
                    TextTable.TextEntry490() + "0" + TextTable.TextEntry491(),
                    TextTable.TextEntry492(),
                }, lines);
                // Diagnostics posts exactly once to the verification path with token-1, the token
                // SaveConfig writes by default here, and an email-only body.
                string request = Assert.Single(cloud.Requests(TextTable.TextEntry448()));
                Assert.Contains("\n" + TextTable.TextEntry102() + ": " + TextTable.TextEntry103() + "token-1\n", request);
                Assert.Equal("{\"email\":\"owner@example.com\"}", Body(request));
            }
        }
    }
}
