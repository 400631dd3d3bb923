/*
 * Checks the cloud for a release newer than this build, downloads its installer, and installs or
 * reconfigures the Windows service from the running executable. FetchUpdateInfo yields the
 * UpdateInfo whose Version DownloadInstaller asks for and whose Bytes it checks the download
 * against. Both load the saved settings on each call and throw when the request fails.
 * ServiceUpdater.RunCommand keeps a fixed order: stop an existing service, copy this exe into
 * place, create or reconfigure it with sc.exe, write its registry values, then start it and wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace App.Reporting
{
    public class UpdateInfo
    {
        public string Version { get; set; }
        public long Bytes { get; set; }
    }

    /// <summary>Asks the cloud for the latest release and downloads its installer.</summary>
    public static class UpdateService
    {
        /// <summary>The latest release when it is newer than this build, else null.</summary>
        public static UpdateInfo FetchUpdateInfo()
        {
            AgentConfig config = AgentConfig.Load();
            Dictionary<string, object> reply;
            string error;
            if (!ApiClient.PostJson("releases/latest", config.CloudToken, new Dictionary<string, object> { { "version", AppVersionInfo.VersionText } }, out reply, out error))
                throw new InvalidOperationException(error);
            object version, bytes;
            Version latest;
            // The reply must hold a parsable version strictly above this build's: with build
            // 1.2.0, a reply of 1.2.0 gives null, while 1.3 gives an UpdateInfo with Version
            // "1.3".
            if (!reply.TryGetValue("version", out version) || !System.Version.TryParse(Convert.ToString(version), out latest) || latest <= new Version(AppVersionInfo.VersionText)) return null;
            // A missing bytes entry leaves null, which Convert.ToInt64 turns into 0.
            reply.TryGetValue("bytes", out bytes);
            return new UpdateInfo { Version = latest.ToString(), Bytes = Convert.ToInt64(bytes) };
        }

        /// <summary>Downloads the installer of the release and returns its path.</summary>
        public static string DownloadInstaller(UpdateInfo update)
        {
            AgentConfig config = AgentConfig.Load();
            byte[] installer;
            int statusCode;
            string error;
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "version", update.Version } }));
            if (!ApiClient.Post("releases/download", config.CloudToken, body, out installer, out statusCode, out error)) throw new InvalidOperationException(error);
            // The size must equal the Bytes the release reply announced; a null body is reported
            // as 0 bytes.
            if (installer == null || installer.Length != update.Bytes)
                throw new InvalidDataException("The downloaded installer has " + (installer == null ? 0 : installer.Length) + " bytes, not " + update.Bytes + ".");
            string folder = Path.Combine(AgentConfig.GetDataDirectory(), "updates");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "setup-" + update.Version + ".exe");
            // A file already downloaded for the same version is overwritten.
            File.WriteAllBytes(path, installer);
            return path;
        }

        public static string DescribeError(Exception error)
        {
            return "The update check failed: " + SecurityHelpers.DescribeError(error);
        }
    }

    /// <summary>
    /// Installs or updates the Windows service so that it matches what MainForm.CheckServiceHealth
    /// checks: the exe at InstallLocation.BinaryPath, automatic start and the expected image path.
    /// </summary>
    public static class ServiceUpdater
    {
        public static int RunCommand(string mode)
        {
            try
            {
                InstallLocation target = InstallLocation.Current;
                // Start 2 is the Windows value for automatic start, matching the start= auto
                // passed to sc.exe below.
                ServiceSettings wanted = new ServiceSettings { BinaryPath = TextTable.TextEntry64() + target.BinaryPath + TextTable.TextEntry305(), Account = "LocalSystem", Start = 2 };
                string registryPath = TextTable.TextEntry304() + target.Service;
                bool exists;
                // The service counts as existing when its key under HKEY_LOCAL_MACHINE opens; this
                // chooses config over create for sc.exe.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath)) exists = key != null;
                if (exists)
                {
                    using (ServiceController controller = new ServiceController(target.Service))
                        if (controller.Status != ServiceControllerStatus.Stopped)
                        {
                            controller.Stop();
                            // The service is stopped before the copy so that its exe is not
                            // locked; a stop taking more than 30 seconds throws, and the command
                            // then returns 1.
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                }
                string source = Process.GetCurrentProcess().MainModule.FileName;
                // The copy is skipped when this process already runs from the target path,
                // compared case-insensitively after full-path normalisation, because File.Copy
                // cannot copy a file onto itself.
                if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target.BinaryPath), StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target.BinaryPath));
                    File.Copy(source, target.BinaryPath, true);
                }
                // Quotes inside the quoted binary path are escaped with backslashes so that sc.exe
                // receives the whole command line as the single binPath value.
                RunSc((exists ? "config \"" : "create \"") + target.Service + "\" binPath= \"" + wanted.BinaryPath.Replace("\"", "\\\"") + "\" start= auto obj= " + wanted.Account);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath, true))
                {
                    // The key is reopened writable, and the binary path and start value are
                    // written directly, the path as an expandable string.
                    key.SetValue(TextTable.TextEntry307(), wanted.BinaryPath, RegistryValueKind.ExpandString);
                    key.SetValue(TextTable.TextEntry306(), wanted.Start, RegistryValueKind.DWord);
                }
                using (ServiceController controller = new ServiceController(target.Service))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                Console.WriteLine("Service " + target.Service + " is installed at " + target.BinaryPath + " and running.");
                // Exit code 0 means installed and running; any exception on the way prints the
                // error and gives 1, without undoing the steps already done.
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Service command " + mode + " failed: " + SecurityHelpers.DescribeError(ex));
                return 1;
            }
        }

        private static void RunSc(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot block sc.exe while this process waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("sc.exe " + arguments + " exited with " + process.ExitCode + ": " + output.Trim());
            }
        }
    }
}
