using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Every test that touches the agent's data directory or its settings runs alone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Reporting.Tests
{
    /// <summary>
    /// Moves the agent's real data directory aside for the life of a test and puts it back after,
    /// so each test starts with no settings, queue, checkpoint or status file.
    /// </summary>
    public sealed class DataScope : IDisposable
    {
        private readonly string directory = AgentConfig.GetDataDirectory();
        private readonly string saved;

        public DataScope()
        {
            saved = directory + ".saved-" + Guid.NewGuid().ToString("N");
            Directory.Move(directory, saved);
        }

        /// <summary>Saves settings whose cloud URL points at the given stand-in (or at url).</summary>
        public AgentConfig SaveConfig(string url, bool registered = true)
        {
            AgentConfig config = new AgentConfig { CloudUrl = url, AccountRegistered = registered, CustomerEmail = "owner@example.com", CloudToken = "token-1", ServerInstance = "localhost", DatabaseName = "pos" };
            config.Save();
            return config;
        }

        public void Dispose()
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
            Directory.Move(saved, directory);
        }
    }

    /// <summary>
    /// Runs the cloud stand-in of stubs/ on a free localhost port, recording into a temporary
    /// folder. Certificates are made by stubs/make-cert.sh when they are missing.
    /// </summary>
    public sealed class CloudStand : IDisposable
    {
        private readonly Process process;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cloud-stand-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;

        public CloudStand()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "make-cert.sh"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            string pfx = Path.Combine(root, "stubs", "certs", "localhost.pfx");
            if (!File.Exists(pfx)) Run("bash", "stubs/make-cert.sh", root);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "https://localhost:" + port + "/";
            process = Process.Start(new ProcessStartInfo("mono", string.Join(" ", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudStub.exe"), port, Folder, pfx)) { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine();
        }

        private static void Run(string file, string arguments, string directory)
        {
            using (Process run = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = directory }))
                run.WaitForExit();
        }

        /// <summary>The stand-in answers the path with this status and body from now on.</summary>
        public void Reply(string path, int status, string body)
        {
            File.WriteAllText(Path.Combine(Folder, "reply-" + path.Replace('/', '_') + ".txt"), status + "\n" + body);
        }

        /// <summary>The recorded requests for a path, oldest first.</summary>
        public string[] Requests(string path)
        {
            return Directory.GetFiles(Folder, "request-*-" + path.Replace('/', '_') + ".txt").OrderBy(f => int.Parse(Path.GetFileName(f).Split('-')[2])).Select(f => File.ReadAllText(f, Encoding.UTF8)).ToArray();
        }

        public void Dispose()
        {
            try { process.Kill(); } catch { }
            process.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
