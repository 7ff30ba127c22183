using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;

namespace PrilaVia
{
    // Performs the actual work for the reviewed native plan. Everything that
    // talks to the outside world is seamed so the conductor can be verified
    // without downloading anything or touching the machine.
    internal sealed class NativeInstallSteps : IInstallSteps
    {
        private readonly MilelixUpdatePlan plan;
        private readonly Action<int, string> progress;
        private readonly Action<string> log;

        private InstallerAcquisition acquisition;
        private MilelixDataServicePause pause;
        private MilelixConfigBackup config;
        private string configFolder;
        private string temporary;
        private string installer;
        private string logPath;
        private bool exe;
        private readonly bool inPlace;

        internal string Cleared;
        internal string ClearedBackup;

        internal NativeInstallSteps(MilelixUpdatePlan plan, Action<int, string> progress, Action<string> log, bool inPlace = false)
        {
            this.plan = plan;
            this.progress = progress ?? delegate { };
            this.log = log ?? delegate { };
            this.inPlace = inPlace;
        }

        /// <summary>
        /// An in-place upgrade skips removal of the old version.
        /// </summary>
        public bool RemoveBeforeInstall { get { return !inPlace; } }
        /// <summary>
        /// Unresolved installations count as a previous install even though they are never
        /// uninstalled.
        /// </summary>
        public bool HadPreviousInstall { get { return plan.OldInstallations.Count > 0 || plan.UnresolvedInstallations.Count > 0; } }
        public string InstallerPath { get { return installer; } }
        public string LogPath { get { return logPath; } }
        internal InstallerAcquisition Acquisition { get { return acquisition; } }

        public void Log(string text) { log(text); }

        public void Progress(int percent, string text)
        {
            // The display cannot accept progress once the window is gone, and a
            // failing display must never undo an install that already happened.
            try { progress(percent, text); } catch (Exception) { }
        }

        public void Pause(int milliseconds) { Thread.Sleep(milliseconds); }

