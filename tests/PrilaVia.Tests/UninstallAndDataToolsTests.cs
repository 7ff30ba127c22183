/*
 * Tests the uninstall command builder, Windows argument quoting, the installer exit-code check,
 * the elevated process runner, the full-removal entry list, and data maintenance (backup, cache
 * cleanup and restore). Each test instance gets its own temporary folder. The constructor points
 * XDG_DATA_HOME into that folder, and Dispose puts the earlier value back and deletes the folder.
 * The helpers build fake installations, data roots and files there. Entries lists the names inside
 * a zip in a fixed order, so the tests can compare them with literal arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace PrilaVia.Tests {
// The uninstall commands and their quoting, the installer exit codes, the copies a full
// removal covers, and the data tools (connections backup, cache cleanup, restore of a backup).
// The private folders of the tool go to a temporary data folder (XDG_DATA_HOME under Mono).
public sealed class UninstallAndDataToolsTests : IDisposable {
    /// <summary>
    /// The "N" format gives a GUID without hyphens, so the folder name is unique and contains only
    /// plain characters.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "DataTools-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overwrites it (it may be null), so Dispose can restore the
    /// caller's environment.
    /// </summary>
    readonly string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public UninstallAndDataToolsTests() { Directory.CreateDirectory(temp); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "home")); }
    /// <summary>
    /// An IOException during cleanup is swallowed, so a leftover locked file does not turn a
    /// passing test into a failure.
    /// </summary>
    public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); try { Directory.Delete(temp, true); } catch (IOException) { } }

    /// <summary>
    /// The relative path uses forward slashes, which are converted to the platform separator.
    /// ageDays back-dates the write time: 30 makes the file a month old, and the cache test uses
    /// that to tell old files from new ones.
    /// </summary>
    string Put(string relative, string text, int ageDays = 0) {
        string path = Path.Combine(temp, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }
    /// <summary>
    /// RegistrySource ends up in the command description, so tests can see which of two duplicate
    /// entries was kept.
    /// </summary>
    static MilelixInstallationInfo Msi(string code, string source, bool flag = true, string uninstall = null) {
        return new MilelixInstallationInfo { DisplayName = "MilelixDesk", DisplayVersion = "1.2.3", ProductCode = code, WindowsInstaller = flag, UninstallString = uninstall, RegistrySource = source };
    }
    MilelixInstallationInfo Exe(string folder, string uninstall, string quiet = null) {
        return new MilelixInstallationInfo { DisplayName = "MilelixDesk", InstallLocation = Path.Combine(temp, folder), UninstallString = uninstall, QuietUninstallString = quiet, RegistrySource = "KnownInstallPath" };
    }
    /// <summary>
    /// The Key of each root becomes the folder under "Data/" in backup archives, for example
    /// Data/Roaming-0/config/....
    /// </summary>
    List<MilelixDataRoot> Roots() {
        return new List<MilelixDataRoot> {
            new MilelixDataRoot { Key = "Roaming-0", Kind = MilelixDataKind.Roaming, Path = Path.Combine(temp, "Roaming") },
            new MilelixDataRoot { Key = "ProgramFiles-0", Kind = MilelixDataKind.Install, Path = Path.Combine(temp, "Program") } };
    }
    /// <summary>
    /// Ordinal order puts uppercase before lowercase, so "Data/..." sorts before "README-FA.txt",
    /// which sorts before "backup-map.tsv".
    /// </summary>
    static List<string> Entries(string archive) { using (var zip = ZipFile.OpenRead(archive)) return zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToList(); }

    [Fact]
    public void WindowsInstallerCopiesAreRemovedQuietlyByProductCodeAndOnlyOnce() {
        const string code = "{0a1b2c3d-1111-2222-3333-444455556666}";
        // The first two entries share one lowercase product code, read from the 64-bit and 32-bit
        // views. The third is not flagged as a Windows Installer entry, but its MsiExec string
        // names its own code in another letter case.
        var commands = MilelixDeskUpdater.BuildUninstallCommands(new[] {
            Msi(code, "LocalMachine/Registry64/" + code), Msi(code, "LocalMachine/Registry32/" + code),
            Msi("{9a1b2c3d-1111-2222-3333-444455556666}", "CurrentUser/Registry64/legacy", false, "MsiExec.exe /X{9A1B2C3D-1111-2222-3333-444455556666}") });
        // Three inputs give two commands: the duplicate code collapses to its first entry, the
        // Registry64 one shown in the description.
        Assert.Equal(2, commands.Count);
        Assert.All(commands, c => Assert.Equal("msiexec.exe", Path.GetFileName(c.FileName)));
        // The product code is uppercased and the removal runs with no UI and no restart.
        Assert.Equal("/x {0A1B2C3D-1111-2222-3333-444455556666} /qn /norestart REBOOT=ReallySuppress", commands[0].Arguments);
        Assert.Equal("MilelixDesk 1.2.3 | LocalMachine/Registry64/" + code, commands[0].Description);
        // The third entry is still accepted, through the product code in its uninstall string.
        Assert.StartsWith("/x {9A1B2C3D-", commands[1].Arguments);
    }

    [Fact]
    public void OtherCopiesRunTheirOwnUninstallerFromTheirInstallFolder() {
        // Both executables must exist inside the install folder for a command to be built.
        string quiet = Put("Milelix Desk/uninstall.exe", "MZ"), normal = Put("Milelix Desk/unins000.exe", "MZ");
        var both = Exe("Milelix Desk", "\"" + normal + "\"", "\"" + quiet + "\" /S");
        var unquoted = Exe("Milelix Desk", normal + " /VERYSILENT /NORESTART");
        var commands = MilelixDeskUpdater.BuildUninstallCommands(new[] { both, unquoted });
        // The quiet uninstall string is chosen over the normal one. The unquoted string still
        // splits into the existing file and its switches.
        Assert.Equal(new[] { quiet, normal }, commands.Select(c => c.FileName));
        Assert.Equal(new[] { "/S", "/VERYSILENT /NORESTART" }, commands.Select(c => c.Arguments));
        // Each command keeps a reference to the installation it came from, not a copy.
        Assert.Same(unquoted, commands[1].Installation);
    }

    [Fact]
    public void UnsafeUninstallEntriesYieldNoCommand() {
        string shell = Put("MilelixDesk/cmd.exe", "MZ"), outside = Put("Elsewhere/unins000.exe", "MZ"), script = Put("MilelixDesk/remove.bat", "x");
        // Each entry is refused for one reason. The reasons are: a product code that is rejected
        // or differs from the one in its uninstall string; an executable that is a shell, a
        // script, missing, outside the install folder or given without a path; or an install
        // location that is absent or a drive root.
        var refused = new[] {
            Msi("{00000000-0000-0000-0000-000000000000}", "zero"),
            Msi("{0a1b2c3d-1111-2222-3333-444455556666}", "other", false, "MsiExec.exe /X{1A1B2C3D-1111-2222-3333-444455556666}"),
            Msi("not-a-guid", "text"),
            Exe("MilelixDesk", "\"" + shell + "\" /c rd /s /q C:\\"),
            Exe("MilelixDesk", "\"" + outside + "\""),
            Exe("MilelixDesk", "\"" + script + "\""),
            Exe("MilelixDesk", "\"" + Path.Combine(temp, "MilelixDesk", "missing.exe") + "\""),
            Exe("MilelixDesk", "unins000.exe /SILENT"),
            new MilelixInstallationInfo { DisplayName = "MilelixDesk", UninstallString = "\"" + outside + "\"" },
            new MilelixInstallationInfo { DisplayName = "MilelixDesk", InstallLocation = Path.GetPathRoot(temp), UninstallString = "\"" + outside + "\"" } };
        // The per-item check and the batch builder must agree, so the batch yields nothing at all.
        Assert.All(refused, item => Assert.False(MilelixDeskUpdater.CanBuildSafeUninstallCommand(item)));
        Assert.Empty(MilelixDeskUpdater.BuildUninstallCommands(refused));
    }

    /// <summary>
    /// Backslashes are doubled only before a quote or the closing quote, and each embedded quote
    /// gets a backslash. For example, C:\Backups\ becomes "C:\Backups\\" and a\"b becomes "a\\\"b".
    /// A UNC prefix is left alone, and an empty value still becomes "".
    /// </summary>
    [Theory]
    [InlineData("C:\\Program Files\\MilelixDesk\\dorsandesk.exe", "\"C:\\Program Files\\MilelixDesk\\dorsandesk.exe\"")]
    [InlineData("C:\\Backups\\", "\"C:\\Backups\\\\\"")]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("\\\\server\\share", "\"\\\\server\\share\"")]
    [InlineData("", "\"\"")]
    public void ArgumentsAreQuotedTheWayWindowsSplitsThem(string value, string quoted) {
        Assert.Equal(quoted, MilelixDeskUpdater.QuoteWindowsArgument(value));
    }

    /// <summary>
    /// 1605 counts as success only during an uninstall. 1603 fails even then, and 1618 fails during
    /// an install.
    /// </summary>
    [Theory]
    [InlineData(1605, false, false)]
    [InlineData(1605, true, true)]
    [InlineData(1603, true, false)]
    [InlineData(1618, false, false)]
    public void InstallerExitCodesCountAsSuccessOnlyWhenTheyMeanIt(int code, bool uninstall, bool success) {
        Assert.Equal(success, MilelixDeskUpdater.IsSuccessfulInstallerExitCode(code, uninstall));
    }

    [Fact]
    public void RunElevatedReturnsTheExitCodeAndNamesTheStageOnTimeout() {
        var lines = new List<string>();
        // Runs /bin/sh, so this test needs a Unix shell. The child's exit code is returned
        // unchanged and also reported to the log callback.
        Assert.Equal(7, MilelixDeskUpdater.RunElevated("/bin/sh", "-c \"exit 7\"", 10000, "حذف", lines.Add));
        Assert.Contains(lines, l => l.Contains("exit code 7"));
        // A limit of 200 against a three-second sleep forces the timeout. The log callback may be
        // null, and the exception message starts with the stage name that was passed in.
        var late = Assert.Throws<IOException>(() => MilelixDeskUpdater.RunElevated("/bin/sh", "-c \"sleep 3\"", 200, "نصب نسخه جدید", null));
        Assert.StartsWith("نصب نسخه جدید", late.Message);
    }

    [Fact]
    public void FullRemovalCoversEveryCopyOnce() {
        // The registered copy appears twice, once as old and once as unresolved with the same code
        // and source. The two other copies are executables in different folders.
        var plan = new MilelixUpdatePlan();
        var registered = Msi("{0a1b2c3d-1111-2222-3333-444455556666}", "LocalMachine/Registry64/{0a1b2c3d-1111-2222-3333-444455556666}");
        plan.OldInstallations.Add(registered);
        plan.UnresolvedInstallations.Add(Msi(registered.ProductCode, registered.RegistrySource));
        plan.UnresolvedInstallations.Add(Exe("A/MilelixDesk", "\"a\" --uninstall"));
        plan.UnresolvedInstallations.Add(Exe("B/MilelixDesk", "\"b\" --uninstall"));
        var entries = NativeMilelixFullRemoval.Entries(plan);
        // Four inputs give three entries. The duplicate collapses, and the object from
        // OldInstallations comes first.
        Assert.Equal(3, entries.Count);
        Assert.Same(registered, entries[0]);
    }

    [Fact]
    public void ConnectionsBackupHoldsTheSettingsAndTheRestoreButtonAcceptsIt() {
        Put("Roaming/config/MilelixDesk2.toml", "password = 'x'");
        Put("Roaming/peers/abc.toml", "peer");
        Put("Roaming/log/app.log", "log");
        Put("Roaming/cache/a.tmp", "temp", 30);
        Put("Program/MilelixDesk.toml", "relay = 'x'");
        Put("Program/dorsandesk.exe", "MZ");
        var roots = Roots();
        // false asks for a backup only, into the chosen folder.
        MaintenanceResult r = MilelixDataMaintenance.Run(roots, false, Path.Combine(temp, "Chosen"));
        Assert.True(r.Success, r.Message);
        Assert.True(r.DataBackupVerified);
        // The backup goes into a new subfolder of the chosen folder, not into the folder itself.
        Assert.Equal(Path.Combine(temp, "Chosen"), Path.GetDirectoryName(r.DataBackupFolder));
        string archive = Path.Combine(r.DataBackupFolder, "MilelixDesk-Connections-Backup.zip");
        // Only the .toml settings from both roots are archived. The log, the cache file and the
        // executable are left out, and three metadata files are added.
        Assert.Equal(new[] { "Data/ProgramFiles-0/MilelixDesk.toml", "Data/Roaming-0/config/MilelixDesk2.toml", "Data/Roaming-0/peers/abc.toml", "README-FA.txt", "backup-map.tsv", "manifest.tsv" }, Entries(archive));
        Assert.Contains(archive, r.Message);
        Assert.True(File.Exists(r.LogPath));
        // A restore inspection of the new archive sees exactly the three data entries.
        Assert.Equal(3, MilelixDataRestore.Inspect(archive, roots).Items.Count);
        // A backup alone removes nothing, so nothing counts as changed.
        Assert.False(r.Changed);
    }

    [Fact]
    public void BackupWithNothingToSaveFailsWithoutAnArchive() {
        Put("Roaming/log/app.log", "log");
        MaintenanceResult r = MilelixDataMaintenance.Run(Roots(), false, Path.Combine(temp, "Chosen"));
        Assert.False(r.Success);
        Assert.Null(r.DataBackupFolder);
        // With nothing to save, even the chosen folder is not created.
        Assert.False(Directory.Exists(Path.Combine(temp, "Chosen")));
    }

    [Fact]
    public void CacheCleanupDeletesOnlyOldDisposableFilesAfterBackingThemUp() {
        // Thirty-day-old files under cache, temp and log are candidates, while the fresh cache
        // file, the config file and the install-folder log are not.
        string oldCache = Put("Roaming/cache/gpu/a.bin", "old", 30), newCache = Put("Roaming/cache/b.bin", "new");
        string oldTemp = Put("Roaming/temp/x.dat", "old", 30), oldLog = Put("Roaming/log/app.log", "old log", 30);
        string config = Put("Roaming/config/MilelixDesk2.toml", "keep", 30), program = Put("Program/logs/setup.log", "keep", 30);
        MaintenanceResult r = MilelixDataMaintenance.Run(Roots(), true, null);
        Assert.True(r.Success, r.Message);
        Assert.True(r.Changed);
        Assert.Equal(0, r.Removed);
        Assert.All(new[] { oldCache, oldTemp, oldLog }, p => Assert.False(File.Exists(p)));
        Assert.All(new[] { newCache, config, program }, p => Assert.True(File.Exists(p)));
        // Folders left empty by the cleanup are removed, but the log folder itself stays.
        Assert.False(Directory.Exists(Path.Combine(temp, "Roaming", "temp")));
        Assert.False(Directory.Exists(Path.Combine(temp, "Roaming", "cache", "gpu")));
        Assert.True(Directory.Exists(Path.Combine(temp, "Roaming", "log")));
        // The deleted files are archived before removal, under their root key.
        Assert.Equal(new[] { "Data/Roaming-0/cache/gpu/a.bin", "Data/Roaming-0/log/app.log", "Data/Roaming-0/temp/x.dat", "README-FA.txt", "backup-map.tsv", "manifest.tsv" },
            Entries(Path.Combine(r.DataBackupFolder, "MilelixDesk-Cache-Backup.zip")));
    }

    [Fact]
    public void RestorePutsTheBackupBackAndRefusesAnArchiveChangedSinceItWasChecked() {
        string config = Put("Roaming/config/MilelixDesk2.toml", "password = 'old'");
        var roots = Roots();
        MaintenanceResult backup = MilelixDataMaintenance.Run(roots, false, Path.Combine(temp, "Chosen"));
        string archive = Path.Combine(backup.DataBackupFolder, "MilelixDesk-Connections-Backup.zip");
        // The live file is changed after the backup, so the restore has something visible to undo.
        File.WriteAllText(config, "password = 'new'");
        MilelixRestorePlan plan = MilelixDataRestore.Inspect(archive, roots);
        // The current file is first saved into Before-Restore.zip and then overwritten from the
        // archive.
        MaintenanceResult r = DiagnosticForm.ExecuteRestore(plan, roots);
        Assert.True(r.Success, r.Message);
        Assert.True(r.Changed);
        Assert.Equal("password = 'old'", File.ReadAllText(config));
        Assert.Contains("Data/Roaming-0/config/MilelixDesk2.toml", Entries(Path.Combine(r.DataBackupFolder, "Before-Restore.zip")));

        // The plan was inspected before this change to the archive. Adding an entry must make the
        // same plan be refused, leaving the newest file content untouched.
        File.WriteAllText(config, "password = 'newest'");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update)) zip.CreateEntry("extra.txt");
        MaintenanceResult refused = DiagnosticForm.ExecuteRestore(plan, roots);
        Assert.False(refused.Success);
        Assert.False(refused.Changed);
        Assert.Equal("password = 'newest'", File.ReadAllText(config));
    }

    [Fact]
    public void NoProductFileMeansNoExecutableUnlessOneIsRequired() {
        // A file with the product's name but only "MZ" as content is not accepted as the product
        // file, and neither is a bare file name.
        string fake = Put("MilelixDesk/dorsandesk.exe", "MZ");
        Assert.False(NativeMilelixServiceSetup.ProductFile(fake));
        Assert.False(NativeMilelixServiceSetup.ProductFile("dorsandesk.exe"));
        // With null given, the search finds nothing. It returns null when no executable is
        // required and throws IOException when one is.
        var setup = new NativeMilelixServiceSetup(null);
        Assert.Null(setup.FindExecutable(false));
        Assert.Throws<IOException>(() => setup.FindExecutable(true));
    }
}
}
