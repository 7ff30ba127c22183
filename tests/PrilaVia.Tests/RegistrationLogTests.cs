/*
 * Each test joins literal log lines into one text, parses it with RegistrationLog.Parse and reads
 * the resulting RegistrationScan back through its properties and the finding and solution helpers.
 * Line order and the bracketed stamps decide the outcome: a later status line overrides an earlier
 * one, and lines without a stamp or with the wrong tag must not change the state.
 */
using System;
using Xunit;

namespace PrilaVia.Tests
{
    public class RegistrationLogTests
    {
        /// <summary>
        /// Joins with CRLF, so an argument that already holds LF-separated lines still reaches the
        /// parser as several lines.
        /// </summary>
        static RegistrationScan Parse(params string[] lines) { return RegistrationLog.Parse(string.Join("\r\n", lines)); }

        [Fact]
        public void RejectionStandsUntilALaterAcceptance()
        {
            // The first stamp has nine fractional digits but FirstRejection is expected at 1234567
            // ticks, so the fraction is cut to DateTime's seven digits rather than rounded, which
            // would give 1234568. The unstamped continuation line carries Ok(OK), yet the scan
            // still ends rejected.
            var scan = Parse(
                "[2026-01-02 10:00:00.123456789] registration_response server=203.0.113.5:21116 result=Ok(UUID_MISMATCH)",
                "  continuation line without a stamp result=Ok(OK)",
                "[2026-01-02 10:00:05] RegisterPkResponse from 203.0.113.6:: Ok(ID_EXISTS)");
            Assert.True(scan.Rejected);
            Assert.False(scan.RegisteredNow);
            Assert.Equal(2, scan.Rejections);
            // Codes come back sorted, not in log order: the third line's code is listed first.
            Assert.Equal(new[] { "ID_EXISTS", "UUID_MISMATCH" }, scan.RejectionCodes);
            Assert.Contains("203.0.113.6", scan.RejectingServers);
            Assert.Equal(new DateTime(2026, 1, 2, 10, 0, 0).AddTicks(1234567), scan.FirstRejection);

            var accepted = Parse(
                "[2026-01-02 10:00:00] registration_response server=203.0.113.5:21116 result=Ok(UUID_MISMATCH)",
                "[2026-01-02 10:00:00] registration_response server=203.0.113.5:21116 result=Ok(OK)");
            Assert.False(accepted.Rejected);   // equal stamps: acceptance wins
            Assert.True(accepted.RegisteredNow);
            Assert.Contains("آخرین وضعیت در لاگ برنامه", RegistrationLog.StateFinding(accepted));
        }

        [Fact]
        public void ConflictLinesRejectButResolvedOnesAccept()
        {
            // The resolved line counts as an acceptance, not a second conflict, so the later
            // resolution clears the rejection.
            var scan = Parse(
                "[2026-01-02 10:00:00] [id-conflict] from 203.0.113.7:21116 id=123456789",
                "[2026-01-02 10:01:00] [id-conflict] resolved id=123456789");
            Assert.Equal(1, scan.ConflictLines);
            Assert.Equal(1, scan.Accepted);
            Assert.False(scan.Rejected);
            // A nine-digit id keeps its first four digits, and the three-character id is masked
            // completely.
            Assert.Equal("1234xxxxx", scan.MaskedId);
            Assert.Equal("xxx", RegistrationLog.MaskId("abc"));
            Assert.Contains("UUID_MISMATCH", RegistrationLog.RejectedFinding(Parse("[2026-01-02 10:00:00] [id-conflict] id=abc")));
        }

        [Fact]
        public void NotRegisteredNeedsTheLastStatusToBeNotRegistered()
        {
            var scan = Parse(
                "[2026-01-02 10:00:00] [server-status] registered=true local=192.0.2.10",
                "[2026-01-02 10:05:00] [rendezvous-health] registration_timeout transport=udp",
                "[2026-01-02 10:05:01] [rendezvous-health] tcp_connected",
                "[2026-01-02 10:06:00] [server-status] registered=false");
            Assert.True(scan.NotRegistered);
            Assert.True(scan.UdpBlockedTcpSilent);
            Assert.Contains(RegistrationLog.FixedInVersion, RegistrationLog.NotRegisteredSolution(scan, new Version(10, 9, 7)));
            Assert.DoesNotContain(RegistrationLog.FixedInVersion, RegistrationLog.NotRegisteredSolution(scan, new Version(10, 9, 8, 198)));

            var again = Parse(
                "[2026-01-02 10:06:00] [server-status] registered=false",
                "[2026-01-02 10:07:00] [server-status] registered=true");
            Assert.False(again.NotRegistered);
            Assert.True(again.RegisteredNow);
        }

