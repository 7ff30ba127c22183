/*
 * Covers the speed probe, the layout column count, and the single-instance lock that lets a newer
 * copy replace an older one. SpeedServer wraps LoopbackHttp and answers by the step query
 * parameter. MilelixSpeedProbe.Run is driven against it and its SpeedResult inspected; the pure
 * helpers Judge and Short are tested apart with fixed numbers. The single-instance tests run the
 * second copy on its own thread. The replace test also runs a real message loop: the form's Shown
 * event attaches the owner and starts the newer copy, and closing the form ends Application.Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PrilaVia.Tests {
public class SpeedLayoutAndSingleInstanceTests {
    // A speed endpoint on 127.0.0.1 that answers the probe's four steps; `fault` makes it refuse
    // the handshake ("protocol") or under-count an upload ("upload").
    sealed class SpeedServer : IDisposable {
        /// <summary>
        /// Owned by this wrapper and disposed with it, which stops the loopback listener.
        /// </summary>
        readonly LoopbackHttp server;
        internal readonly string Endpoint;
        internal SpeedServer(int maxBytes, string fault) {
            server = new LoopbackHttp(context => {
                // Routes by step. Any step other than hello, download and upload gets the plain
                // "ok" reply.
                string step = context.Request.QueryString["step"];
                byte[] body;
                // The hello reply advertises protocol 1, or 2 under the "protocol" fault.
                // max_bytes is the limit passed to the constructor, which caps sample sizes.
                if (step == "hello") body = Encoding.UTF8.GetBytes("{\"protocol\":" + (fault == "protocol" ? 2 : 1) + ",\"ready\":true,\"max_bytes\":" + maxBytes + "}");
                else if (step == "download") body = new byte[int.Parse(context.Request.QueryString["bytes"])];
                else if (step == "upload") {
                    // Reads the whole upload in 64 KiB chunks and counts it. Under the "upload"
                    // fault it reports half, so the probe sees fewer bytes received than it sent.
                    long received = 0; var buffer = new byte[65536]; int read;
                    while ((read = context.Request.InputStream.Read(buffer, 0, buffer.Length)) > 0) received += read;
                    body = Encoding.UTF8.GetBytes("{\"protocol\":1,\"received\":" + (fault == "upload" ? received / 2 : received) + "}");
                } else body = Encoding.UTF8.GetBytes("ok");
                // The length is set before the body is written, then Close ends the response so
                // the probe's read completes.
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            // The probe adds its own step query to this path.
            Endpoint = server.Root + "speed";
        }
        public void Dispose() { server.Dispose(); }
    }

    /// <summary>
    /// Download and upload must each move exactly perDirection bytes. With a 300000 limit, the
    /// second sample is capped at 300000 after a first of 262144, giving 562144.
    /// </summary>
    [Theory]
    [InlineData(2000000, 2621440)]   // the direction budget stops the third sample
    [InlineData(300000, 562144)]     // the server's limit caps the samples: 262144 + 300000
    public void SpeedProbeMeasuresBothDirectionsWithinTheLimits(int maxBytes, long perDirection) {
        using (var server = new SpeedServer(maxBytes, null)) {
            var steps = new List<string>();
            // steps.Add is the progress callback; Run reports four progress lines on a clean run.
            SpeedResult result = MilelixSpeedProbe.Run(server.Endpoint, CancellationToken.None, steps.Add);
            Assert.Equal("", result.Error);
            Assert.Equal(server.Endpoint, result.Endpoint);
            // All five pings must succeed, each answered through the fallback "ok" branch.
            Assert.Equal(5, result.PingSucceeded);
            Assert.Equal(0, result.PingFailed);
            Assert.True(result.LatencyMs > 0 && result.JitterMs >= 0);
            Assert.True(result.DownloadMbps > 0 && result.UploadMbps > 0);
            Assert.Equal(perDirection, result.DownloadBytes);
            Assert.Equal(perDirection, result.UploadBytes);
            Assert.Equal(4, steps.Count);
        }
    }

    [Fact]
    public void SpeedProbeNamesTheFailedPartAndLeavesItUnmeasured() {
        // A wrong protocol in hello stops the probe at once: no latency, no download, and no pings
        // counted at all.
        using (var server = new SpeedServer(2000000, "protocol")) {
            SpeedResult result = MilelixSpeedProbe.Run(server.Endpoint, CancellationToken.None, null);
            Assert.NotEqual("", result.Error);
            Assert.Null(result.LatencyMs);
            Assert.Null(result.DownloadMbps);
            Assert.Equal(0, result.PingSucceeded + result.PingFailed);
        }
        // An under-counted upload fails only the upload: Error carries the upload prefix, the
        // download stays measured, and the summary says the run did not complete.
        using (var server = new SpeedServer(2000000, "upload")) {
            SpeedResult result = MilelixSpeedProbe.Run(server.Endpoint, CancellationToken.None, null);
            Assert.StartsWith("آپلود: ", result.Error);
            Assert.NotNull(result.DownloadMbps);
            Assert.Null(result.UploadMbps);
            Assert.Contains("کامل نشد", result.SummaryText());
        }
    }

    [Fact]
    public void SpeedProbeStopsOnCancel() {
        using (var server = new SpeedServer(2000000, null))
        using (var cancel = new CancellationTokenSource()) {
            // Cancelling from inside the progress callback once the download step is announced
            // must surface as OperationCanceledException or a subclass, since ThrowsAny accepts
            // both.
            Assert.ThrowsAny<OperationCanceledException>(() => MilelixSpeedProbe.Run(server.Endpoint, cancel.Token, step => { if (step.Contains("دانلود")) cancel.Cancel(); }));
        }
    }

    /// <summary>
    /// For 10, 30, 20 the latency is 20, which is both the mean and the middle value. The jitter is
    /// 15, the mean of the consecutive differences 20 and 10. One ping gives latency but no jitter,
    /// and no pings give neither.
    /// </summary>
    [Theory]
    [InlineData(new double[] { 10, 30, 20 }, 20.0, 15.0)]
    [InlineData(new double[] { 12 }, 12.0, null)]
    [InlineData(new double[0], null, null)]
    public void PingsGiveLatencyAndJitter(double[] times, double? latency, double? jitter) {
        var result = new SpeedResult();
        MilelixSpeedProbe.Judge(times, result);
        Assert.Equal(latency, result.LatencyMs);
        Assert.Equal(jitter, result.JitterMs);
    }

    /// <summary>
    /// 2000000 bytes in 1000 ms counts as a full sample. 500000 bytes in the same time is short for
    /// its size, and 2000000 bytes in 100 ms is short for its duration.
    /// </summary>
    [Theory]
    [InlineData(2000000, 1000, false)]
    [InlineData(500000, 1000, true)]
    [InlineData(2000000, 100, true)]
    public void SmallOrQuickSamplesAreShort(int bytes, double milliseconds, bool isShort) {
        Assert.Equal(isShort, MilelixSpeedProbe.Short(new SpeedSample { Bytes = bytes, Milliseconds = milliseconds }));
    }

    /// <summary>
    /// The rows match the width divided by minimum times scale, rounded down, capped by count and
    /// raised to at least one. 900 over 205 gives 4. 900 over 307.5 gives 2. 400 gives 1. 10 gives
    /// 0, raised to 1. A count of 0 still yields 1.
    /// </summary>
    [Theory]
    [InlineData(900, 1f, 205, 4, 4)]
    [InlineData(900, 1.5f, 205, 9, 2)]
    [InlineData(400, 1f, 205, 4, 1)]
    [InlineData(10, 1f, 205, 3, 1)]
    [InlineData(900, 1f, 170, 0, 1)]
    public void ColumnsFitTheWidthAndStayBetweenOneAndTheCount(int width, float scale, int minimum, int count, int columns) {
        Assert.Equal(columns, MilelixLayout.Columns(width, scale, minimum, count));
    }

    /// <summary>
    /// Local\ places the mutex in the session namespace, and a new Guid keeps each test's lock
    /// apart from other tests and from a running copy.
    /// </summary>
    static string Name() { return @"Local\PrilaVia.Tests." + Guid.NewGuid().ToString("N"); }

    [Fact]
    public void ARunningCopyOfThisVersionOrNewerIsNotReplaced() {
        string name = Name();
        using (var owner = new MilelixSingleInstance(name)) {
            Assert.True(owner.Owns);
            // Both start as Replaced, so the assertions fail if the thread never assigned them.
            MilelixReplaceResult same = MilelixReplaceResult.Replaced, newer = MilelixReplaceResult.Replaced;
            bool owns = true;
            string version = null;
            // A mutex held by this thread would be taken again by it, so the second copy runs on
            // its own thread.
            var other = new Thread(() => {
                using (var second = new MilelixSingleInstance(name)) {
                    owns = second.Owns;
                    // OtherVersion reports the owner's version as 3.5.6, so this call offers an
                    // equal version and the next an older one; both must leave the running copy
                    // alone.
                    same = second.ReplaceOlder(new Version("3.5.6"));
                    newer = second.ReplaceOlder(new Version(3, 0));
                    version = second.OtherVersion;
                }
            });
            // Joined before the assertions, so the values the thread captured are complete.
            other.Start(); other.Join();
            Assert.False(owns);
            Assert.Equal(MilelixReplaceResult.NotOlder, same);
            Assert.Equal(MilelixReplaceResult.NotOlder, newer);
            Assert.Equal("3.5.6", version);
        }
    }

    [Theory]
    [InlineData(false, "Replaced")]
    [InlineData(true, "Blocked")]
    public void ANewerCopyClosesTheOlderWindowUnlessItRefuses(bool refuse, string result) {
        // The expected result is given by name in the attribute and parsed into the enum here.
        var expected = (MilelixReplaceResult)Enum.Parse(typeof(MilelixReplaceResult), result);
        string name = Name();
        int wait = MilelixSingleInstance.ReplaceWaitMilliseconds;
        // The newer copy waits at most 3 seconds for the old window to close; the original wait is
        // restored in finally.
        MilelixSingleInstance.ReplaceWaitMilliseconds = 3000;
        // NotOlder doubles as "no answer yet" for the FormClosed handler below.
        MilelixReplaceResult outcome = MilelixReplaceResult.NotOlder;
        bool ownsAfter = false;
        try {
            using (var owner = new MilelixSingleInstance(name))
            using (var form = new Form { ShowInTaskbar = false }) {
                bool asked = false;
                // Records that the close was requested and cancels it when refuse is set.
                form.FormClosing += (s, e) => { asked = true; e.Cancel = refuse; };
                var newer = new Thread(() => {
                    using (var second = new MilelixSingleInstance(name)) {
                        outcome = second.ReplaceOlder(new Version(9, 0));
                        ownsAfter = second.Owns;
                    }
                    // After the newer copy is done, this clears refuse and closes the form on its
                    // own thread, so Application.Run returns even in the refusing case.
                    // InvalidOperationException is caught for when the form is already gone.
                    try { form.BeginInvoke(new Action(() => { refuse = false; form.Close(); })); } catch (InvalidOperationException) { }
                });
                // Attach runs only after the form is shown and has a window handle, and the newer
                // copy starts only then, so there is a window to ask.
                form.Shown += (s, e) => { owner.Attach(form); newer.Start(); };
                // The owner frees the lock as soon as its window has closed, as Program.Main does.
                form.FormClosed += (s, e) => { if (!refuse && outcome == MilelixReplaceResult.NotOlder) owner.Dispose(); };
                // Blocks until the form has closed; only then is the newer thread joined.
                Application.Run(form);
                newer.Join();
                Assert.True(asked);
            }
        } finally { MilelixSingleInstance.ReplaceWaitMilliseconds = wait; }
        Assert.Equal(expected, outcome);
        // Only a Replaced outcome leaves the newer copy owning the lock.
        Assert.Equal(expected == MilelixReplaceResult.Replaced, ownsAfter);
    }

    [Fact]
    public void AnElevatedCopyWaitsForTheCopyThatStartedIt() {
        // The argument begins with a space so it can be appended to a command line, and it is not
        // the elevated form.
        string argument = MilelixSingleInstance.HandoffArgument();
        Assert.StartsWith(" --handoff=", argument);
        Assert.False(argument.EndsWith("-elevated", StringComparison.OrdinalIgnoreCase));
        // Uses a sleep process that exits after about a second. Given an elevated argument and a
        // handoff id, WaitForHandoff must wait until that process has ended.
        using (Process starter = Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false })) {
            MilelixSingleInstance.WaitForHandoff(new[] { "--repair-time-elevated", "--handoff=" + starter.Id });
            Assert.True(starter.HasExited);
        }
        // Neither call carries an elevated argument, and the test passes only if both return; a
        // null argument array is accepted.
        MilelixSingleInstance.WaitForHandoff(new[] { argument.Trim() });
        MilelixSingleInstance.WaitForHandoff(null);
    }
}
}
