/*
 * Seams for the clock repair and for the main update flow, so the logic can run against
 * substitutes. IClockOps covers status, measurement, assessment and resync. IUnifiedOperations
 * exposes install detection, version check, install, scan, repairs and reporting as single calls.
 * Check and Install each have a 64-bit counterpart with the same signature.
 */
using System;

namespace PrilaVia {
    interface IClockOps {
        WindowsTimeStatus Status(); ClockMeasurement Measure(); TimeRepairAssessment Assess();
        void PrepareLog(); CommandResult EnableAutoSync();
        /// <summary>
        /// SetUtc reports failure through its boolean result, with the reason in the out parameter.
        /// </summary>
        CommandResult Resync(); bool SetUtc(DateTime utc,out string error); void Log(string text);
    }
    interface IUnifiedOperations {
        InstalledState Installed(); InstallChoice ConfirmInstall(bool installed);
        string UnconfirmedInstall(); void RememberUnconfirmedInstall(string version);
        MaintenanceResult ConfigureDns(); MaintenanceResult PrepareClock();
        void WaitRetry(); UnifiedVersionResponse Check(string version);
        MilelixUpdateResult Install(string current,UnifiedVersionResponse response); DiagnosticRun Scan();
        MaintenanceResult RepairTime(); MilelixFinishOutcome Finish();
        MaintenanceResult CleanLeftovers(); MaintenanceResult FixFirewall();
        WrongCardOutcome FixWrongCard();
        bool ServerOs(); EditionVerdict Edition();
        UnifiedVersionResponse Check64(string version);
        MilelixUpdateResult Install64(string current,UnifiedVersionResponse response);
        void Report(string stage,string status,string detail);
    }
}
