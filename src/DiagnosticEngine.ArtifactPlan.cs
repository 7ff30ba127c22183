using System;
using System.IO;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        // The saved-installer signature last offered, so a declined offer is not asked again on
        // every activation and timer tick of the same window.
        private static string offeredArtifact;

        // A saved installer is queued only while an earlier remove-then-install with it stopped
        // half way (its config handoff still waits for this account): then the same validated file
        // is offered to finish the job. A saved installer alone is just kept for next time.
        internal static MilelixUpdatePlan CreateArtifactUpdatePlan(string installerPath)
        {
            if (string.IsNullOrEmpty(installerPath) || !MilelixDeskUpdater.HasPendingReinstall(InstallerCache.DefaultRoot, Environment.Is64BitOperatingSystem)) return null;
            foreach (bool is64 in new[] { true, false })
            {
                string url = SelectWindowsInstallerUrl(is64);
                string saved = InstallerCache.FindSavedInstaller(InstallerCache.DefaultRoot, url);
                if (saved == null || !string.Equals(Path.GetFullPath(saved), Path.GetFullPath(installerPath), StringComparison.OrdinalIgnoreCase)) continue;
                string offer = saved + "|" + File.GetLastWriteTimeUtc(MilelixConfigHandoff.PendingPath).Ticks;
                if (offer == offeredArtifact) return null;
                offeredArtifact = offer;
                MilelixUpdatePlan plan = CreateManualReinstallPlan(false);
                // The plan takes the architecture of the file found, which may be the other one.
                plan.InstallerUrl = url;
                plan.InstallerFileName = Path.GetFileName(saved);
                plan.ArchitectureLabel = is64 ? "ویندوز ۶۴ بیت" : "ویندوز ۳۲ بیت";
                plan.RequireAuthenticodeSignature = is64;
                return plan;
            }
            return null;
        }
    }
}
