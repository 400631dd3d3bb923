/*
 * Wraps Windows DPAPI at machine scope, with entropy derived from a text label, and uses it to
 * keep a folder of protected outgoing payloads. EnqueuePayload writes one file per payload.
 * CountPending adds them to CloudExporter's pending files. FlushQueue reads them back oldest
 * first, posts each through HttpPoster and deletes those sent. Protect and Unprotect must be given
 * the same label, so the queue uses one constant for both.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace App.Reporting
{
    public static class SecurityHelpers
    {
        public static string DescribeError(Exception error)
        {
            // A null error gives an empty string; otherwise the result reads like
            // "InvalidOperationException: no sql".
            if (error == null) return "";
            return error.GetType().Name + ": " + error.Message;
        }

        /// <summary>The same label gives the same bytes in every process.</summary>
        public static byte[] GetEntropy(string label)
        {
            // The label becomes a 32-byte SHA-256 hash, so bytes protected under one label throw a
            // CryptographicException when unprotected under another.
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(label));
        }

        public static byte[] Protect(byte[] data, string label)
        {
            // LocalMachine scope lets any account on this machine unprotect the bytes, but not
            // another machine.
            return ProtectedData.Protect(data, GetEntropy(label), DataProtectionScope.LocalMachine);
        }

        public static byte[] Unprotect(byte[] data, string label)
        {
            return ProtectedData.Unprotect(data, GetEntropy(label), DataProtectionScope.LocalMachine);
        }

        public static Mutex CreateMutex(string name)
        {
            return new Mutex(false, name);
        }
    }

    /// <summary>
    /// Payloads that could not be sent wait here, one protected file each, until FlushQueue sends
    /// them.
    /// </summary>
    public static class PendingQueue
    {
        private const string Label = "pending-queue";

        public static string GetQueueFolder()
        {
            string folder = Path.Combine(AgentConfig.GetDataDirectory(), "queue");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string[] QueuedFiles(string folder)
        {
            return Directory.GetFiles(folder, TextTable.TextEntry464() + "*" + TextTable.TextEntry92());
        }

        public static bool EnqueuePayload(string id, string payload, int maxFiles)
        {
            string folder = GetQueueFolder();
            // A folder already holding maxFiles or more payloads refuses the new one with false,
            // so a maxFiles of zero refuses every payload.
            if (QueuedFiles(folder).Length >= maxFiles) return false;
            string path = Path.Combine(folder, TextTable.TextEntry464() + id + TextTable.TextEntry92());
            // Writing to a .tmp name and then moving it means the final name appears only once all
            // bytes are written; File.Move throws if a payload with the same id is already queued.
            File.WriteAllBytes(path + ".tmp", SecurityHelpers.Protect(Encoding.UTF8.GetBytes(payload), Label));
            File.Move(path + ".tmp", path);
            return true;
        }

        /// <summary>Queued payloads plus archived uploads; never throws.</summary>
        public static int CountPending(AgentConfig config)
        {
            try { return QueuedFiles(GetQueueFolder()).Length + CloudExporter.CountPendingFiles(config); }
            catch { return 0; }
        }

        /// <summary>
        /// Sends the queued payloads oldest first and deletes each one the cloud accepts. The first
        /// failed send stops the flush, so the rest wait for the next run.
        /// </summary>
        public static int FlushQueue(string url, string token, Action<string> log)
        {
            int sent = 0;
            string[] files = QueuedFiles(GetQueueFolder());
            Array.Sort(files, (left, right) => File.GetLastWriteTimeUtc(left).CompareTo(File.GetLastWriteTimeUtc(right)));
            foreach (string path in files)
            {
                string payload, error;
                // A file that cannot be read or unprotected is logged and skipped but not deleted,
                // so it is tried again on every flush.
                try { payload = Encoding.UTF8.GetString(SecurityHelpers.Unprotect(File.ReadAllBytes(path), Label)); }
                catch (Exception ex) { log("Queued payload " + Path.GetFileName(path) + " cannot be read: " + SecurityHelpers.DescribeError(ex)); continue; }
                if (!HttpPoster.TryPost(url, token, payload, out error))
                {
                    log("Queued payloads wait for the next run: " + error);
                    break;
                }
                File.Delete(path);
                sent++;
            }
            return sent;
        }
    }
}
