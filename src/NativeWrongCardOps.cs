/*
 * Backs a maintenance flow with real system access: it reads recent user and service log lines,
 * probes a server over TCP, reads, writes and backs up configuration files, and stops and restarts
 * the installed service. StopService must run before StartService, because it lazily creates the
 * service helper and stores the service record that StartService reuses. The adapter list and the
 * app version are each looked up once and then served from fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace PrilaVia
{
    /// <summary>
    /// Native implementation of the wrong-card operations: log reading, server
    /// reachability, configuration file access and backup, and stopping and
    /// starting the installed service.
    /// </summary>
    internal sealed class NativeWrongCardOps : IWrongCardOps
    {
        /// <summary>
        /// Handed to the service helper when that helper is created, and its LogPath is reported
        /// after a restart.
        /// </summary>
        private readonly MaintenanceResult serviceLog = new MaintenanceResult();
        private readonly System.Action<string> log;
        private NativeMilelixServiceRepair service;
        private MilelixServiceRecord record;
        private List<CardAdapter> adapters;
        /// <summary>
        /// A separate flag lets a null version be cached too, so detection runs at most once.
        /// </summary>
        private bool versionRead;
        private string version;

        internal NativeWrongCardOps(System.Action<string> log)
        {
            // A null log becomes a no-op delegate, so later calls need no null check.
            this.log = log ?? delegate { };
        }

        public DateTime Now { get { return DateTime.Now; } }

        public bool Administrator
        {
            get
            {
                try
                {
                    // Any failure while querying the identity yields false instead of propagating.
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(
                            WindowsBuiltInRole.Administrator);
                }
                catch (Exception) { return false; }
            }
        }

        private static string UserLogFolder()
        {
            return Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData),
                "MilelixDesk", "log");
        }

        public List<string> LogLines(DateTime since)
        {
            return MilelixWrongCard.ReadLines(
                DiagnosticEngine.AllLogFiles(UserLogFolder()), since, 4194304);
        }

        public List<string> ServiceLogLines(DateTime since)
        {
            var files = new List<FileInfo>();
            // Missing folders are skipped, folders that fail to enumerate are ignored, and
            // subfolders are included.
            foreach (string folder in DiagnosticEngine.ServiceLogFolders())
            {
                try
                {
                    if (Directory.Exists(folder))
                        files.AddRange(new DirectoryInfo(folder).GetFiles(
                            "*", SearchOption.AllDirectories));
                }
                catch (Exception) { }
            }
            // Allow a couple of seconds of clock/flush skew.
            return MilelixWrongCard.ReadLines(files, since.AddSeconds(-2), 4194304);
        }

        public bool TcpReachable(string server)
        {
            string host;
            int port;
            // An unparsable server string returns false without any network attempt.
            if (!MilelixWrongCard.TryParseServer(server, out host, out port))
                return false;
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult wait = client.BeginConnect(host, port, null, null);
                    // If the connection is not done within 3500 ms, the method returns false and
                    // leaving the using block disposes the client.
                    if (!wait.AsyncWaitHandle.WaitOne(3500)) return false;
                    // A refused connection throws here, and the catch below turns it into false.
                    client.EndConnect(wait);
                    return client.Connected;
                }
            }
            catch (Exception) { return false; }
        }

        public List<AppConfigLocation> Locations()
        {
            return MilelixAppConfig.SystemLocations();
        }

        public byte[] Key()
        {
            return MilelixAppConfig.MachineKey();
        }

        public byte[] Read(string path)
        {
            return File.ReadAllBytes(path);
        }

        public void Write(string path, byte[] data)
        {
            // The path is checked before FileMode.Create truncates any existing file.
            MilelixDataFiles.RequirePlainPath(path);
            using (var stream = new FileStream(path, FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                stream.Write(data, 0, data.Length);
                // Passing true also flushes the OS buffers to disk, not only the stream buffer.
                stream.Flush(true);
            }
        }

        public string Backup(IList<AppConfigLocation> files)
        {
            // Each call gets a new folder, so earlier backups are not overwritten.
            string folder = MilelixDataFiles.NewPrivateFolder("DirectInternet", null);
            var manifest = new StringBuilder();
            int index = 0;
            foreach (AppConfigLocation file in files)
            {
                // Numbering keeps names unique when two locations are of the same kind, e.g. the
                // first service file becomes 01-service-MilelixDesk2.toml and a second user file
                // 02-user-MilelixDesk2.toml.
                string name = (++index).ToString("00",
                    CultureInfo.InvariantCulture) + "-" +
                    (file.Service ? "service" : "user") + "-MilelixDesk2.toml";
                string destination = Path.Combine(folder, name);
                // Passing false makes the copy throw if the destination already exists.
                File.Copy(file.Path, destination, false);
                using (FileStream source = File.OpenRead(file.Path))
                using (FileStream copy = File.OpenRead(destination))
                {
                    // Both files are reopened and hashed, and a mismatch throws, leaving earlier
                    // copies in place with no manifest.
                    if (MilelixDataFiles.Hash(source) != MilelixDataFiles.Hash(copy))
                        throw new IOException(
                            "پشتیبان فایل تنظیمات تأیید نشد: " + file.Path);
                }
                // Each manifest line holds the backup name and the original path, separated by a
                // tab.
                manifest.AppendLine(name + "\t" + file.Path);
            }
            // The manifest is written only after every copy has been verified, as UTF-8 without a
            // byte order mark.
            File.WriteAllText(Path.Combine(folder, "Files.txt"), manifest.ToString(),
                new UTF8Encoding(false));
            return folder;
        }

        public void StopService()
        {
            MaintenanceSecurity.RequireAdministrator();
            if (service == null)
            {
                serviceLog.CreateFolder("DirectInternetServiceLogs");
                service = new NativeMilelixServiceRepair(serviceLog);
            }
            // The record is re-read on every stop, so StartService acts on the latest state.
            record = service.Read();
            MilelixServiceRepairFlow.Validate(record);
            // A missing service throws with the repair hint before any stop is attempted.
            if (!record.Exists)
            {
                throw new IOException(MilelixServiceRepairFlow.RepairHint);
            }
            service.Stop(record);
            log("Service stopped: " + record.Name);
        }

        public void StartService()
        {
            // Throws unless StopService has created the helper and read a record.
            if (service == null || record == null)
                throw new IOException("سرویس پیش\u200Cتر متوقف نشده بود.");
            service.Start(record);
            service.VerifyRunning();
            // Reached only after VerifyRunning returns without throwing.
            log("Service started and running: " + record.Name +
                "; log " + serviceLog.LogPath);
        }

        public void Wait(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public void Log(string text)
        {
            log(text);
        }

        public List<CardAdapter> Adapters()
        {
            // Fetched on the first call, and later calls return the same list instance.
            return adapters ?? (adapters = MilelixCardSelection.SystemAdapters());
        }

        public string AppVersion()
        {
            if (!versionRead)
            {
                versionRead = true;
                // The no-op delegate discards any messages from detection.
                InstalledState state = UnifiedInstalled.DetectNative(delegate { });
                version = state == null ? null : state.Version;
            }
            return version;
        }
    }
}
