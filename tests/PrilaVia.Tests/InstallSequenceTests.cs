using System;
using System.Collections.Generic;
using Xunit;

namespace PrilaVia.Tests {
public class InstallSequenceTests {
    // The install sequence with every outside step recorded instead of done; the installer answers
    // with the given exit codes, one per attempt.
    sealed class Steps : IInstallSteps {
        readonly Queue<int> codes; internal readonly List<string> Done = new List<string>();
        internal Steps(params int[] codes) { this.codes = new Queue<int>(codes); }
        public bool HadPreviousInstall { get { return true; } }
        public bool RemoveBeforeInstall { get { return true; } }
        public string InstallerPath { get { return "/tmp/MilelixDesk.msi"; } }
        public string LogPath { get { return null; } }
        public void Prepare() { } public void Acquire() { }
        public MilelixPackageInfo Inspect() { return new MilelixPackageInfo { VersionText = "10.9.0" }; }
        public int RunInstaller(int attempt) { Done.Add("install" + attempt); return codes.Dequeue(); }
        public void SaveCache() { } public void StopRunning() { } public void BackupConfig() { }
        public bool Uninstall() { Done.Add("uninstall"); return false; }
        public void RestoreConfig() { Done.Add("restore"); } public void EnsureService() { Done.Add("service"); }
        public void Cleanup(bool installStarted, bool succeeded) { } public void Log(string text) { }
        public void Progress(int percent, string text) { } public void Pause(int milliseconds) { }
    }

    // 0, 3010 and 1641 are success (the last two ask for a restart, so the service step waits);
    // any other code is retried once and then reported with its explanation and the package path.
    [Theory]
    [InlineData(new[] { 0 }, true, false)]
    [InlineData(new[] { 3010 }, true, true)]
    [InlineData(new[] { 1618, 0 }, true, false)]
    [InlineData(new[] { 1603, 1603 }, false, false)]
    public void InstallerExitCodesDecideSuccess(int[] codes, bool success, bool restart) {
        var steps = new Steps(codes);
        var result = UnifiedInstall.Run(steps);
        Assert.Equal(success, result.Success);
        Assert.Equal(restart, result.RestartRequired);
        Assert.Equal(codes.Length, steps.Done.FindAll(s => s.StartsWith("install")).Count);
        Assert.Equal(success && !restart, steps.Done.Contains("service"));
        Assert.Contains("restore", steps.Done);
        if (!success) { Assert.Contains("1603", result.FailureReason); Assert.Contains("/tmp/MilelixDesk.msi", result.FailureReason); }
    }

    // A plan whose previous installs cannot all be removed safely is refused before anything is
    // downloaded, unless it was made to install beside them.
    [Fact]
    public void UpdateRefusesUnresolvedInstallsUnlessAllowed() {
        var plan = new MilelixUpdatePlan { InstallerUrl = "https://downloads.example/download/desk-windows-x86_64.msi", InstallerFileName = "MilelixDesk-windows-x86_64.msi" };
        plan.OldInstallations.Add(new MilelixInstallationInfo { DisplayName = "MilelixDesk", DisplayVersion = "10.1" });
        plan.UnresolvedInstallations.Add(new MilelixInstallationInfo { DisplayName = "MilelixDesk", DisplayVersion = "9.0" });
        var stages = new List<string>();
        var result = MilelixDeskUpdater.Execute(plan, null, s => true, p => true, stages.Add);
        Assert.False(result.Success);
        Assert.Equal(UnifiedInstall.StageUninstall, result.FailureStage);
        Assert.Equal(1, result.ExpectedUninstallCount);
        Assert.Empty(stages);
        Assert.False(result.UninstallStarted || result.InstallStarted);
    }
}
}