        [Fact]
        public void AddressChangeSplitsFailuresAndIgnoresStaleStatusLines()
        {
            var scan = Parse(
                "[2026-01-02 10:00:00] [rendezvous-health] tcp_connect_failed local_addr=192.0.2.10",
                "[2026-01-02 10:01:00] [rendezvous-health] tcp_connected local_addr=192.0.2.20",
                "[2026-01-02 10:02:00] [rendezvous-health] registration_timeout transport=udp local_addr=192.0.2.20",
                "[2026-01-02 10:03:00] [server-status] registered=false local=192.0.2.10",
                "[2026-01-02 10:04:00] [rendezvous-health] tcp_connected local=127.0.0.1");
            // The change is stamped at the first local_addr that differs from the earlier one. One
            // failure falls on each side of it, and the later server-status and local= lines move
            // neither the addresses nor the counts.
            Assert.Equal(new DateTime(2026, 1, 2, 10, 1, 0), scan.AddressChangedAt);
            Assert.Equal("192.0.2.10", scan.AddressBefore);
            Assert.Equal("192.0.2.20", scan.AddressAfter);
            Assert.Equal(1, scan.FailuresBeforeChange);
            Assert.Equal(1, scan.FailuresAfterChange);
        }

        [Fact]
        public void TooFrequentLooksClonedOnlyWithoutExplicitRejection()
        {
            // The two-digit seconds field keeps every stamp valid only while CloneThreshold is at
            // most 60.
            var lines = new string[RegistrationLog.CloneThreshold];
            for (int i = 0; i < lines.Length; i++)
                lines[i] = "[2026-01-02 10:00:" + i.ToString("00") + "] registration_response server=203.0.113.5:21116 result=Ok(TOO_FREQUENT)";
            Assert.True(RegistrationLog.LooksCloned(Parse(lines)));
            Assert.False(RegistrationLog.LooksCloned(Parse(lines[0])));
            // The TOO_FREQUENT lines go in as one LF-joined string, followed by an explicit
            // id-conflict rejection. That rejection stops them from looking cloned and switches
            // the solution text.
            var rejected = Parse(string.Join("\n", lines), "[2026-01-02 10:01:00] [id-conflict] id=abcd");
            Assert.False(RegistrationLog.LooksCloned(rejected));
            Assert.StartsWith("این پاسخ نتیجهٔ", RegistrationLog.TooFrequentSolution(rejected));
        }

        [Fact]
        public void UpdateServerOlderComparesParsedVersions()
        {
            var older = Parse("[2026-01-02 10:00:00] Software update API result: current_version=10.9.8.198, latest_version=10.9.7.1");
            Assert.True(older.UpdateServerOlder);
            Assert.NotNull(RegistrationLog.UpdateServerFinding(older));
            var same = Parse("[2026-01-02 10:00:00] Software update API result: current_version=10.9.8.198, latest_version=10.9.8.198");
            Assert.Null(RegistrationLog.UpdateServerFinding(same));
        }

        [Fact]
        public void HandshakeFailuresCountOnlyOnHealthLines()
        {
            var scan = Parse(
                "[2026-01-02 10:00:00] [rendezvous-health] tcp_handshake_failed elapsed_ms=17600",
                "[2026-01-02 10:00:01] other tcp_handshake_failed elapsed_ms=99000");
            // Only the rendezvous-health line counts, so 99000 ms is ignored, and 17600 ms appears
            // in the finding as 18 seconds.
            Assert.Equal(1, scan.HandshakeFailures);
            Assert.Equal(17600, scan.HandshakeElapsedMs);
            Assert.Contains(" 18 ", RegistrationLog.HandshakeFinding(scan));
        }
    }
}
