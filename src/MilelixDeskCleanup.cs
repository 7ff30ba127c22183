/*
 * Contracts for service repair, leftover cleanup and removal of old copies, kept behind
 * interfaces. Every service repair step except VerifyRunning receives the record returned by Read,
 * so they all act on one captured state. Leftover and old-copy operations return a backup location
 * as text before deletion. FreshRepairScope defaults to None.
 */
using System.Collections.Generic;

namespace PrilaVia {
    enum FreshRepairScope { None = 0, All, ErrorsOnly }
    interface IMilelixServiceRepair {
        MilelixServiceRecord Read(); void Backup(MilelixServiceRecord before);
        void Configure(MilelixServiceRecord before); void Stop(MilelixServiceRecord before);
        void Start(MilelixServiceRecord before); void VerifyRunning();
    }
    interface ILeftoverOps {
        List<MilelixInstallationInfo> Installed(); bool MsiProductInstalled(string productCode);
        bool FileExists(string path); bool DirectoryHasApp(string folder);
        string Backup(MilelixInstallationInfo info); void Delete(MilelixInstallationInfo info);
    }
    interface IOldCopyOps {
        /// <summary>
        /// Gather yields candidates, and Backup returns a location for a plan.
        /// </summary>
        bool Administrator { get; } List<CopyCandidate> Gather(); string Backup(CopyPlan plan);
        void StopService(string name); void DisableService(string name); void RepointService(string name,string executable);
        void StartService(string name); void DeleteRun(RunRef value); void Kill(int pid,string executable);
        int UninstallMsi(string productCode,string logFolder); bool Exists(string path); void Log(string text);
    }
}
