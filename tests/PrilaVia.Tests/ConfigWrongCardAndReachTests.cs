/*
 * Tests for three helpers: the config editor, the wrong-card log reader and the server reach
 * probe. The config cases run bytes through Decode, SetOption and Encode and compare the written
 * bytes with the expected text. The log cases feed sample lines and temporary files to
 * MilelixWrongCard. The reach case opens a real loopback listener, plus a port that was bound and
 * then released, and passes both probes to MilelixServerReach.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PrilaVia.Tests
{
    public class ConfigWrongCardAndReachTests
    {
        /// <summary>
        /// The first round-trip case shows that a # inside a quoted value is not a comment: only
        /// the value is replaced, and the trailing "# user" stays. The second shows that the same
        /// key under [ui] is left alone and a new line is added after the last entry of [options].
        /// </summary>
        const string Option = "voice-call-echo-suppression";

        // A config read, one option set, and written back: every other byte stays as it was.
        [Theory]
        [InlineData("\uFEFFid = 'abc'\r\nkey_pair = [1, 2]\r\n\r\n[options]\r\n# note\r\nvoice-call-echo-suppression = \"Y # x\" # user\r\nrelay-server = 'r'\r\n",
                    "\uFEFFid = 'abc'\r\nkey_pair = [1, 2]\r\n\r\n[options]\r\n# note\r\nvoice-call-echo-suppression = 'N' # user\r\nrelay-server = 'r'\r\n")]
        [InlineData("[options]\nrelay-server = 'r'\n\n[ui]\nvoice-call-echo-suppression = 'Y'\n",
                    "[options]\nrelay-server = 'r'\nvoice-call-echo-suppression = 'N'\n\n[ui]\nvoice-call-echo-suppression = 'Y'\n")]
        [InlineData("id = 'abc'", "id = 'abc'\n[options]\nvoice-call-echo-suppression = 'N'\n")]
        public void ConfigIsWrittenBackUnchangedButForTheOption(string before, string after)
        {
            // Decode reports through encrypted whether the bytes were a protected copy. The plain
            // inputs must report false, and the same flag is handed back to Encode.
            bool encrypted, changed;
            string text = MilelixAppConfig.Decode(Encoding.UTF8.GetBytes(before), new byte[0], out encrypted);
            Assert.False(encrypted);
            byte[] written = MilelixAppConfig.Encode(MilelixAppConfig.SetOption(text, Option, "N", out changed), encrypted, new byte[0]);
            Assert.True(changed);
            Assert.Equal(Encoding.UTF8.GetBytes(after), written);
            Assert.Equal("N", MilelixAppConfig.GetOption(Encoding.UTF8.GetString(written), Option));
            // Setting the option again to the value it already has must return the text unchanged
            // and report no change.
            Assert.Equal(after, MilelixAppConfig.SetOption(after, Option, "N", out changed));
            Assert.False(changed);
        }

        [Fact]
        public void ConfigReadsEscapedValuesAndRefusesProtectedCopies()
        {
            // A quoted key and the \" and \\ escapes of a double-quoted value are both decoded.
            Assert.Equal("a\"b\\c", MilelixAppConfig.GetOption("[options]\n'relay-server' = \"a\\\"b\\\\c\"\n", "relay-server"));
            // A root-level key and an [[options]] array table do not count as the options table,
            // so nothing is found.
            Assert.Null(MilelixAppConfig.GetOption("relay-server = 'x'\n[[options]]\nrelay-server = 'y'\n", "relay-server"));
            bool changed;
            // A value that holds a single quote is written in double quotes.
            Assert.Equal("[options]\nk = \"it's\"\n", MilelixAppConfig.SetOption("[options]\nk = 'a'\n", "k", "it's", out changed));
            bool encrypted = false;
            // Bytes that are not valid UTF-8 throw, yet still set encrypted to true before
            // throwing.
            Assert.Throws<InvalidDataException>(() => MilelixAppConfig.Decode(new byte[] { 0x01, 0xC3, 0x28, 0xFF }, new byte[0], out encrypted));
            Assert.True(encrypted);
            Assert.Throws<NotSupportedException>(() => MilelixAppConfig.Encode("x", true, new byte[0]));
        }

        // Which log lines count toward a wrong card: invalid-address errors, connects that fail
        // at once (locally refused or within 300 ms), and registrations that mark success.
        [Theory]
        [InlineData("[2025-01-02 10:00:00.123] ERROR [rendezvous-health] tcp_connect_failed server=203.0.113.29:21116 elapsed_ms=3 error=os error 10049", true, true, true, false)]
        [InlineData("[2025-01-02 10:00:00] WARN [rendezvous-health] tcp_connect_failed server=rs-th-06.dorsandesk.example:22116 elapsed_ms=120", false, true, true, false)]
        [InlineData("[2025-01-02 10:00:00] WARN [rendezvous-health] tcp_connect_failed server=203.0.113.29:21116 elapsed_ms=4000", false, true, false, false)]
        [InlineData("[2025-01-02 10:00:00] WARN UDP rendezvous registration failed: An unreachable network (os error 10051)", false, true, true, false)]
        [InlineData("[2025-01-02 10:00:01] INFO registration_response server=203.0.113.29:21116 result=Ok(OK)", false, false, false, true)]
        [InlineData("[2025-01-02 10:00:01] INFO registration_response server=203.0.113.29:21116 result=Ok(UUID_MISMATCH)", false, false, false, false)]
        [InlineData("[2025-01-02 10:00:01] INFO [server-status] registered=true local=10.0.0.5", false, false, false, true)]
        public void LogLinesAreClassified(string line, bool address, bool failure, bool fast, bool success)
        {
            // Every sample line must yield a time, whether or not its stamp has milliseconds.
            bool isFast;
            Assert.Equal(address, MilelixWrongCard.IsAddressError(line));
            Assert.Equal(failure, MilelixWrongCard.IsConnectFailure(line, out isFast));
            Assert.Equal(fast, isFast);
            Assert.Equal(success, MilelixWrongCard.Success.IsMatch(line));
            Assert.NotNull(MilelixWrongCard.LineTime(line));
        }

        [Theory]
        [InlineData("RS-TH-06.dorsandesk.example:22116", "RS-TH-06.dorsandesk.example", 22116)]
        [InlineData(" 203.0.113.29 ", "203.0.113.29", 21116)]
        [InlineData("203.0.113.29:0", null, 0)]
        [InlineData("bad host:21116", null, 0)]
        public void ServersAreParsed(string text, string host, int port)
        {
            // The rows show that surrounding spaces are trimmed, the host keeps its case, 21116 is
            // the port when none is given, and port 0 or a host with a space is refused.
            string h; int p;
            Assert.Equal(host != null, MilelixWrongCard.TryParseServer(text, out h, out p));
            if (host != null) { Assert.Equal(host, h); Assert.Equal(port, p); }
        }

        // Only stamped lines since the given time are kept; a file is read from its end within the
        // byte limit and the line that limit cuts is dropped; files older than the time are skipped.
        [Fact]
        public void LogLinesAreReadSinceTimeWithinLimit()
        {
            string folder = Path.Combine(Path.GetTempPath(), "WrongCard-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string old = Path.Combine(folder, "old.log"), now = Path.Combine(folder, "now.log");
                File.WriteAllText(old, "[2025-01-02 12:00:00] stale file\n");
                // old.log's write time is set before the since time, so the file is skipped even
                // though its line is stamped later.
                File.SetLastWriteTime(old, new DateTime(2025, 1, 1));
                string tail = "[2025-01-02 11:00:00] kept\n  continuation\n[2025-01-02 12:00:00] last\n";
                File.WriteAllText(now, "[2025-01-02 09:00:00] cut away\n[2025-01-02 09:30:00] early\n" + tail);
                // The limit is the tail's size plus 5 bytes, so the read starts inside the "early"
                // line. That cut line is dropped although it falls after 09:15, "cut away" is
                // never read, and the unstamped continuation does not appear in the result.
                var lines = MilelixWrongCard.ReadLines(new[] { new FileInfo(old), new FileInfo(now) }, new DateTime(2025, 1, 2, 9, 15, 0), Encoding.UTF8.GetByteCount(tail) + 5);
                Assert.Equal(new[] { "[2025-01-02 11:00:00] kept", "[2025-01-02 12:00:00] last" }, lines);
            }
            finally { Directory.Delete(folder, true); }
        }

        // A probe that connects is Ok; a refused port on the same address keeps its socket error,
        // so the address is not failing but the port is.
        [Fact]
        public void ReachProbesAreJudged()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Binding this listener and then stopping it leaves a port that nothing is listening
            // on.
            var spare = new TcpListener(IPAddress.Loopback, 0);
            spare.Start();
            int closed = ((IPEndPoint)spare.LocalEndpoint).Port;
            spare.Stop();
            try
            {
                int bound = 0;
                // The bind callback must run exactly once, for the one address the probe tries.
                var ok = NativeServerReach.Probe(new ReachEndpoint { Host = "127.0.0.1", Port = open }, 4000, (s, ip) => bound++);
                var refused = NativeServerReach.Probe(new ReachEndpoint { Host = "127.0.0.1", Port = closed }, 4000, null);
                Assert.True(ok.Ok);
                Assert.Equal(1, bound);
                Assert.Equal("127.0.0.1", ok.Ip);
                Assert.False(refused.Ok);
                Assert.False(refused.DnsFailed);
                // 10061 is the Windows socket error for a refused connection.
                Assert.Equal(10061, refused.Error);
                Assert.Equal("ConnectionRefused", refused.ErrorName);
                var probes = new[] { ok, refused };
                // The address counts as working because the same IP connected on the other port,
                // so the refused probe is listed only as a port failure.
                Assert.Empty(MilelixServerReach.FailingAddresses(probes));
                Assert.Same(refused, Assert.Single(MilelixServerReach.PortOnlyFailures(probes)));
            }
            finally { listener.Stop(); }
        }
    }
}
