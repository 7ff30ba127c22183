using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    /// <summary>
    /// Full removal on this computer: the config is backed up and handed to the next reinstall,
    /// then every installed copy, the product's services, its folders and its remainders
    /// (firewall rules, shortcuts, registry values) are removed and their absence verified.
    /// </summary>
    internal sealed class NativeMilelixFullRemoval : IMilelixFullRemoval, IDisposable
    {
        readonly MilelixUpdatePlan plan;
        readonly MaintenanceResult r;
        readonly Func<List<RunningMilelixProcess>, bool> confirmClose;
        List<MilelixInstallationInfo> entries;
        MilelixCleanInstall clean;
        MilelixDataServicePause pause;

        internal NativeMilelixFullRemoval(MilelixUpdatePlan plan, MaintenanceResult result, Func<List<RunningMilelixProcess>, bool> confirmClose)
        { this.plan = plan; r = result; this.confirmClose = confirmClose; }

        /// <summary>
        /// Every copy of the plan, removable or not, each once: the same registry entry or the same
        /// folder and command found twice counts once.
        /// </summary>
        internal static List<MilelixInstallationInfo> Entries(MilelixUpdatePlan plan)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return plan.OldInstallations.Concat(plan.UnresolvedInstallations)
                .Where(i => i != null && seen.Add((i.RegistrySource ?? "") + "|" + (i.InstallLocation ?? "") + "|" + (i.UninstallString ?? ""))).ToList();
        }

        public void PrepareAndBackup()
        {
            MaintenanceSecurity.RequireAdministrator();
            entries = Entries(plan);
            foreach (MilelixInstallationInfo item in entries) r.Log("Installed copy: " + item.DisplayText + " | " + item.RegistrySource + " | " + item.InstallLocation);
            clean = new MilelixCleanInstall(entries, r.Log);
            pause = new MilelixDataServicePause(clean.Roots, r.Log);
            pause.Pause();
            MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(entries, r.Log), confirmClose, r.Log);
            MilelixProcessCloser.StopAll(r.Log);
            clean.Prepare();
            r.DataBackupFolder = clean.Folder; r.DataBackupVerified = true;
            // The service's own ID and key, and the user's config, wait for the next reinstall,
            // which puts both back.
            MilelixServiceIdentity.Capture(MilelixServiceIdentity.ServiceConfigFiles(), clean.Folder, MilelixServiceIdentity.PendingMarker, r.Log);
            MilelixConfigHandoff.Save(clean.Config, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
            r.Log("Config handed to the next reinstall: " + MilelixConfigHandoff.PendingPath);
        }

        /// <summary>
        /// Runs every safe uninstall command, then deletes the product services left behind. A copy
        /// without a safe command stays for VerifyAbsent to report.
        /// </summary>
        public void RemoveInstallations()
        {
            var commands = MilelixDeskUpdater.BuildUninstallCommands(entries);
            foreach (MilelixInstallationInfo item in entries.Where(i => !commands.Any(c => c.Installation == i)))
                r.Log("No safe uninstall command: " + item.DisplayText + " | " + item.RegistrySource);
            var failures = new List<string>();
            foreach (MilelixDeskUpdater.UninstallCommand command in commands)
            {
                string args = command.Arguments;
                if (string.Equals(Path.GetFileName(command.FileName), "msiexec.exe", StringComparison.OrdinalIgnoreCase))
                {
                    try { string removeLog = MilelixMsiLogging.CreateLogPath(); args += " /L*V " + MilelixDeskUpdater.QuoteWindowsArgument(removeLog); r.Log("Uninstall MSI log: " + removeLog); }
                    catch (Exception e) { r.Log("Uninstall log unavailable: " + e.Message); }
                }
                int exit = MilelixDeskUpdater.RunElevated(command.FileName, args, 900000, "حذف درسان‌دسک", r.Log);
                r.Log("Uninstall; item=" + command.Description + "; exitCode=" + exit);
                if (MilelixDeskUpdater.IsSuccessfulInstallerExitCode(exit, true)) r.Changed = true;
                else failures.Add(command.Description + " (کد " + exit + ")");
            }
            MilelixProcessCloser.StopAll(r.Log);
            new NativeMilelixServiceSetup(r.Log).Command(null, false);
            if (failures.Count > 0) throw new IOException("حذف این نسخه‌ها کامل نشد: " + string.Join("، ", failures.ToArray()));
        }

        public void RemoveRemainders()
        {
            clean.Apply();
            if (clean.Changed) r.Changed = true;
            MilelixRemovalRemainders.Run(clean.Roots, true, r.Log);
        }

        public void VerifyAbsent()
        {
            var left = DiagnosticEngine.FindInstalledApplicationsStrict();
            if (left.Count > 0) throw new IOException("این نسخه‌ها هنوز در فهرست برنامه‌های نصب‌شده‌اند: " + string.Join("، ", left.Select(i => i.DisplayText).ToArray()));
            new NativeMilelixServiceSetup(r.Log).Verify(null, false);
            MilelixDataServicePause.RequireNoRunningMilelix();
            clean.Tree.RequireAbsent();
            MilelixRemovalRemainders.Run(clean.Roots, false, r.Log);
            r.Log("Absence verified: installations, services, processes, folders and remainders.");
        }

        // Nothing is started again: the services were removed with the product.
        public void Dispose()
        {
            if (pause == null) return;
            pause.PreserveStopped = true;
            pause.Dispose();
        }
    }
}
