/*
 * Tests run against a fresh temp folder, with XDG_DATA_HOME pointed into it, and Dispose restores
 * the old value and deletes the folder. The update test serves release files and downloads from a
 * LoopbackHttp server and swaps ToolUpdater's static ReleaseFile and CmsLink, restoring them in
 * finally. The leftover and clock tests replace the registry, file system and external commands
 * with an in-memory ILeftoverOps and a scripted command runner. Both record each call, so the
 * tests can assert which steps ran and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PrilaVia.Tests {
// The unified run's report, this tool's own update (against a server on 127.0.0.1),
// what an uninstall leaves behind, and the troubleshooter's clock repair and recheck.
public sealed class ReportUpdateLeftoversAndClockTests : IDisposable {
    /// <summary>
    /// A new Guid per test instance keeps parallel or repeated runs from sharing a folder.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "Unified-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds the value seen before the test, possibly null, so Dispose can put it back.
    /// </summary>
    readonly string xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public ReportUpdateLeftoversAndClockTests() { Directory.CreateDirectory(temp); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data")); }
    public void Dispose() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        // An IOException while deleting is swallowed, so a file still held open does not fail an
        // otherwise passing test.
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    // ---- report
    [Fact]
    public void ReportHoldsFixesWarningsAndFailuresAndTheDesktopFileCarriesItWithTheLogs() {
        // Completed is true while Error is also set, and the summary's result line must still read
        // as failed.
        var outcome = new UnifiedOutcome { Completed = true, CurrentVersion = "10.9.7.190", AvailableVersion = "10.9.7.194", Error = "نصب ناموفق" };
        outcome.Repairs.Add("ساعت ویندوز: ساعت اصلاح شد");
        outcome.Warnings.Add("به‌روزرسانی: پاسخی نرسید");
        outcome.RepairWarnings["dns"] = "اتصال و DNS: تغییر نکرد";
        outcome.Healthy.Add("فایروال ویندوز: سالم");
        outcome.Scan = new DiagnosticRun();
        outcome.Scan.Results.Add(new DiagnosticResult { Level = DiagnosticLevel.Error, Title = "سرویس", Finding = "سرویس اجرا نیست", Solution = "سرویس را روشن کنید" });
        outcome.Scan.Results.Add(new DiagnosticResult { Level = DiagnosticLevel.Ok, Title = "شبکه", Finding = "سالم" });
        string runLog = Path.Combine(temp, "Run.txt");
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The run log names a path inside the user profile, and the zip check below expects that
        // profile path to be gone from the copied operation log.
        File.WriteAllText(runLog, "o | log of " + Path.Combine(profile, "x") + "\r\n");

        string folder = UnifiedReport.Save(outcome, runLog, Path.Combine(temp, "Reports"));
        string summary = File.ReadAllText(Path.Combine(folder, "گزارش-نتیجه.txt"));
        Assert.Contains("نتیجه: ناموفق", summary);
        Assert.Contains("نسخهٔ نصب‌شده: 10.9.7.190؛ نسخهٔ اعلام‌شده: 10.9.7.194", summary);
        Assert.Contains("اصلاح‌های انجام‌شده (1):\r\n- ساعت ویندوز: ساعت اصلاح شد", summary);
        // Attention: the warning, the failed repair, the scan's error with its solution, the error.
        Assert.Contains("موارد نیازمند بررسی (4):", summary);
        // The scan error is listed with its solution on an indented second line, while the Ok scan
        // result is left out of the summary.
        Assert.Contains("- سرویس: سرویس اجرا نیست\r\n  راهکار: سرویس را روشن کنید", summary);
        Assert.Contains("- اتصال و DNS: تغییر نکرد", summary);
        Assert.DoesNotContain("شبکه: سالم", summary);
        Assert.True(File.Exists(Path.Combine(folder, "گزارش-عملیات.txt")));

        string log = Path.Combine(temp, "logs", "MilelixDesk_rCURRENT.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        File.WriteAllText(log, "service line");
        // The existing log is stored under the logs folder with the prefix 001. The second
        // FileInfo points at a file that does not exist and adds no entry.
        string file = UnifiedReport.Export(folder, Path.Combine(temp, "Desktop"), new[] { new FileInfo(log), new FileInfo(Path.Combine(temp, "gone.log")) });
        using (ZipArchive zip = ZipFile.OpenRead(file)) {
            // Names are sorted ordinally, so the check does not depend on the order in which
            // Export writes its entries.
            Assert.Equal(new[] { "لاگ‌ها/001-MilelixDesk_rCURRENT.log", "گزارش-عملیات.txt", "گزارش-نتیجه.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            using (var reader = new StreamReader(zip.GetEntry("گزارش-عملیات.txt").Open())) Assert.DoesNotContain(profile, reader.ReadToEnd());
        }
        // A report folder that does not exist makes Export throw instead of writing an archive.
        Assert.Throws<DirectoryNotFoundException>(() => UnifiedReport.Export(Path.Combine(temp, "none"), temp, null));
    }

    // ---- tool update
    sealed class Site : IDisposable {
        readonly LoopbackHttp server;
        internal readonly Dictionary<string, Tuple<int, byte[], string>> Routes = new Dictionary<string, Tuple<int, byte[], string>>();
        internal readonly string Root;
        internal Site() { server = new LoopbackHttp(Serve); Root = server.Root; }
        void Serve(HttpListenerContext c) {
            Tuple<int, byte[], string> r;
            if (!Routes.TryGetValue(c.Request.Url.AbsolutePath, out r)) r = Tuple.Create(404, new byte[0], (string)null);
            c.Response.StatusCode = r.Item1;
            if (r.Item3 != null) c.Response.RedirectLocation = r.Item3;
            // The length is set before writing, so even the empty redirect and 404 bodies go out
            // with an explicit Content-Length.
            c.Response.ContentLength64 = r.Item2.Length;
            c.Response.OutputStream.Write(r.Item2, 0, r.Item2.Length);
            c.Response.Close();
        }
        internal void Text(string path, string text) { Routes[path] = Tuple.Create(200, Encoding.UTF8.GetBytes(text), (string)null); }
        public void Dispose() { server.Dispose(); }
    }
    /// <summary>
    /// Produces lowercase hex, the form written after sha256= in the release files below.
    /// </summary>
    static string Sha(byte[] data) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))); }

    [Fact]
    public void ToolReleaseIsTakenOnlyWhenNewerHashedAndFromItsOwnSite() {
        // Both links are static, so they are saved here and restored in finally, leaving later
        // tests on the defaults.
        string release = ToolUpdater.ReleaseFile, cms = ToolUpdater.CmsLink;
        using (var site = new Site()) try {
            ToolUpdater.ReleaseFile = site.Root + "release.txt";
            ToolUpdater.CmsLink = site.Root + "cms";
            // The body begins with MZ like a Windows executable and is padded to 202 bytes.
            byte[] exe = Encoding.ASCII.GetBytes("MZ" + new string('x', 200));
            // The release url points at latest.exe, which redirects with 302 to a file on the same
            // site. The download therefore has to follow a same-site redirect.
            site.Routes["/latest.exe"] = Tuple.Create(302, new byte[0], site.Root + "files/PrilaVia-3.5.7.exe");
            site.Routes["/files/PrilaVia-3.5.7.exe"] = Tuple.Create(200, exe, (string)null);
            site.Text("/release.txt", "version=3.5.7\r\nurl=latest.exe\r\nsha256=" + Sha(exe));
            ToolRelease found = ToolUpdater.Check();
            Assert.Equal("3.5.7", found.Version);
            Assert.False(found.FromCms);
            var percents = new List<int>();
            string path = ToolUpdater.Download(found, percents.Add);
            Assert.Equal(exe, File.ReadAllBytes(path));
            // Progress must finish at 100, and the downloaded file sits in a folder of its own,
            // which the test removes.
            Assert.Equal(100, percents.Last());
            Directory.Delete(Path.GetDirectoryName(path), true);

            // A file whose bytes do not match the published hash is deleted and refused.
            found.Sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() => ToolUpdater.Download(found, null));
            // A redirect off the release's site is refused before anything is fetched from it.
            site.Routes["/latest.exe"] = Tuple.Create(302, new byte[0], "http://localhost:1/x.exe");
            found.Sha256 = Sha(exe);
            Assert.Throws<InvalidDataException>(() => ToolUpdater.Download(found, null));

            // Not newer, unhashed, or on another site: no update. Without a release file the CMS link answers.
            site.Text("/release.txt", "version=3.5.6\r\nurl=latest.exe\r\nsha256=" + Sha(exe));
            Assert.Null(ToolUpdater.Check());
            site.Text("/release.txt", "version=3.6\r\nurl=latest.exe");
            Assert.Null(ToolUpdater.Check());
            site.Text("/release.txt", "version=3.6\r\nurl=https://downloads.example/x.exe\r\nsha256=" + Sha(exe));
            Assert.Null(ToolUpdater.Check());
            // With release.txt gone the server answers 404, and Check turns to the CMS link. That
            // link's root-relative url is resolved against the site root.
            site.Routes.Remove("/release.txt");
            site.Text("/cms", "version=3.6.0\r\nurl=/files/PrilaVia-3.5.7.exe\r\nsha256=" + Sha(exe));
            found = ToolUpdater.Check();
            Assert.True(found.FromCms);
            Assert.Equal(site.Root + "files/PrilaVia-3.5.7.exe", found.Url);
        } finally { ToolUpdater.ReleaseFile = release; ToolUpdater.CmsLink = cms; }
    }

    // ---- leftovers
    sealed class FakeLeftovers : ILeftoverOps {
        /// <summary>
        /// Answers ILeftoverOps from in-memory sets. An entry counts as present when its product
        /// code is in Msi, its uninstall program in Files or its install folder in Folders. Backup
        /// and Delete are recorded in Calls, and Backup throws for the entry named FailBackup.
        /// </summary>
        internal readonly List<MilelixInstallationInfo> Entries = new List<MilelixInstallationInfo>();
        /// <summary>
        /// Only product codes compare without regard to case; files and folders must match exactly.
        /// </summary>
        internal readonly HashSet<string> Msi = new HashSet<string>(StringComparer.OrdinalIgnoreCase), Files = new HashSet<string>(), Folders = new HashSet<string>();
        internal readonly List<string> Calls = new List<string>();
        internal string FailBackup;
        public List<MilelixInstallationInfo> Installed() { return Entries; }
        public bool MsiProductInstalled(string code) { return Msi.Contains(code); }
        public bool FileExists(string path) { return Files.Contains(path); }
        public bool DirectoryHasApp(string folder) { return Folders.Contains(folder); }
        public string Backup(MilelixInstallationInfo info) { if (info.DisplayName == FailBackup) throw new IOException("disk full"); Calls.Add("backup " + info.DisplayName); return "/b/" + info.DisplayName + ".reg"; }
        public void Delete(MilelixInstallationInfo info) { Calls.Add("delete " + info.DisplayName); }
    }
    /// <summary>
    /// RegistryKeyName falls back to the display name when no product code is given.
    /// </summary>
    static MilelixInstallationInfo Entry(string name, string code = null, string location = null, string uninstall = null) {
        return new MilelixInstallationInfo { DisplayName = name, DisplayVersion = "10.9.7.190", ProductCode = code, RegistryKeyName = code ?? name, InstallLocation = location, UninstallString = uninstall, RegistryHive = RegistryHive.LocalMachine, RegistryView = RegistryView.Registry64 };
    }

    [Fact]
    public void LeftoversAreBackedUpThenRemovedAndEntriesWithAnythingBehindThemAreKept() {
        var ops = new FakeLeftovers();
        ops.Entries.Add(Entry("registered", "{11111111-1111-1111-1111-111111111111}", null, "MsiExec.exe /X{11111111-1111-1111-1111-111111111111}"));
        ops.Entries.Add(Entry("files", null, "/opt/dd"));
        // The quoted uninstaller path must be taken from the command line without the /S switch,
        // so that it matches the path in Files.
        ops.Entries.Add(Entry("uninstaller", null, null, "\"/opt/x/uninst.exe\" /S"));
        ops.Entries.Add(Entry("gone-msi", "{22222222-2222-2222-2222-222222222222}", "/opt/old", "MsiExec.exe /X{22222222-2222-2222-2222-222222222222}"));
        ops.Entries.Add(Entry("gone-exe", null, null, "/opt/y/uninst.exe"));
        ops.Msi.Add("{11111111-1111-1111-1111-111111111111}");
        ops.Folders.Add("/opt/dd");
        ops.Files.Add("/opt/x/uninst.exe");
        var lines = new List<string>();
        MaintenanceResult r = UnifiedLeftovers.Clean(ops, lines.Add);
        // Only the two entries with nothing present behind them are touched, each backed up before
        // it is deleted. The other three each have one thing present, and each produces one kept
        // line.
        Assert.Equal(new[] { "backup gone-msi", "delete gone-msi", "backup gone-exe", "delete gone-exe" }, ops.Calls);
        Assert.True(r.Success && r.Changed);
        Assert.Equal(2, r.Removed);
        Assert.Equal(3, lines.Count(l => l.StartsWith("Leftovers: kept", StringComparison.Ordinal)));

        // A failed backup keeps the entry and fails the step; nothing left behind is healthy.
        ops.Calls.Clear(); ops.FailBackup = "gone-msi";
        r = UnifiedLeftovers.Clean(ops, null);
        Assert.Equal(new[] { "backup gone-exe", "delete gone-exe" }, ops.Calls);
        Assert.False(r.Success);
        Assert.Contains("disk full", r.Message);
        // Removing the two orphaned entries leaves only kept ones, so the clean succeeds without
        // changing anything.
        ops.Entries.RemoveRange(3, 2);
        r = UnifiedLeftovers.Clean(ops, null);
        Assert.True(r.Success && !r.Changed);
    }

    /// <summary>
    /// The cases expect that a quoted program ends at its closing quote. An unquoted path
    /// containing .exe ends after .exe even when it contains spaces; otherwise it ends at the first
    /// space. A blank line gives null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\dorsandesk\\dorsandesk.exe\" --tray", "C:\\Program Files\\dorsandesk\\dorsandesk.exe")]
    [InlineData("C:\\Program Files\\dorsandesk\\dorsandesk.exe --service", "C:\\Program Files\\dorsandesk\\dorsandesk.exe")]
    [InlineData("MsiExec.exe /X{11111111-1111-1111-1111-111111111111}", "MsiExec.exe")]
    [InlineData("rundll32 shell32.dll", "rundll32")]
    [InlineData("  ", null)]
    public void CommandPathIsTheProgramOfACommandLine(string line, string exe) {
        Assert.Equal(exe, UnifiedLeftovers.CommandPath(line));
    }

    [Fact]
    public void FoldersAndProductCodesCompareInOneForm() {
        // Folders compare after trimming spaces and quotes, dropping a trailing slash and ignoring
        // case, and null becomes empty. Product codes must be braced GUIDs, and the nil GUID is
        // not accepted.
        Assert.Equal(UnifiedLeftovers.NormalizeFolder(" \"/opt/Dorsan/\" "), UnifiedLeftovers.NormalizeFolder("/opt/dorsan"));
        Assert.Equal("", UnifiedLeftovers.NormalizeFolder(null));
        Assert.True(UnifiedLeftovers.IsGuid("{12345678-ABCD-EF01-2345-6789ABCDEF01}"));
        Assert.False(UnifiedLeftovers.IsGuid("12345678-ABCD-EF01-2345-6789ABCDEF01"));
        Assert.False(UnifiedLeftovers.IsGuid("{00000000-0000-0000-0000-000000000000}"));
    }

    // ---- clock
    [Theory]
    [InlineData(false, true, "NTP", false, "فقط در ویندوز")]
    [InlineData(true, true, "NTP", true, "سیاست سازمانی")]
    [InlineData(true, true, "NT5DS", false, "دامنهٔ سازمان")]
    [InlineData(true, false, "NTP", false, "مدیر سیستم")]
    [InlineData(true, true, "NTP", false, null)]
    public void ClockRepairIsAllowedOnlyOutsideOrganizationalControl(bool windows, bool admin, string type, bool policy, string reason) {
        // Across the rows, repair is allowed only with Windows, administrator rights, a time type
        // other than NT5DS and no policy flag. A null reason marks the allowed row.
        TimeRepairAssessment a = MilelixTimeRepair.Assess(windows, admin, type, policy);
        Assert.Equal(reason == null, a.CanRepair);
        if (reason != null) Assert.Contains(reason, a.Reason);
    }

    /// <summary>
    /// Verbose status output of a clock that is synchronized with no last sync error.
    /// </summary>
    const string Synced = "Leap Indicator: 0(no warning)\r\nStratum: 4 (secondary reference)\r\nSource: time.windows.com,0x8\r\nLast Sync Error: 0 (The command completed successfully.)\r\n";
    /// <summary>
    /// Every call returns exit code 0. A /query call gets Synced, a /stripchart call gets the given
    /// chart, and anything else gets ok.
    /// </summary>
    static Func<string, string, int, CommandResult> Runner(List<string> calls, string chart) {
        return (file, args, timeout) => {
            calls.Add(file + " " + args);
            string output = args.StartsWith("/query", StringComparison.Ordinal) ? Synced : args.StartsWith("/stripchart", StringComparison.Ordinal) ? chart : "ok";
            return new CommandResult { ExitCode = 0, Output = output };
        };
    }

    /// <summary>
    /// Each chart gives two samples. The +0.5 s and -0.8 s offsets verify, +12 s and +12.5 s are
    /// too large, and an error line counts as no response, which fails and is marked inconclusive.
    /// </summary>
    [Theory]
    [InlineData("12:00:01, d:+00.0312s o:+00.5000s\r\n12:00:03, d:+00.0300s o:-00.8000s", TimeVerificationState.Verified, true, false)]
    [InlineData("12:00:01, d:+00.0312s o:+12.0000s\r\n12:00:03, d:+00.0300s o:+12.5000s", TimeVerificationState.OffsetTooLarge, false, false)]
    [InlineData("12:00:01, error: 0x800705B4", TimeVerificationState.NoResponse, false, true)]
    public void RecheckJudgesTheMeasuredPair(string chart, object state, bool success, bool inconclusive) {
        var calls = new List<string>();
        // The recheck runs only the status query and stripchart, so it applies no settings and
        // still reads the Windows status as synchronized.
        MaintenanceResult r = MilelixTimeRepair.Recheck(Runner(calls, chart), () => { });
        Assert.Equal((TimeVerificationState)state, r.ClockVerification.State);
        Assert.Equal(success, r.Success);
        Assert.Equal(inconclusive, r.VerificationInconclusive);
        Assert.Equal(WindowsTimeSyncState.Synchronized, r.ClockWindowsStatus.State);
        Assert.False(r.ClockSettingsApplied);
        Assert.DoesNotContain(calls, c => !c.StartsWith("w32tm.exe /query", StringComparison.Ordinal) && !c.StartsWith("w32tm.exe /stripchart", StringComparison.Ordinal));
    }

    [Fact]
    public void RepairSetsTehranAndThePeersResyncsAndFillsTheClockFields() {
        var calls = new List<string>();
        // The chart's offsets of +0.5 s and +0.2 s let the repaired clock verify.
        MaintenanceResult r = MilelixTimeRepair.Execute(Runner(calls, "12:00:01, d:+00.0312s o:+00.5000s\r\n12:00:03, d:+00.0300s o:+00.2000s"),
            () => new TimeRepairAssessment { CanRepair = true }, () => { });
        Assert.True(r.Success && r.Changed && r.ClockSettingsApplied && r.ClockResyncSucceeded);
        Assert.Equal("Iran Standard Time", r.ClockZone);
        Assert.Equal("time.windows.com", r.ClockConfiguredServer);
        Assert.NotNull(r.ClockGuidance);
        Assert.True(File.Exists(r.LogPath));
        Assert.Contains("tzutil.exe /s \"Iran Standard Time\"", calls);
        // The manual peer list must begin with the two named servers in this order, with their
        // flags as written.
        Assert.Contains(calls, c => c.StartsWith("w32tm.exe /config /manualpeerlist:\"time.windows.com,0x8 ntp.time.ir,0xa", StringComparison.Ordinal));
        // The resync has to run before the first stripchart, or the measurement would judge the
        // clock before it was corrected.
        Assert.True(calls.IndexOf("w32tm.exe /resync /rediscover") < calls.FindIndex(c => c.StartsWith("w32tm.exe /stripchart", StringComparison.Ordinal)));

        // A refused assessment changes nothing and passes its reason on.
        calls.Clear();
        r = MilelixTimeRepair.Execute(Runner(calls, ""), () => new TimeRepairAssessment { CanRepair = false, Reason = "policy" }, () => { });
        Assert.False(r.Success || r.Changed || r.ClockSettingsApplied);
        Assert.Equal("policy", r.Message);
        // Only the verbose status query runs before the refusal stops the repair.
        Assert.Equal(new[] { "w32tm.exe /query /status /verbose" }, calls);
    }
}
}
