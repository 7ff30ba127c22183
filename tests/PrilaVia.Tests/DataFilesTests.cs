/*
 * Exercises the file-selection, scanning, backup, path and process-closing helpers against a
 * throwaway folder under the system temp directory. Each test instance makes its own folder in the
 * constructor and deletes it in Dispose. Put writes files into that folder with a chosen age, and
 * Link adds symbolic links, so scans and backups see real files on disk. Selection, disposability,
 * path and root rules are checked as direct calls. The closing test drives MilelixProcessCloser
 * through a fake whose process never exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace PrilaVia.Tests {
// The data roots, file selection, backup archive and path rules of MilelixDataFiles, and
// the jobs that rest on them (restore, process closing).
public sealed class DataFilesTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and the tests
    /// cannot see each other's files.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "DataFiles-" + Guid.NewGuid().ToString("N"));
    public DataFilesTests() { Directory.CreateDirectory(temp); }
    /// <summary>
    /// An IOException while deleting is swallowed, so a leftover file does not turn a passing test
    /// into a failure.
    /// </summary>
    public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

    /// <summary>
    /// Takes a forward-slash path relative to the temp folder and creates any missing parent
    /// folders. It then sets the last write time ageDays back from now, so scans that judge files
    /// by age see them as that old.
    /// </summary>
    string Put(string relative, string text, int ageDays = 0) {
        string path = Path.Combine(temp, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }
    /// <summary>
    /// Runs the ln program to make a symbolic link, so this helper and the test that uses it need
    /// ln to be on the PATH.
    /// </summary>
    static void Link(string target, string link) {
        using (Process p = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false })) p.WaitForExit();
    }
    /// <summary>
    /// A root under temp/Roaming with the key Roaming-0, the same key the backup archive uses as
    /// its Data/Roaming-0/ prefix.
    /// </summary>
    MilelixDataRoot Roaming() { return new MilelixDataRoot { Key = "Roaming-0", Kind = MilelixDataKind.Roaming, Path = Path.Combine(temp, "Roaming") }; }

    /// <summary>
    /// Each selection has its own rule. Backup keeps config and peers files at any age, and keeps a
    /// toml file in the install root. It leaves out logs, cache, shared_memory files and the
    /// install executable. For Cache, an 8-day-old log or temp file is taken and a 6-day-old log is
    /// not, and config, lock and install logs are never taken. Reset takes MilelixDesk.toml but not
    /// MilelixDesk2.toml, while All takes even the install executable.
    /// </summary>
    [Theory]
    [InlineData("config\\MilelixDesk2.toml", MilelixDataKind.Roaming, 0, MilelixDataSelection.Backup, true)]
    [InlineData("peers\\abc.toml", MilelixDataKind.Shared, 30, MilelixDataSelection.Backup, true)]
    [InlineData("log\\app.log", MilelixDataKind.Roaming, 30, MilelixDataSelection.Backup, false)]
    [InlineData("cache\\a.bin", MilelixDataKind.Local, 30, MilelixDataSelection.Backup, false)]
    [InlineData("config\\shared_memory0", MilelixDataKind.Local, 0, MilelixDataSelection.Backup, false)]
    [InlineData("dorsandesk.exe", MilelixDataKind.Install, 0, MilelixDataSelection.Backup, false)]
    [InlineData("MilelixDesk2.toml", MilelixDataKind.Install, 0, MilelixDataSelection.Backup, true)]
    [InlineData("log\\app.log", MilelixDataKind.Roaming, 8, MilelixDataSelection.Cache, true)]
    [InlineData("log\\app.log", MilelixDataKind.Roaming, 6, MilelixDataSelection.Cache, false)]
    [InlineData("temp\\x.dat", MilelixDataKind.Local, 8, MilelixDataSelection.Cache, true)]
    [InlineData("config\\MilelixDesk2.toml", MilelixDataKind.Roaming, 30, MilelixDataSelection.Cache, false)]
    [InlineData("app.lock", MilelixDataKind.Local, 30, MilelixDataSelection.Cache, false)]
    [InlineData("log\\install.log", MilelixDataKind.Install, 30, MilelixDataSelection.Cache, false)]
    [InlineData("config\\MilelixDesk.toml", MilelixDataKind.Roaming, 0, MilelixDataSelection.Reset, true)]
    [InlineData("config\\MilelixDesk2.toml", MilelixDataKind.Roaming, 0, MilelixDataSelection.Reset, false)]
    [InlineData("dorsandesk.exe", MilelixDataKind.Install, 0, MilelixDataSelection.All, true)]
    public void SelectionTakesOnlyTheFilesOfItsJob(string relative, object kind, int ageDays, object selection, bool selected) {
        // A fixed clock makes every age exact, so the 6-day and 8-day rows fall on the same side
        // of the cut whenever the test runs.
        DateTime now = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(selected, MilelixDataFiles.ShouldSelect(relative, (MilelixDataKind)kind, now.AddDays(-ageDays), now, (MilelixDataSelection)selection));
    }

    [Fact]
    public void RestoreLeavesDisposableFilesOut() {
        // IsDisposable takes forward-slash relatives. A .tmp file counts as disposable, and
        // restore refuses that same file for a Roaming root.
        Assert.True(MilelixDataFiles.IsDisposable("cache/x.bin"));
        Assert.True(MilelixDataFiles.IsDisposable("config/a.tmp"));
        Assert.False(MilelixDataRestore.IsRestorable("config/a.tmp", MilelixDataKind.Roaming));
        Assert.False(MilelixDataFiles.IsDisposable("config/MilelixDesk2.toml"));
    }

    [Fact]
    public void ScanNeverFollowsALink() {
        // The peers folder is a link that points outside the root.
        var root = Roaming();
        Put("Roaming/config/a.toml", "a");
        Put("Outside/secret.toml", "s");
        Link(Path.Combine(temp, "Outside"), Path.Combine(root.Path, "peers"));
        // Without a skip callback, meeting the link is an error. With one, the link is reported
        // and the scan goes on. Only the real file comes back, with a backslash-separated relative
        // path.
        Assert.Throws<IOException>(() => MilelixDataFiles.Scan(new[] { root }, MilelixDataSelection.All, DateTime.UtcNow));
        var skipped = new List<string>();
        var files = MilelixDataFiles.Scan(new[] { root }, MilelixDataSelection.All, DateTime.UtcNow, skipped.Add);
        Assert.Equal(new[] { "config\\a.toml" }, files.Select(f => f.Relative));
        Assert.Contains(skipped, s => s.Contains("peers"));
        // RequirePlainPath refuses a path whose parent folder is the link, even though the file
        // itself is real.
        Assert.Throws<IOException>(() => MilelixDataFiles.RequirePlainPath(Path.Combine(root.Path, "peers", "secret.toml")));
    }

    [Fact]
    public void BackupStopsWhenAFileChangedAfterTheScan() {
        var root = Roaming();
        string path = Put("Roaming/config/a.toml", "before");
        var files = MilelixDataFiles.Scan(new[] { root }, MilelixDataSelection.Backup, DateTime.UtcNow);
        File.WriteAllText(path, "after, longer");
        string archive = Path.Combine(temp, "a.zip");
        Assert.Throws<IOException>(() => MilelixDataFiles.Backup(files, archive, new[] { root }));
        Assert.False(File.Exists(archive));
        // A failed backup leaves neither the archive nor any .tmp file in the folder behind.
        Assert.Empty(Directory.GetFiles(temp, "*.tmp"));
    }

    [Fact]
    public void VerifyBackupRefusesAnArchiveThatNoLongerMatchesItsReceipt() {
        var root = Roaming();
        Put("Roaming/config/a.toml", "settings");
        var files = MilelixDataFiles.Scan(new[] { root }, MilelixDataSelection.Backup, DateTime.UtcNow);
        var dirs = new List<string> { "Data/Roaming-0/config/" };
        string archive = Path.Combine(temp, "a.zip");
        MilelixDataFiles.Backup(files, archive, new[] { root }, dirs);
        MilelixDataFiles.VerifyBackup(archive, files, dirs);
        Assert.Throws<IOException>(() => MilelixDataFiles.VerifyBackup(archive, files, new List<string>()));
        // Backup refuses to write over an archive that already exists.
        Assert.Throws<IOException>(() => MilelixDataFiles.Backup(files, archive, new[] { root }));
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update)) {
            zip.GetEntry("Data/Roaming-0/config/a.toml").Delete();
            // The replacement text has the same 8 characters as "settings", so only a check of the
            // content itself, not of the size, can catch the change.
            using (var writer = new StreamWriter(zip.CreateEntry("Data/Roaming-0/config/a.toml").Open())) writer.Write("settingz");
        }
        Assert.Throws<IOException>(() => MilelixDataFiles.VerifyBackup(archive, files, dirs));
    }

    [Fact]
    public void PathRulesTellInsideFromBesideAndRefuseRelativePaths() {
        string folder = Path.Combine(temp, "ab");
        Assert.True(MilelixDataFiles.Inside(Path.Combine(folder, "c"), folder + Path.DirectorySeparatorChar));
        Assert.False(MilelixDataFiles.Inside(folder, folder));
        Assert.False(MilelixDataFiles.Inside(Path.Combine(temp, "abc"), folder));
        Assert.Equal(folder, MilelixDataFiles.CleanPath(folder + Path.DirectorySeparatorChar));
        Assert.Throws<IOException>(() => MilelixDataFiles.RequirePlainPath("relative/file.txt"));
        // An absolute path that does not exist yet is accepted, and only a relative path is
        // refused.
        MilelixDataFiles.RequirePlainPath(Path.Combine(folder, "not", "there.txt"));
    }

    [Fact]
    public void RemoveEmptyTreeKeepsEveryFolderThatStillHoldsAFile() {
        Put("Report/kept/file.txt", "x");
        Directory.CreateDirectory(Path.Combine(temp, "Report", "empty", "deeper"));
        MilelixDataFiles.RemoveEmptyTree(Path.Combine(temp, "Report"));
        Assert.False(Directory.Exists(Path.Combine(temp, "Report", "empty")));
        Assert.True(File.Exists(Path.Combine(temp, "Report", "kept", "file.txt")));
    }

    [Fact]
    public void PrivateFoldersAreNewDatedFoldersUnderTheirParent() {
        // Both folders are made in quick succession under the same parent. The name has 8 digits,
        // then 6 digits, then 8 hex characters, and it is the hex part that keeps the two apart.
        string a = MilelixDataFiles.NewPrivateFolder("RegistryBackups", temp), b = MilelixDataFiles.NewPrivateFolder("RegistryBackups", temp);
        Assert.NotEqual(a, b);
        Assert.Equal(temp, Path.GetDirectoryName(a));
        Assert.Matches("^RegistryBackups-\\d{8}-\\d{6}-[0-9a-f]{8}$", Path.GetFileName(a));
        Assert.Empty(Directory.GetFileSystemEntries(a));
    }

    [Fact]
    public void RootsAndBackupRootAreKnownWithoutWindows() {
        var roots = MilelixDataFiles.Roots();
        Assert.Single(roots, r => r.Key == "Roaming-0" && r.Kind == MilelixDataKind.Roaming);
        Assert.All(roots, r => Assert.Matches("^[A-Za-z0-9_-]+$", r.Key));
        Assert.Equal(roots.Count, roots.Select(r => r.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.DoesNotContain(roots, r => roots.Any(o => MilelixDataFiles.Inside(r.Path, o.Path)));
        Assert.DoesNotContain(roots, r => MilelixDataFiles.Inside(MilelixDataFiles.DefaultBackupRoot, r.Path));
    }

    [Fact]
    public void RelaunchMustActForTheSameUser() {
        // The current user's own SID passes. A different SID and an empty string both raise
        // UnauthorizedAccessException.
        MilelixDataFiles.RequireSameUser(MilelixDataFiles.CurrentSid());
        Assert.Throws<UnauthorizedAccessException>(() => MilelixDataFiles.RequireSameUser("S-1-5-21-1-2-3-1001"));
        Assert.Throws<UnauthorizedAccessException>(() => MilelixDataFiles.RequireSameUser(""));
    }

    [Theory]
    [InlineData("\"C:\\Program Files\\MilelixDesk\\dorsandesk.exe\" --service", "MilelixDesk", true)]
    [InlineData("C:\\Program Files\\MilelixDesk\\dorsandesk.exe --service", "MilelixDesk", false)]
    [InlineData(null, null, false)]
    public void ServiceCommandIsCorrectOnlyInItsQuotedForm(string command, string name, bool correct) {
        var record = new MilelixServiceRecord { Name = name, Path = command, Executable = "C:\\Program Files\\MilelixDesk\\dorsandesk.exe" };
        Assert.Equal(name != null, record.Exists);
        Assert.Equal(correct, record.CorrectCommand);
    }

    [Fact]
    public void ClosingWithoutConsentForcesNothing() {
        var ops = new StuckProcesses();
        Assert.Throws<OperationCanceledException>(() => MilelixProcessCloser.EnsureClosed(ops, list => false, text => { }));
        Assert.Equal(1, ops.Requested);
        Assert.Equal(0, ops.Forced);
    }

    /// <summary>
    /// Reports a single process that ignores close requests and never exits, and counts how often
    /// each kind of closing is tried.
    /// </summary>
    sealed class StuckProcesses : ICloseProcessOperations {
        internal int Requested, Forced;
        public List<RunningMilelixProcess> Discover() { return new List<RunningMilelixProcess> { new RunningMilelixProcess { Id = 42, Session = 1, StartedUtcTicks = 1, Path = "/x/dorsandesk" } }; }
        public void RequestClose(RunningMilelixProcess item) { Requested++; }
        public bool WaitForExit(RunningMilelixProcess item, int milliseconds) { return false; }
        public void ForceClose(RunningMilelixProcess item) { Forced++; }
    }
}
}
