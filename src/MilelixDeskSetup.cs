/*
 * Seams for service setup, for finishing an install and for the install sequence. IInstallSteps
 * exposes each stage of the install as its own call, with progress, logging and pauses. Cleanup is
 * told whether the install began and whether it succeeded. RunInstaller takes an attempt number,
 * so callers can retry.
 */
using System;
namespace PrilaVia {
    interface IMilelixServiceSetup { string FindExecutable(bool required); void Command(string executable,bool install); void Verify(string executable,bool running); bool CommandPending { get; } }
    /// <summary>
    /// EnsureServiceElevated returns false and sets the out error when it cannot ensure the
    /// service.
    /// </summary>
    interface IMilelixFinishOperations { string FindExecutable(); bool ServiceRunning(string executable); void EnsureService(string executable); bool EnsureServiceElevated(out string error); void WaitForServer(); bool WindowOpen(); void LaunchWindow(string executable); void Wait(int milliseconds); }
    interface IInstallSteps { bool HadPreviousInstall { get; } bool RemoveBeforeInstall { get; } string InstallerPath { get; } string LogPath { get; } void Prepare(); void Acquire(); MilelixPackageInfo Inspect(); int RunInstaller(int attempt); void SaveCache(); void StopRunning(); void BackupConfig(); bool Uninstall(); void RestoreConfig(); void EnsureService(); void Cleanup(bool installStarted,bool succeeded); void Log(string text); void Progress(int percent,string text); void Pause(int milliseconds); }
}
