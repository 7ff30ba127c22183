using System.Collections.Generic;

namespace PrilaVia
{
    /// <summary>
    /// Flags default to false, counts to zero and text to null until set. A null InstallerExitCode
    /// means no exit code was recorded.
    /// </summary>
    internal sealed class MilelixUpdateResult
    {
        internal bool Success, Cancelled, DirectInstall, InstallStarted, UninstallStarted, UninstallPerformed, RestartRequired, InstallerReused,
            RandomIdResetRequested, RandomIdDataChanged, PreviousDataRemoved, ConfigBackupVerified, ConfigRestored;
        internal string Message, FailureStage, FailureReason, FailureGuidance, InstallerPath, InstallerCachePath, InstallerServerValidation, MsiLogPath,
            LogPath, PackageChecks, DataBackupDirectory, RegistryBackupDirectory, RegistryCleanupLogPath;
        internal int? InstallerExitCode;
        internal int RegistryEntriesRemoved, ExpectedUninstallCount;
        internal readonly List<string> LogLines = new List<string>();
        internal readonly List<string> Warnings = new List<string>();
    }
}
