/*
 * Runs the diagnostic engine over a temporary log folder and checks the crash-event and
 * crash-record helpers on hand-made input. The two scan tests point the engine at a loopback
 * listener and a throwaway reports folder, then open the produced zip package to check which logs
 * were copied, how they were named and what was masked. The crash-event test feeds Windows event
 * records through Collect and then formats the resulting scan with Groups, Finding,
 * OtherCopiesFinding and Technical. The crash-record test sets file ages on disk to test the time
 * window, the count cap and copying of same-named files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PrilaVia.Tests
{
    public class LogScanAndCrashTests
    {
        [Fact]
        public void ScanOfALogFolderFindsTheOldPeerAndPackagesRedactedLogsWithoutTheCrashRecords()
        {
            // Each test works under its own GUID-named temp root, so runs never share files; the
            // finally block deletes it.
            string root = Path.Combine(Path.GetTempPath(), "LogScan-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the OS pick a free port; once started, the listener gives the engine a
            // loopback endpoint that accepts TCP connections. It is stopped in the finally block.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                string logs = Path.Combine(root, "log"), reports = Path.Combine(root, "reports");
                Directory.CreateDirectory(logs);
                // Invariant culture keeps the timestamp format independent of the machine's
                // culture, and one hour back places these lines inside the scan's recent window.
                string stamp = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The lines carry an old_host connect result for peer 123456789, a config path
                // under the user's profile next to a public address, and two server-status lines
                // whose local address changes from .23 to .77 thirty minutes apart.
                File.WriteAllText(Path.Combine(logs, "dorsandesk_rCURRENT.log"),
                    "[" + stamp + "] INFO [src] [connect-result] peer=123456789 result=old_host\n" +
                    "[" + stamp + "] INFO [src] config " + profile + "/MilelixDesk2.toml from 198.51.100.23\n" +
                    "[" + stamp + "] INFO [server-status] registered=true local=198.51.100.23\n" +
                    "[" + DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "] INFO [server-status] registered=true local=198.51.100.77\n", new UTF8Encoding(false));
                // A dump file sits among the logs so the test can check it stays out of the
                // package's logs folder.
                File.WriteAllText(Path.Combine(logs, "crash-20250101.dmp"), "dump", new UTF8Encoding(false));

                var shown = new List<DiagnosticResult>();
                // The callback is called with a null result for plain progress, so only real rows
                // are counted. The lock is there because rows can arrive from parallel sections.
                DiagnosticRun run = new DiagnosticEngine("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 2000, reports, logs).Run((percent, text, result) => { if (result != null) lock (shown) shown.Add(result); });

                // Every row added from the parallel sections reaches the window once, and the run keeps them in Order.
                Assert.Equal(run.Results.Count, shown.Count);
                // OrderBy is a stable sort, so this equality holds only if Results is already
                // sorted by Order.
                Assert.Equal(run.Results.OrderBy(r => r.Order).ToList(), run.Results);
                // The report file holds the row title HTML-encoded, so the expected text is
                // encoded the same way before searching.
                Assert.Contains(WebUtility.HtmlEncode(MilelixPeerVersions.Stage + " 123456789"), File.ReadAllText(run.ReportPath));

                DiagnosticResult peer = run.Results.Single(r => r.Title == MilelixPeerVersions.Stage + " 123456789");
                Assert.Equal(DiagnosticLevel.Warning, peer.Level);
                // The live-machine steps stay away from a foreign log folder.
                Assert.DoesNotContain(run.Results, r => r.Title == DiagnosticEngine.BrokenInstallStage || r.Title == MilelixOldCopies.Stage || r.Title == "ساعت سیستم");
                // No clock check ran, so there is no clock verification to report.
                Assert.Null(run.ClockVerification);
                using (ZipArchive zip = ZipFile.OpenRead(run.PackagePath))
                {
                    // Entry names are switched to forward slashes first, since a zip entry may be
                    // stored with backslashes.
                    List<ZipArchiveEntry> copied = zip.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith("logs/", StringComparison.Ordinal)).ToList();
                    Assert.NotEmpty(copied);
                    Assert.DoesNotContain(copied, e => e.Name.EndsWith(".dmp", StringComparison.Ordinal));
                    string text = string.Concat(copied.Select(e => new StreamReader(e.Open()).ReadToEnd()));
                    Assert.Contains("%USERPROFILE%/MilelixDesk2.toml", text);
                    Assert.DoesNotContain(profile + "/", text);
                    Assert.Contains("198.51.x.x", text);
                    Assert.Contains("peer=123456789 result=old_host", text);
                    // The report files beside the logs name the address change without the public addresses; the id stays.
                    string all = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
                    // The .23 to .77 change shows up with both sides masked; no entry anywhere
                    // keeps the unmasked 198.51.100. prefix.
                    Assert.Contains("198.51.x.x به 198.51.x.x", new StreamReader(zip.GetEntry("Report.txt").Open()).ReadToEnd());
                    Assert.DoesNotContain("198.51.100.", all);
                    Assert.Contains("123456789", new StreamReader(zip.GetEntry("Report.txt").Open()).ReadToEnd());
                }
            }
            finally
            {
                listener.Stop();
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void FreshScanCopiesSameNamedLogsOfTwoSubfoldersApart()
        {
            string root = Path.Combine(Path.GetTempPath(), "LogScan-" + Guid.NewGuid().ToString("N"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                string logs = Path.Combine(root, "log");
                foreach (string day in new[] { "a", "b" })
                {
                    Directory.CreateDirectory(Path.Combine(logs, day));
                    File.WriteAllText(Path.Combine(logs, day, "dorsandesk_rCURRENT.log"), "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "] INFO " + day + "\n");
                }
                // The baseline was taken five minutes ago and both logs are written now, after it,
                // so the run counts as a fresh scan after cleanup.
                var cleanup = new LogScanBaseline { CapturedAt = DateTime.Now.AddMinutes(-5) };
                DiagnosticRun run = new DiagnosticEngine("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 2000, Path.Combine(root, "reports"), logs, cleanup).Run((percent, text, result) => { });

                Assert.True(run.FreshLogScan);
                Assert.Equal(2, run.LogFilesCopied);
                using (ZipArchive zip = ZipFile.OpenRead(run.PackagePath))
                    Assert.Equal(new[] { "a-dorsandesk_rCURRENT-after-cleanup.log", "b-dorsandesk_rCURRENT-after-cleanup.log" },
                        zip.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith("logs/", StringComparison.Ordinal)).Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            }
            finally
            {
                listener.Stop();
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Event 1001 gets the Windows Error Reporting source and every other id gets Application
        /// Error. All events fall on the same day, at 10:minute.
        /// </summary>
        private static CrashEventRecord Event(int id, int minute, params string[] strings)
        {
            return new CrashEventRecord { EventId = id, Source = id == 1001 ? "Windows Error Reporting" : "Application Error", Time = new DateTime(2025, 1, 1, 10, minute, 0), Strings = strings };
        }

        /// <summary>
        /// Strings follow the order of an Application Error event: the app name first, the faulting
        /// module at index 3, the exception code at 6, the app path at 10 and the report id at 12.
        /// The module name also fills the module-path slot.
        /// </summary>
        private static string[] Error(string app, string module, string code, string path, string report)
        {
            return new[] { app, "10.9.9.204", "0", module, "1.0", "0", code, "0000000000012345", "0x1a2b", "0x01d", path, module, report };
        }

        [Fact]
        public void CrashEventsMergeOneFailureAndSplitOtherCopiesHangsAndOtherPrograms()
        {
            // The crash at 10:01 and the error report at 10:02 share this report id, which is what
            // lets them merge into one incident.
            string report = "11111111-2222-3333-4444-555555555555";
            var events = new List<CrashEventRecord>
            {
                Event(1000, 1, Error("dorsandesk.exe", "ntdll.dll", "c0000005", @"C:\Program Files\dorsandesk\dorsandesk.exe", report)),
                // The error report written for the same crash names its report id among its GUIDs.
                Event(1001, 2, "0", "0", "APPCRASH", "", "", "dorsandesk.exe", "10.9.9.204", "0", "ntdll.dll", "1.0", "0", "c0000005", "12345", "", "", "", @"C:\ProgramData\WER\x", "", "", report),
                Event(1000, 5, Error("dorsandesk.exe", "ntdll.dll", "c0000005", @"C:\Program Files\dorsandesk\dorsandesk.exe", "aaaaaaaa-2222-3333-4444-555555555555")),
                Event(1002, 7, "dorsandesk.exe", "10.9.9.204", "0x10", "0x01d", "x", @"C:\Program Files\dorsandesk\dorsandesk.exe", "bbbbbbbb-2222-3333-4444-555555555555"),
                Event(1000, 8, Error("dorsandesk.exe", "overlay.dll", "c0000409", @"D:\Portable\dorsandesk.exe", "cccccccc-2222-3333-4444-555555555555")),
                Event(1000, 9, Error("explorer.exe", "milelixhook.dll", "c0000005", @"C:\Windows\explorer.exe", "dddddddd-2222-3333-4444-555555555555")),
                new CrashEventRecord { EventId = 11707, Source = "MsiInstaller", Time = new DateTime(2025, 1, 1, 10, 10, 0), Message = "Product: MilelixDesk" }
            };

            // Only the listed folder counts as this install, so the crash of the D:\Portable copy
            // goes to OtherCopies instead of Incidents.
            CrashScan scan = MilelixCrashEvents.Collect(events, new List<string> { @"C:\Program Files\dorsandesk" });

            // Worked through: 1000 and 1001 merge into one crash, the ntdll crash at 10:05 has its
            // own report id and is a second crash, and event 1002 is the one hang. The portable
            // copy, explorer.exe and the MsiInstaller event stay out of Incidents.
            Assert.Equal(3, scan.Incidents.Count);
            Assert.Equal(2, scan.Crashes);
            Assert.Equal(1, scan.Hangs);
            CrashIncident merged = scan.Incidents.Single(i => i.ReportId == report);
            Assert.Equal(new[] { 1000, 1001 }, merged.EventIds.OrderBy(x => x).ToArray());
            // The bare code from the event strings, c0000005, is reported with a 0x prefix.
            Assert.Equal("0xc0000005", merged.ExceptionCode);
            // A merged incident takes its earliest event's time, 10:01, not the report's 10:02.
            Assert.Equal(new DateTime(2025, 1, 1, 10, 1, 0), merged.Time);
            // The hang at 10:07 is the newest incident, so incidents come newest first.
            Assert.True(scan.Incidents[0].Hang);
            Assert.Equal(@"D:\Portable\dorsandesk.exe", scan.OtherCopies.Single().AppPath);
            // Events from other programs are counted by app name, and events from other sources by
            // source name.
            Assert.Equal(1, scan.Ignored["explorer.exe"]);
            Assert.Equal(1, scan.Ignored["MsiInstaller"]);
            // The two ntdll crashes are one group, the hang another.
            Assert.Equal(new[] { 1, 2 }, MilelixCrashEvents.Groups(scan.Incidents).Select(g => g.Count).OrderBy(x => x).ToArray());
            // The second argument is the period wording, placed into the finding text.
            string finding = MilelixCrashEvents.Finding(scan, "در ۱ روز اخیر");
            Assert.Contains("ntdll.dll", finding);
            Assert.Contains("0xc0000005", finding);
            Assert.Contains(@"D:\Portable\dorsandesk.exe", MilelixCrashEvents.OtherCopiesFinding(scan, "در ۱ روز اخیر"));
            Assert.Contains("Events=1000,1001", MilelixCrashEvents.Technical(merged));
        }

        [Fact]
        public void CrashRecordsAreFoundNewestFirstSinceTheWindowAndCopiedWithoutOverwriting()
        {
            string root = Path.Combine(Path.GetTempPath(), "CrashRecords-" + Guid.NewGuid().ToString("N"));
            try
            {
                string user = Path.Combine(root, "user"), other = Path.Combine(root, "other", "2025");
                Directory.CreateDirectory(user);
                Directory.CreateDirectory(other);
                Action<string, int> write = (path, hoursAgo) => { File.WriteAllText(path, "record"); File.SetLastWriteTime(path, DateTime.Now.AddHours(-hoursAgo)); };
                write(Path.Combine(user, "crash-a.txt"), 1);
                write(Path.Combine(user, "app.dmp"), 2);
                write(Path.Combine(other, "app.dmp"), 3);
                write(Path.Combine(user, "old.dmp"), 48);
                write(Path.Combine(user, "dorsandesk_r.log"), 1);

                // Only files written within the last day count, at most 20 of them. A folder that
                // does not exist is passed without error, and the subfolder other/2025 is searched
                // too.
                List<CrashRecordFile> records = MilelixCrashRecords.Find(new[] { user, Path.Combine(root, "other"), Path.Combine(root, "missing") }, DateTime.Now.AddDays(-1), 20);

                // Worked through by age: crash-a.txt (1h), app.dmp (2h), the other app.dmp (3h).
                // old.dmp at 48h falls outside the window, and the .log file is not returned as a
                // crash record.
                Assert.Equal(new[] { "crash-a.txt", "app.dmp", "app.dmp" }, records.Select(r => r.File.Name).ToArray());
                // The last argument caps the result, here at two of the three matches.
                Assert.Equal(2, MilelixCrashRecords.Find(new[] { user, Path.Combine(root, "other") }, DateTime.Now.AddDays(-1), 2).Count);
                string target = Path.Combine(root, "package", "crash-records");
                Assert.Equal(3, MilelixCrashRecords.CopyTo(records, target));
                // The second app.dmp is copied as app-2.dmp instead of overwriting the first.
                Assert.Equal(new[] { "app-2.dmp", "app.dmp", "crash-a.txt" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
                Assert.Contains("crash-a.txt", MilelixCrashRecords.Finding(records, "در ۱ روز اخیر"));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
