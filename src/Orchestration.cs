/*
 * Runs one sync cycle and the support around it. SyncOrchestrator.RunSync checks the cloud token
 * and report access, validates settings, opens a SQL connection, runs one poll pass and probes SQL
 * access. After each step it hands a SyncStatus snapshot to the caller's save callback.
 * SyncSupport writes those snapshots to a status file, decides whether a stored snapshot is still
 * fresh, and signals a named wake event so a waiting loop can run early. SyncLoop calls a cycle
 * function repeatedly on a background thread, picking each delay from the OptionKind it returns,
 * until Stop sets its event.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;

namespace App.Reporting
{
    /// <summary>
    /// Each step is an injected delegate, so tests can replace the network, SQL, probe and clock.
    /// The SQL-access cache fields persist across RunSync calls on one instance, so reuse the
    /// instance to keep the cache.
    /// </summary>
    public class SyncOrchestrator
    {
        private readonly Func<AgentConfig, Dictionary<string, object>> verifier;
        private readonly Action<AgentConfig> provisioner;
        private readonly Func<AgentConfig, Action<string>, bool> pollOnce;
        private readonly Func<AgentConfig, string> accessProbe;
        private readonly Func<DateTime> clock;
        /// <summary>
        /// The probe result is cached together with the connection string it was taken for and an
        /// expiry time. A new probe runs only when the string changes or the expiry has passed.
        /// </summary>
        private string cachedDb;
        private string cachedAccess;
        private DateTime accessExpiry;

        public SyncOrchestrator(
            Func<AgentConfig, Dictionary<string, object>> verify,
            Action<AgentConfig> provision,
            Func<AgentConfig, Action<string>, bool> polling,
            Func<AgentConfig, string> probe,
            Func<DateTime> now)
        {
            verifier = verify;
            provisioner = provision;
            pollOnce = polling;
            accessProbe = probe;
            clock = now;
        }

        public SyncOrchestrator()
            : this(DefaultVerifier, DefaultProvisioner, CloudExporter.RunSync, LicenseLabels.ReadLicenseStatus, SystemClock)
        {
        }

        /// <summary>
        /// Posts the customer email with the cloud token and returns the parsed response. When the
        /// post fails it throws, and RunSync reports that as a failure at the cloud step because
        /// CloudVerified is still false.
        /// </summary>
        static Dictionary<string, object> DefaultVerifier(AgentConfig c)
        {
            Dictionary<string, object> response; string err;
            if (!ApiClient.PostJson(TextTable.TextEntry448(),
                    c.CloudToken, new { customerEmail = c.CustomerEmail }, out response, out err))
                throw new InvalidOperationException(TextTable.TextEntry835());
            return response;
        }

        /// <summary>
        /// Opens and then disposes a connection. Its only effect is to throw if the server cannot
        /// be reached or login fails.
        /// </summary>
        static void DefaultProvisioner(AgentConfig c)
        {
            using (var conn = new SqlConnection(SyncExporter.BuildConnectionString(c)))
                conn.Open();
        }

        /// <summary>
        /// Returns the final snapshot and also calls save for every intermediate state, so a reader
        /// of the status file can follow progress. Early returns cover three cases: cloud sync not
        /// allowed, no report access, and missing settings. A failed poll pass also returns early,
        /// with a 60-second retry.
        /// </summary>
        public SyncStatus RunSync(AgentConfig c, Action<string> log, Action<SyncStatus> save)
        {
            var cycle = Stopwatch.StartNew();
            var CurrentState = new SyncStatus();

            // Forwards every message to log. Only messages that ParsePhase recognises update
            // Phase, Message and elapsed time and trigger a save, and two of those phases also
            // stamp LastSyncUtc.
            Action<string> cloudLog = delegate(string msg)
            {
                log(msg);
                string phase = ParsePhase(msg);
                if (phase == null)
                    return;

                CurrentState.Phase = phase;
                CurrentState.Message = PhaseText(phase);
                CurrentState.ElapsedSeconds = (int)cycle.Elapsed.TotalSeconds;
                if (phase == TextTable.TextEntry870() || phase == TextTable.TextEntry872())
                    CurrentState.LastSyncUtc = clock().ToString(TextTable.TextEntry296());
                save(CurrentState);
            };

            CurrentState.State = TextTable.TextEntry836(); CurrentState.Message = TextTable.TextEntry837();
            CurrentState.Phase = TextTable.TextEntry394();
            CurrentState.StartedAtUtc = clock().ToString(TextTable.TextEntry296());
            // Set before any check, so the final 'next sync in N minutes' message reflects the
            // configured interval unless a failure path overrides it with 60.
            CurrentState.NextAttemptSeconds = AgentConfig.ClampPollSeconds(c.PollIntervalSeconds);
            save(CurrentState);

            if (!c.CanSyncToCloud())
            {
                CurrentState.State = TextTable.TextEntry838(); CurrentState.Message = TextTable.TextEntry839();
                save(CurrentState); return CurrentState;
            }

            try
            {
                var payload = verifier(c);
                CurrentState.CloudVerified = true;
                // Passes if the verify payload grants either of the two report keys.
                if (!ReportSelectionForm.HasReportAccess(payload, TextTable.TextEntry6()) && !ReportSelectionForm.HasReportAccess(payload, TextTable.TextEntry315()))
                {
                    CurrentState.State = TextTable.TextEntry840(); CurrentState.Message = TextTable.TextEntry841();
                    save(CurrentState);
                    return CurrentState;
                }

                var missing = c.GetMissingSettingMessage();
                if (missing.Length > 0)
                {
                    CurrentState.State = TextTable.TextEntry838();
                    CurrentState.Message = TextTable.TextEntry842() + missing + TextTable.TextEntry843();
                    save(CurrentState); return CurrentState;
                }

                var db = SyncExporter.BuildConnectionString(c);
                // Shows the cached access result right away, but only if it belongs to the same
                // connection string; otherwise it is cleared, so a result from another database
                // never appears.
                CurrentState.SqlAccessStatus = (db == cachedDb) ? cachedAccess : null;
                CurrentState.Message = TextTable.TextEntry844();
                CurrentState.Phase = TextTable.TextEntry396();
                save(CurrentState);

                provisioner(c);
                // Setting this flag after the provisioner succeeds tells the catch block which
                // step failed.
                CurrentState.SqlVerified = true;

                CurrentState.State = TextTable.TextEntry845(); CurrentState.Message = TextTable.TextEntry846();
                CurrentState.Phase = TextTable.TextEntry402();
                save(CurrentState);

                if (!pollOnce(c, cloudLog))
                {
                    CurrentState.State = TextTable.TextEntry847();
                    CurrentState.NextAttemptSeconds = 60;
                    CurrentState.Message = TextTable.TextEntry848();
                    save(CurrentState);
                    return CurrentState;
                }

                if (accessProbe != null)
                {
                    // Example: a probe that succeeded at 10:00 is reused until 10:05 for the same
                    // database. A probe that threw is reused only until 10:01.
                    if (db != cachedDb || clock() >= accessExpiry)
                    {
                        CurrentState.Phase = TextTable.TextEntry849();
                        CurrentState.Message = TextTable.TextEntry850();
                        save(CurrentState);

                        // A throwing probe is not treated as a failed sync. The fallback value is
                        // stored and cached like any other result.
                        try { cachedAccess = accessProbe(c); }
                        catch { cachedAccess = TextTable.TextEntry851(); }

                        cachedDb = db;
                        accessExpiry = clock().AddMinutes(cachedAccess == TextTable.TextEntry851() ? 1 : 5);
                        log(LicenseLabels.MapStatusKey(cachedAccess));
                    }
                    CurrentState.SqlAccessStatus = cachedAccess;
                }

                CurrentState.State = TextTable.TextEntry852();
                // Uses integer division, so for example 90 seconds shows as 1 minute.
                CurrentState.Message = TextTable.TextEntry853() + (CurrentState.NextAttemptSeconds / 60) + TextTable.TextEntry854();
                CurrentState.Phase = TextTable.TextEntry855();
                CurrentState.LastSyncUtc = clock().ToString(TextTable.TextEntry296());
            }
            catch (Exception ex)
            {
                CurrentState.State = TextTable.TextEntry294();
                CurrentState.NextAttemptSeconds = 60;
                // Picks the failed step from the flags: cloud if verify never succeeded, SQL if
                // the connection never opened, otherwise the sync step itself.
                var failedStep = !CurrentState.CloudVerified ? TextTable.TextEntry858() :
                    (!CurrentState.SqlVerified ? TextTable.TextEntry857() : TextTable.TextEntry856());
                CurrentState.Message = failedStep + TextTable.TextEntry859() + SecurityHelpers.DescribeError(ex);
                log(CurrentState.Message);
            }
            // Both success and the catch path fall through to this final save. The early returns
            // above skip it and keep the ElapsedSeconds of their last update.
            CurrentState.ElapsedSeconds = (int)cycle.Elapsed.TotalSeconds;
            save(CurrentState);
            return CurrentState;
        }

        /// <summary>
        /// Returns null for null or unrecognised text. Otherwise it returns either one of eight
        /// named phases taken from a prefixed message, or one of two phases implied by other
        /// prefixes.
        /// </summary>
        public static string ParsePhase(string message)
        {
            if (message == null) return null;
            if (message.StartsWith(TextTable.TextEntry860(), StringComparison.Ordinal))
            {
                // Takes everything from the 13th character on; it is accepted only if it matches
                // one of the listed phase names exactly.
                var phase = message.Substring(12);
                if (phase == TextTable.TextEntry861() || phase == TextTable.TextEntry862() || phase == TextTable.TextEntry863() || phase == TextTable.TextEntry864() || phase == TextTable.TextEntry865() || phase == TextTable.TextEntry866() || phase == TextTable.TextEntry867() || phase == TextTable.TextEntry868())
                    return phase;
            }
            if (message.StartsWith(TextTable.TextEntry869(), StringComparison.Ordinal))
                return TextTable.TextEntry870();
            if (message.StartsWith(TextTable.TextEntry871(), StringComparison.Ordinal))
                return TextTable.TextEntry872();
            return null;
        }

        /// <summary>
        /// Maps each recognised phase to its display text; any other value, including null, gets
        /// the fallback text.
        /// </summary>
        public static string PhaseText(string phase)
        {
            if (phase == TextTable.TextEntry861()) return TextTable.TextEntry873();
            if (phase == TextTable.TextEntry862()) return TextTable.TextEntry874();
            if (phase == TextTable.TextEntry870()) return TextTable.TextEntry875();
            if (phase == TextTable.TextEntry863()) return TextTable.TextEntry876();
            if (phase == TextTable.TextEntry864()) return TextTable.TextEntry877();
            if (phase == TextTable.TextEntry865()) return TextTable.TextEntry878();
            if (phase == TextTable.TextEntry866()) return TextTable.TextEntry879();
            if (phase == TextTable.TextEntry867()) return TextTable.TextEntry880();
            if (phase == TextTable.TextEntry868()) return TextTable.TextEntry881();
            if (phase == TextTable.TextEntry872()) return TextTable.TextEntry882();
            return TextTable.TextEntry334();
        }

        static DateTime SystemClock() { return DateTime.UtcNow; }
    }

    public static class SyncSupport
    {
        public const string WakeEventName = "Global\\FenveLio-SyncWake";
        /// <summary>
        /// Compares the two configs by their JSON serialisation, so only properties the serializer
        /// writes count toward equality.
        /// </summary>
        public static bool AreEquivalent(AgentConfig left, AgentConfig right)
        {
            var s = new JavaScriptSerializer();
            return s.Serialize(left) == s.Serialize(right);
        }

        /// <summary>
        /// An unchanged config only wakes the running loop and returns wake's result. A changed one
        /// calls restart and always returns true.
        /// </summary>
        public static bool ApplyIfChanged(AgentConfig active, AgentConfig saved, Action restart, Func<bool> wake)
        {
            if (AreEquivalent(active, saved)) return wake();
            restart();
            return true;
        }

        public static bool IsSyncComplete(SyncStatus state)
        {
            return state != null && state.State == TextTable.TextEntry852();
        }

        /// <summary>
        /// Creates or opens an auto-reset event that starts unsignalled. Each Set releases one
        /// waiting thread and then resets itself. The ACL grants full control to the two SIDs from
        /// the text table and to the current user.
        /// </summary>
        public static EventWaitHandle CreateWakeHandle(string name)
        {
            var sec = new EventWaitHandleSecurity();
            foreach (var sid in new[] { TextTable.TextEntry828(), TextTable.TextEntry829() })
                sec.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(sid),
                    EventWaitHandleRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User,
                EventWaitHandleRights.FullControl, AccessControlType.Allow));
            bool created;
            return new EventWaitHandle(false, EventResetMode.AutoReset, name, out created, sec);
        }

        /// <summary>
        /// Opens with Modify only, which is the right Set needs. A missing event or denied access
        /// returns false; any other exception propagates.
        /// </summary>
        public static bool TrySignalWake(string name = WakeEventName)
        {
            try
            {
                using (var wake = EventWaitHandle.OpenExisting(name, EventWaitHandleRights.Modify))
                    wake.Set();
                return true;
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public static void WriteStatusFile(SyncStatus state)
        {
            var path = Path.Combine(AgentConfig.GetDataDirectory(), TextTable.TextEntry883());
            // A GUID suffix keeps concurrent writers from sharing a temp file in the same
            // directory.
            var temp = path + TextTable.TextEntry884() + Guid.NewGuid().ToString(TextTable.TextEntry61());
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(state));
                // Protects the ACL against inheritance without copying inherited rules, so only
                // the two listed SIDs get access.
                var sec = new FileSecurity(); sec.SetAccessRuleProtection(true, false);
                foreach (var sid in new[] { TextTable.TextEntry828(), TextTable.TextEntry829() })
                    sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                        FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(temp, sec);
                // Writing the temp file and then replacing or moving it means readers see either
                // the old file or the complete new one, never a partial write.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                // Applied again to the final path so the file ends up with this ACL whichever of
                // Replace or Move put it there.
                File.SetAccessControl(path, sec);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Returns null on any failure, including a missing file, bad JSON or an unknown process
        /// id. It also returns null when the writing process has exited or the snapshot is not
        /// fresh.
        /// </summary>
        public static SyncStatus ReadStatusFile()
        {
            try
            {
                var path = Path.Combine(AgentConfig.GetDataDirectory(), TextTable.TextEntry883());
                var state = new JavaScriptSerializer().Deserialize<SyncStatus>(File.ReadAllText(path));
                if (state == null) return null;
                using (var process = Process.GetProcessById(state.ProcessId))
                    if (process.HasExited || !IsStatusFresh(state, process.Id,
                            process.StartTime.ToUniversalTime(), DateTime.UtcNow)) return null;
                return state;
            }
            catch { return null; }
        }

        /// <summary>
        /// Example: with a process start of 09:00 and now 10:00, an update at 09:45 is fresh. An
        /// update at 09:30 is older than 20 minutes and fails, and one at 10:02 is more than a
        /// minute in the future and fails.
        /// </summary>
        public static bool IsStatusFresh(SyncStatus state, int processId, DateTime started, DateTime now)
        {
            DateTime updated;
            return state != null && state.ProcessId == processId &&
                   DateTime.TryParse(state.UpdatedAtUtc, out updated) &&
                   updated.ToUniversalTime() >= started && updated.ToUniversalTime() <= now.AddMinutes(1) &&
                   updated.ToUniversalTime() >= now.AddMinutes(-20);
        }
    }

    public sealed class SyncLoop : IDisposable
    {
        readonly Func<AgentConfig> load;
        readonly Action<string> log;
        readonly Func<AgentConfig, Action<string>, OptionKind> runOnce;
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        /// <summary>
        /// Delay in milliseconds after an Active result; Idle waits 5000 and any other non-retry
        /// result waits 20.
        /// </summary>
        readonly int activeInterval;
        Thread thread;
        public SyncLoop(Func<AgentConfig> loader, Action<string> writer,
            Func<AgentConfig, Action<string>, OptionKind> cycle, int pollMilliseconds = 250)
        {
            load = loader; log = writer; runOnce = cycle; activeInterval = pollMilliseconds;
        }
        public void Start()
        {
            // Calling Start while the thread runs does nothing. After a Stop, Reset lets the loop
            // start again.
            if (thread != null && thread.IsAlive) return;
            stop.Reset();
            thread = new Thread(Run) { IsBackground = true, Name = TextTable.TextEntry885() };
            thread.Start();
        }
        void Run()
        {
            int attempts = 0;
            while (!stop.WaitOne(0))
            {
                OptionKind result;
                // An exception from load or the cycle is logged and handled as a Retry, so the
                // loop never dies from one bad cycle.
                try { result = runOnce(load(), log); }
                catch { result = OptionKind.Retry; log(TextTable.TextEntry886()); }
                if (result == OptionKind.Retry)
                {
                    attempts = Math.Min(5, attempts + 1);
                    // Subtraction binds tighter than the shift, so the delay is 1000 << (attempts
                    // - 1): 1, 2, 4, 8, then 16 seconds. It stays at 16 seconds because attempts
                    // is capped at 5. Waiting on stop lets Stop end the wait at once.
                    if (stop.WaitOne(Math.Min(30000, 1000 << attempts - 1))) return;
                    continue;
                }
                attempts = 0;
                // Any success resets the backoff, so the next Retry starts again at one second.
                int wait = result == OptionKind.Active ? activeInterval : result == OptionKind.Idle ? 5000 : 20;
                if (stop.WaitOne(wait)) return;
            }
        }
        public void Stop()
        {
            stop.Set();
            // Skips Join when called from the loop thread itself, which would otherwise wait on
            // itself. It waits at most two seconds.
            if (thread != null && thread != Thread.CurrentThread) thread.Join(2000);
        }
        /// <summary>
        /// The event is disposed only if the thread has finished; a thread still running after the
        /// Join keeps its event.
        /// </summary>
        public void Dispose() { Stop(); if (thread == null || !thread.IsAlive) stop.Dispose(); }
    }
}