        public void Prepare()
        {
            MaintenanceSecurity.RequireAdministrator();
            UnifiedUpdate.PackageExtension(plan.InstallerUrl, UnifiedUpdate.TargetX64 ?? Environment.Is64BitOperatingSystem, UnifiedUpdate.AllowServerEdition, UnifiedUpdate.RequireServerEdition);
            // Only the extension decides whether the package is run as an .exe or through msiexec.
            exe = Path.GetExtension(plan.InstallerFileName).Equals(".exe", StringComparison.OrdinalIgnoreCase);
            // The GUID suffix keeps concurrent or repeated runs from sharing a temporary folder.
            temporary = Path.Combine(Path.GetTempPath(), "MilelixDeskUpdate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            installer = Path.Combine(temporary, plan.InstallerFileName);
            log("Install started; detected=" + plan.DetectedVersion + "; required=" + plan.MinimumVersion + "; architecture=" + plan.ArchitectureLabel + "; previous=" + HadPreviousInstall + "; connection=" + UnifiedDirect.Describe());
        }

        public void Acquire()
        {
            // A second Acquire releases the previous acquisition before replacing it.
            if (acquisition != null) { acquisition.Dispose(); acquisition = null; }
            Progress(5, "در حال دریافت فایل نصب درسان‌دسک...");
            acquisition = InstallerCache.Acquire(
                plan.InstallerUrl, installer, InstallerCache.DefaultRoot,
                new InstallerHttpTransport(45000), progress, log);
            log("Installer acquired; reused=" + acquisition.Reused + "; final=" + acquisition.Record.FinalAddress + "; bytes=" + acquisition.Record.Length + "; sha256=" + acquisition.Record.Sha256);
        }

        public MilelixPackageInfo Inspect()
        {
            Progress(48, "در حال کنترل نسخه و امضای فایل نصب...");
            // Authenticode is not required for a site release. SignerProblem then judges the
            // signer with the site-release flag, so both kinds of package still get a signer
            // check.
            var package = MilelixDeskUpdater.InspectPackage(installer, exe, plan.MinimumVersion, plan.RequireAuthenticodeSignature && !plan.SiteRelease);
            var signer = UnifiedSiteUpdate.SignerProblem(package, plan.SiteRelease);
            if (signer != null) throw new InvalidOperationException(signer);
            // Refuses a downgrade relative to any known installation, including unresolved ones.
            // Installations whose version could not be parsed are ignored here rather than
            // blocking the install.
            if (plan.OldInstallations.Concat(plan.UnresolvedInstallations).Any(i => i.ParsedVersion != null && package.Version.CompareTo(i.ParsedVersion) < 0))
                throw new InvalidOperationException("نسخهٔ فایل نصب از نسخهٔ نصب‌شده قدیمی‌تر است؛ نسخهٔ پایین‌تر نصب نمی‌شود.");
            package.PackageLine = package.Checks(acquisition.Record.Length, acquisition.Record.Sha256);
            log("Package validated; ProductName=" + package.ProductName + "; ProductVersion=" + package.VersionText + "; SignatureStatus=" + package.SignatureStatus + "; Signer=" + package.Signer);
            return package;
        }

        public void SaveCache()
        {
            // Kept only now, when the file has finished the check that decides
            // whether it is installed at all.
            acquisition.CommitValidated(true);
        }

        public void StopRunning()
        {
            Progress(53, "در حال بستن درسان‌دسک قبلی...");
            // Stop the Milelix DATA service before the processes: some processes
            // talk to it, and losing it first lets them exit while it is still
            // holding the configuration the installer is about to read.
            pause = new MilelixDataServicePause(MilelixCleanInstall.RemovalRoots(plan.OldInstallations.Concat(plan.UnresolvedInstallations).ToList()), log);
            pause.Pause();
            // The predicate accepts every process set, so all matching processes are closed
            // without asking.
            MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(plan.OldInstallations, log), processes => true, log);
            MilelixProcessCloser.StopAll(log);
        }

