/*
 * Checks the command runner, the merging of UDP evidence from the log into endpoint probes,
 * baseline copying, discovery of session folders and service log folders, and the
 * installed-application listing. The tests expect a host without Windows: they start /bin/sh and
 * /bin/sleep, require an empty Windows folder, and write a real per-user uninstall key that is
 * deleted in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PrilaVia.Tests
{
    public class ScanEngineTests
    {
        [Fact]
        public void RunCommandReturnsExitCodeAndBothStreamsOfAFailingCommand()
        {
            // The shell writes one line to stdout and one to stderr, and both must appear in
            // Output, so RunCommand merges the two streams. The exit status 3 comes back
            // unchanged.
            CommandResult r = DiagnosticEngine.RunCommand("/bin/sh", "-c \"echo out; echo err 1>&2; exit 3\"", 10000);
            Assert.False(r.TimedOut);
            Assert.Equal(3, r.ExitCode);
            Assert.Contains("out", r.Output);
            Assert.Contains("err", r.Output);
        }

        [Fact]
        public void RunCommandKillsACommandThatOutlivesItsTimeout()
        {
            var watch = Stopwatch.StartNew();
            // A 30-second sleep under a 300 ms limit must be killed, must come back with a nonzero
            // exit code, and must return well within 10 seconds.
            CommandResult r = DiagnosticEngine.RunCommand("/bin/sleep", "30", 300);
            Assert.True(r.TimedOut);
            Assert.NotEqual(0, r.ExitCode);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void RunCommandReportsAMissingProgramInsteadOfThrowing()
        {
            // As UnifiedClock calls it: off Windows the system folder is empty and w32tm does not exist.
            CommandResult r = DiagnosticEngine.RunCommand(Path.Combine(Environment.SystemDirectory, "w32tm.exe"), "/query /status", 5000);
            // The failed start comes back as exit code -1 with a message in Output, not as an
            // exception or a timeout.
            Assert.Equal(-1, r.ExitCode);
            Assert.False(r.TimedOut);
            Assert.False(string.IsNullOrEmpty(r.Output));
        }

        [Fact]
        public void UdpReplyInTheLogMarksOnlyTheUdpEndpointOfThatAddressAndPort()
        {
            var udp = new ServerEndpoint { ServerKind = "سرور عادی", Address = "127.0.0.1", Port = 21116, Protocol = EndpointProtocol.Udp };
            var tcp = new ServerEndpoint { ServerKind = "سرور عادی", Address = "127.0.0.1", Port = 21116, Protocol = EndpointProtocol.Tcp };
            var other = new ServerEndpoint { ServerKind = "سرور عادی", Address = "127.0.0.1", Port = 21117, Protocol = EndpointProtocol.Udp };
            // Each probe holds a copy of its endpoint, so changing udp.Port afterwards must leave
            // the first probe's match and display text on 21116.
            var probes = new[] { udp, tcp, other }.Select(e => new EndpointProbeResult { Endpoint = e.Copy(), Level = DiagnosticLevel.Warning, ConnectionState = EndpointConnectionState.Indeterminate }).ToList();
            udp.Port = 1;
            RegistrationScan scan = RegistrationLog.Parse("[2025-01-01 10:00:00] INFO [src] udp_datagram_received server=127.0.0.1:21116 bytes=40");
            // The log line is one hour older than the given now and so falls inside the 24-hour
            // window. It marks exactly one probe: UDP on that address and port, but neither TCP at
            // the same place nor UDP on 21117.
            Assert.Equal(1, MilelixScanFacts.ApplyUdpEvidence(probes, scan, new DateTime(2025, 1, 1, 11, 0, 0), TimeSpan.FromHours(24)));
            Assert.Equal(new[] { "وصل", "نامشخص", "نامشخص" }, probes.Select(p => p.ConnectionLabel));
            Assert.Equal("سرور عادی | UDP | 127.0.0.1:21116", probes[0].Endpoint.DisplayText);
        }

        [Fact]
        public void BaselineCopyIsIndependentAndMatchesWindowsPathsInAnyCase()
        {
            var baseline = new LogScanBaseline { CapturedAt = new DateTime(2025, 1, 1) };
            baseline.Files[@"C:\Users\a\AppData\Roaming\MilelixDesk\log\app.log"] = new LogFileBaseline { Length = 10 };
            // The copy must be deep: later changes to the original's length and keys leave it with
            // one entry of length 10, still found under a key in different case.
            LogScanBaseline copy = baseline.Copy();
            baseline.Files[@"C:\Users\a\AppData\Roaming\MilelixDesk\log\app.log"].Length = 99;
            baseline.Files["other.log"] = new LogFileBaseline();
            LogFileBaseline kept;
            Assert.True(copy.Files.TryGetValue(@"c:\users\A\appdata\roaming\milelixdesk\LOG\APP.LOG", out kept));
            Assert.Equal(10, kept.Length);
            Assert.Equal(1, copy.Files.Count);
            Assert.Equal(baseline.CapturedAt, copy.CapturedAt);
        }

        [Fact]
        public void SessionFoldersAreOnlyTheWsessHexFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "Sessions-" + Guid.NewGuid().ToString("N"));
            try
            {
                // A missing root gives an empty result rather than an error. Only folders named
                // wsess_ followed by hex digits in either case qualify, so a non-hex name, an
                // unrelated folder and a plain file are left out.
                Assert.Empty(MilelixSessionPaths.Find(root));
                string sessions = Path.Combine(root, "config", "sessions");
                Directory.CreateDirectory(Path.Combine(sessions, "wsess_0A1b"));
                Directory.CreateDirectory(Path.Combine(sessions, "wsess_xyz"));
                Directory.CreateDirectory(Path.Combine(sessions, "backup"));
                File.WriteAllText(Path.Combine(sessions, "wsess_ff"), "");
                Assert.Equal(new[] { Path.Combine(sessions, "wsess_0A1b") }, MilelixSessionPaths.Find(root));
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ServiceLogFoldersAreEmptyWithoutAWindowsFolder()
        {
            // Precondition for the next check: with no Windows folder there is nowhere for the
            // service log lookup to search.
            Assert.Equal("", Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            Assert.Empty(HostFileProbe.ServiceFolders(@"\MilelixDesk", HostFileProbe.LogFolder));
        }

        // The per-user uninstall key is one key in both registry views (as under Mono's registry).
        [Fact]
        public void PerUserInstallSeenInBothRegistryViewsIsListedOnce()
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7d1c0e52-4b1a-4c3e-9f5e-2a6b8c9d0e1f}";
            using (Microsoft.Win32.RegistryKey entry = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key)) { entry.SetValue("DisplayName", "Milelix Desk"); entry.SetValue("DisplayVersion", "10.9.9"); }
            try
            {
                // Filtering on this key's GUID keeps other installed entries out of the count, and
                // finally removes the key even when the assertion fails.
                Assert.Single(DiagnosticEngine.FindInstalledApplications().Where(i => i.RegistryKeyName == "{7d1c0e52-4b1a-4c3e-9f5e-2a6b8c9d0e1f}"));
            }
            finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key); }
        }
    }
}