        public void BackupConfig()
        {
            // Only the data root this installation actually uses.
            var root = MilelixDataFiles.Roots().Single(r => r.Key == "Roaming-0");
            configFolder = MilelixDataFiles.NewPrivateFolder("InstallConfig");
            var backup = new MilelixConfigBackup(root) { Skip = log };
            backup.Capture(configFolder);
            // An earlier attempt may already have saved it somewhere we no
            // longer know about. Reuse that one only if it is whole and names
            // the same data root, so a forgotten attempt is restored rather
            // than starting a second, contradicting copy of the same data.
            MilelixConfigBackup earlier = null;
            try { earlier = MilelixConfigHandoff.Load(root, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid()); }
            catch (Exception e) { log("Earlier pending config not usable: " + e.Message); }
            // A usable earlier handoff wins over the capture just made. The skipped count logged
            // below still comes from the fresh capture.
            config = earlier ?? backup;
            config.Skip = log;
            config.Verify();
            // From here on a forgotten install leaves this and the next launch
            // with something to put back.
            MilelixConfigHandoff.Save(config, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
            // Stating what was carried over and what was left behind keeps the
            // result page from having to guess afterwards.
            log("Config backup verified: " + config.Receipt.Path + "; files=" + config.Receipt.Files.Count + "; skipped=" + backup.Skipped);
        }

        public bool Uninstall()
        {
            var removable = plan.OldInstallations.ToList();
            try
            {
                var cleanup = MilelixRegistryCleanup.Scan(plan.OldInstallations, false);
                var cleanupResult = new MilelixUpdateResult();
                removable = MilelixReinstallCleanup.Complete(
                    plan.OldInstallations, cleanup, true, s => true,
                    (entries, notes) => MilelixRegistryCleanup.Execute(entries, notes, false),
                    cleanupResult);
                foreach (var line in cleanupResult.LogLines) log(line);
            }
            catch (Exception e) { log("Registry cleanup before removal skipped: " + e.GetBaseException().Message); }
            var restart = false;
            var broken = new List<string>();
            var failures = new List<string>();
            // The registry cleanup may have shrunk the removable list. If it threw, the full list
            // from the plan is used instead.
            foreach (var command in MilelixDeskUpdater.BuildUninstallCommands(removable))
            {
                Progress(70, "در حال حذف نسخهٔ قبلی درسان‌دسک...");
                var args = command.Arguments;
                if (string.Equals(Path.GetFileName(command.FileName), "msiexec.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // A condensed log cannot say which introduced bytes or keys
                    // survive the removal; a verbose one can.
                    try { var removeLog = MilelixMsiLogging.CreateLogPath(); args += " /L*V " + MilelixDeskUpdater.QuoteWindowsArgument(removeLog); log("Uninstall MSI log: " + removeLog); }
                    catch (Exception e) { log("Uninstall log unavailable: " + e.Message); }
                }
                var exit = MilelixDeskUpdater.RunElevated(command.FileName, args, 900000, "حذف نسخهٔ قبلی", null);
                log("Uninstall; item=" + command.Description + "; exitCode=" + exit);
                // Exit codes 3010 and 1641 are the Windows Installer codes for "succeeded, restart
                // required" and "succeeded, restart started", so they count as success and only
                // set the restart flag. 1618 means another installation is already running. That
                // is never treated as a broken registration, because the product may still be
                // perfectly intact. Any other nonzero code first tries ForgetBroken, and a
                // registration cleared that way is not recorded as a failure.
                if (exit == 3010 || exit == 1641) restart = true;
                else if (exit != 0) { if (exit != 1618 && ForgetBroken(command)) { broken.Add(command.Description); continue; } failures.Add(command.Description + " (کد " + exit + ")"); }
            }
            if (broken.Count > 0) Cleared = "ثبت نصب نیمه‌کارهٔ «" + string.Join("»، «", broken.ToArray()) + "» (فایل‌هایش دیگر روی دیسک نبود و حذف عادی‌اش خطا داد) پس از پشتیبان‌گیری از رجیستری پاک شد؛ پشتیبان: " + ClearedBackup;
            // This is thrown only after every command has run, so one failed removal does not stop
            // the others. The restart flag is lost when this throws.
            if (failures.Count > 0) throw new IOException("حذف نسخهٔ قبلی کامل نشد: " + string.Join("، ", failures.ToArray()) + "؛ نسخهٔ جدید روی آن نصب شد.");
            return restart;
        }

        // A registration whose product was never actually laid down cannot be
        // removed by Windows Installer: see MilelixMsiRegistration.
        private bool ForgetBroken(MilelixDeskUpdater.UninstallCommand command)
        {
            var info = command.Installation;
            try
            {
                if (!MilelixMsiRegistration.Eligible(info)) return false;
                // A registration is forgotten only when the program files are gone. A failed
                // removal with files present stays a real failure.
                if (!MilelixMsiRegistration.FilesGone(info, MilelixMsiRegistration.FolderHasApp)) { log("Removal failed but the program files are still there; registration kept: " + info.DisplayText); return false; }
                // One backup folder is shared by every broken registration cleared in this run,
                // and its path ends up in Cleared.
                if (ClearedBackup == null) ClearedBackup = MilelixDataFiles.NewPrivateFolder("MsiRegistration");
                // The backup subfolder is named from the product code, then the registry key name,
                // then a fixed name as a last resort.
                var folder = MilelixMsiRegistration.Pack(info.ProductCode) ?? MilelixMsiRegistration.Pack(info.RegistryKeyName) ?? "product";
                var r = MilelixMsiRegistration.Forget(info, Path.Combine(ClearedBackup, folder), new NativeMsiRegistrationOps(log));
                log("Broken registration of " + info.DisplayText + ": done=" + r.Done + "; removed=" + r.Removed.Count + (r.Error == null ? "" : "; error=" + r.Error));
                return r.Done;
            }
            catch (Exception e) { log("Broken registration cleanup skipped: " + e.GetBaseException().Message); return false; }
        }

        public int RunInstaller(int attempt)
        {
            // An .exe package is run directly with quiet MSI-style switches. It gets no retry
            // preparation and no verbose log, so LogPath stays null for it.
            if (exe) return MilelixDeskUpdater.RunElevated(installer, "/qn /norestart REBOOT=ReallySuppress", 900000, "نصب نسخه جدید", null);
            // A failed attempt may already have registered part of the product and
            // Windows Installer then refuses the next one outright. Restarting the
            // service and taking the package itself out of the temporary folder
            // clears both the refusal and the odds that an antivirus scan is still
            // holding that one file when Windows Installer goes to look at it.
            if (attempt > 1) PrepareRetry();
            // The verbose log shows why a step failed, and it costs nothing when
            // the install succeeds on the first try.
            try { logPath = MilelixMsiLogging.CreateLogPath(); }
            catch (Exception e) { logPath = null; log("MSI log unavailable: " + e.Message); }
            var msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            // Without a log path the install falls back to a passive install with no logging.
            var msiArguments = logPath != null
                ? MilelixMsiLogging.InstallArguments(installer, logPath)
                : "/i " + MilelixDeskUpdater.QuoteWindowsArgument(installer) + " /passive /norestart";
            return MilelixDeskUpdater.RunElevated(msiexec, msiArguments, 900000, "نصب نسخه جدید", null);
        }

        private string retryRoot;
        private string savedTmp;
        private string savedTemp;

        // Everything here is only in aid of the retry that may follow a refusal;
        // on success the folder is removed and the variables are put back.
        private void PrepareRetry()
        {
            try
            {
                var stop = DiagnosticEngine.RunCommand(Path.Combine(Environment.SystemDirectory, "net.exe"), "stop msiserver /y", 30000);
                log("Retry: Windows Installer service stop exit=" + stop.ExitCode);
            }
            catch (Exception e) { log("Retry: msiserver stop: " + e.GetBaseException().Message); }
            try
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MilelixDesk-Diagnostic", "Install-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                var temp = Path.Combine(root, "tmp");
                Directory.CreateDirectory(temp);
                var copy = Path.Combine(root, Path.GetFileName(installer));
                File.Copy(installer, copy, true);
                // A copy that is not identical is a failure, not a second chance.
                if (!MilelixMsiRegistration.SameFile(copy, installer)) throw new IOException("کپی فایل نصب با اصل یکسان نیست.");
                // Later attempts and Cleanup use the copy from here on. Its folder is deleted only
                // on success, so a failed run leaves the copy and its verbose logs for diagnosis.
                installer = copy;
                retryRoot = root;
                // The caller's values are captured only on the first retry. Otherwise a third
                // attempt would save the second attempt's temporary folder as the value to put
                // back.
                if (savedTmp == null) { savedTmp = Environment.GetEnvironmentVariable("TMP") ?? ""; savedTemp = Environment.GetEnvironmentVariable("TEMP") ?? ""; }
                Environment.SetEnvironmentVariable("TMP", temp);
                Environment.SetEnvironmentVariable("TEMP", temp);
                log("Retry: package copied to " + copy + "; TMP/TEMP=" + temp);
            }
            catch (Exception e) { log("Retry: package copy skipped: " + e.GetBaseException().Message); }
        }

        public void RestoreConfig()
        {
            var root = MilelixDataFiles.Roots().Single(r => r.Key == "Roaming-0");
            var backup = config;
            if (inPlace && backup != null && backup.Receipt != null)
            {
                // An in-place upgrade restores nothing only when every backed-up file survived. If
                // even one file is missing, the whole backup is restored as for a removal.
                if (backup.Receipt.Files.All(f => File.Exists(f.Path)))
                {
                    log("In-place upgrade: config files are all present; nothing restored. Backup kept: " + backup.Receipt.Path);
                    // The pending marker is consumed here so the next launch does not restore over
                    // files that were already intact. A failure to consume it is only logged.
                    try { MilelixConfigHandoff.Consume(backup, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid()); }
                    catch (Exception e) { log("Pending config marker: " + e.Message); }
                    RestoreServiceIdentity(); return;
                }
            }
            // The config is null when BackupConfig did not run in this object. In that case the
            // handoff saved by an earlier run is the only source, and with none the current folder
            // is left untouched.
            if (backup == null)
            {
                backup = MilelixConfigHandoff.Load(root, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
                if (backup == null) { log("No config to restore; the existing config folder was left in place."); return; }
                if (configFolder == null) configFolder = MilelixDataFiles.NewPrivateFolder("InstallConfig");
            }
            backup.Skip = log;
            // Pauses the service again, because the installer may have restarted it and it could
            // otherwise hold the files being written back. The processes are then closed by the
            // strict scan of what is now installed, not by the old plan.
            try { if (pause != null) pause.Pause(); }
            catch (Exception e) { log("Service pause before restore: " + e.Message); }
            MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(DiagnosticEngine.FindInstalledApplicationsStrict(), log), processes => true, log);
            MilelixProcessCloser.StopAll(log);
            backup.Restore(configFolder, log);
            // The marker is consumed only after Restore returns. If Restore throws, the marker
            // stays and the next launch can still put the config back.
            MilelixConfigHandoff.Consume(backup, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
            RestoreServiceIdentity();
        }

        private void RestoreServiceIdentity()
        {
            // Does nothing unless an earlier step left a pending service-identity marker. Every
            // failure below is only logged, so the install result is unaffected.
            if (!MilelixServiceIdentity.Pending(MilelixServiceIdentity.PendingMarker)) return;
            try
            {
                if (pause != null) pause.Pause();
                MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(DiagnosticEngine.FindInstalledApplicationsStrict(), log), processes => true, log);
                MilelixProcessCloser.StopAll(log);
                // The identity is changed only when no program process is left running.
                MilelixDataServicePause.RequireNoRunningMilelix();
                MilelixServiceIdentity.Restore(MilelixServiceIdentity.PendingMarker, log);
            }
            catch (Exception e) { log("Service identity restore skipped: " + e.GetBaseException().Message); }
        }

        public void EnsureService()
        {
            var service = new MaintenanceResult();
            service.CreateFolder("InstallServiceLogs");
            try
            {
                NativeMilelixServiceSetup.Ensure(service, null);
            }
            finally { foreach (var line in service.Lines) log(line); }
        }

        public void Cleanup(bool installStarted, bool succeeded)
        {
            try { if (acquisition != null) acquisition.Dispose(); } catch (Exception) { }
            if (pause != null)
            {
                // Whether the data service is left stopped depends on whether the installer was
                // actually launched, not on whether it succeeded.
                pause.PreserveStopped = installStarted;
                pause.Dispose();
                foreach (var failure in pause.RestoreFailures) log("Service restore: " + failure);
            }
            // After a failed install the downloaded package is kept, so it is still on disk for a
            // later attempt or for inspection. It is deleted when the install succeeded or never
            // started.
            if (temporary != null && Directory.Exists(temporary) && (succeeded || !installStarted)) Directory.Delete(temporary, true);
            // Only this process is affected either way; put the caller's TMP back
            // rather than leaving the retry copy that is about to disappear.
            if (savedTmp != null) { Environment.SetEnvironmentVariable("TMP", savedTmp); Environment.SetEnvironmentVariable("TEMP", savedTemp); }
            try { if (retryRoot != null && succeeded && Directory.Exists(retryRoot)) Directory.Delete(retryRoot, true); }
            catch (Exception) { }
            if (Cleared != null) log(Cleared);
        }
    }




    internal sealed class InstalledState
    {
        internal string Version;
        internal bool Installed;
        internal string Executable;
        internal string Source;
    }
}
