using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace PrilaVia {
    /// <summary>
    /// Speed test to the product's site. The endpoint answers GET ?step=hello with a SpeedReply
    /// (protocol 1, ready, the largest sample it serves), GET ?step=ping with a small body,
    /// GET ?step=download&amp;bytes=N with N bytes, and POST ?step=upload with a SpeedReply whose
    /// received counts the bytes it got. About 5 MB in all and at most two minutes; a part that
    /// fails is named in Error and its values stay unmeasured. A cancel ends the run with
    /// OperationCanceledException.
    /// </summary>
    internal static class MilelixSpeedProbe {
        internal const string DefaultEndpoint = "https://api.remote-desk.example/speed";
        internal const int Protocol = 1;
        internal const int Pings = 5;
        /// <summary>Each direction moves at most this much, in samples of growing size.</summary>
        internal const int DirectionBudget = 2621440;
        private static readonly int[] SampleSizes = { 262144, 1048576, 1310720 };
        /// <summary>A sample under 1 MiB or 250 ms is too small to time reliably.</summary>
        internal const int ReliableBytes = 1048576;
        internal const double ReliableMilliseconds = 250;
        /// <summary>A sample this slow ends its direction, so a poor line does not use up the time.</summary>
        private const double SlowSampleMilliseconds = 4000;
        private static readonly TimeSpan Limit = TimeSpan.FromMinutes(2);

        internal static SpeedResult Run(string endpoint, CancellationToken token, Action<string> progress) {
            SpeedResult result = new SpeedResult { Endpoint = endpoint ?? "" };
            List<string> errors = new List<string>();
            Stopwatch clock = Stopwatch.StartNew();
            Action<string> report = progress ?? delegate { };
            try {
                if (string.IsNullOrWhiteSpace(endpoint)) throw new InvalidOperationException("نشانی تست سرعت تنظیم نشده است.");
                report("اتصال به سرور تست سرعت…");
                SpeedReply hello = Reply(Send(endpoint, "hello", null, token, clock));
                if (hello.Protocol != Protocol || !hello.Ready || hello.MaxBytes <= 0)
                    throw new InvalidDataException("سرور تست سرعت آماده نیست یا نسخهٔ دیگری دارد.");

                report("اندازه‌گیری تأخیر…");
                List<double> times = new List<double>();
                for (int i = 0; i < Pings; i++) {
                    Stopwatch ping = Stopwatch.StartNew();
                    try { Send(endpoint, "ping", null, token, clock); times.Add(ping.Elapsed.TotalMilliseconds); result.PingSucceeded++; }
                    catch (Exception e) when (!(e is OperationCanceledException)) { result.PingFailed++; }
                }
                Judge(times, result);

                report("اندازه‌گیری سرعت دانلود…");
                SpeedSample download = Direction(hello.MaxBytes, size => {
                    Stopwatch watch = Stopwatch.StartNew();
                    byte[] body = Send(endpoint, "download&bytes=" + size.ToString(CultureInfo.InvariantCulture), null, token, clock);
                    return new SpeedSample { Bytes = body.Length, Milliseconds = watch.Elapsed.TotalMilliseconds };
                }, errors, "دانلود", bytes => result.DownloadBytes += bytes);
                if (download != null) { result.DownloadMbps = download.Mbps; result.DownloadShort = Short(download); }

                report("اندازه‌گیری سرعت آپلود…");
                byte[] payload = new byte[Math.Min(hello.MaxBytes, SampleSizes.Max())];
                new Random().NextBytes(payload);
                SpeedSample upload = Direction(hello.MaxBytes, size => {
                    Stopwatch watch = Stopwatch.StartNew();
                    SpeedReply received = Reply(Send(endpoint, "upload", new ArraySegment<byte>(payload, 0, size), token, clock));
                    double milliseconds = watch.Elapsed.TotalMilliseconds;
                    if (received.Received != size) throw new InvalidDataException("سرور همهٔ دادهٔ ارسالی را دریافت نکرد.");
                    return new SpeedSample { Bytes = size, Milliseconds = milliseconds };
                }, errors, "آپلود", bytes => result.UploadBytes += bytes);
                if (upload != null) { result.UploadMbps = upload.Mbps; result.UploadShort = Short(upload); }
            } catch (Exception e) when (!(e is OperationCanceledException)) {
                errors.Add(Describe(e));
            }
            token.ThrowIfCancellationRequested();
            result.Error = string.Join("؛ ", errors.ToArray());
            return result;
        }

        /// <summary>
        /// Latency is the mean of the answered pings and jitter the mean change between
        /// consecutive ones; jitter needs two answers. Example: 10, 30, 20 ms give 20 and 15.
        /// </summary>
        internal static void Judge(IList<double> times, SpeedResult result) {
            result.LatencyMs = times.Count == 0 ? (double?)null : times.Average();
            result.JitterMs = times.Count < 2 ? (double?)null : Enumerable.Range(1, times.Count - 1).Average(i => Math.Abs(times[i] - times[i - 1]));
        }

        /// <summary>A rate from a sample this small or quick is shown as less accurate.</summary>
        internal static bool Short(SpeedSample sample) {
            return sample.Bytes < ReliableBytes || sample.Milliseconds < ReliableMilliseconds;
        }

        /// <summary>
        /// Runs growing samples within the budget and the server's limit, and keeps the largest;
        /// a failed or invalid sample ends the direction with an error, a slow one ends it early.
        /// </summary>
        private static SpeedSample Direction(int maxBytes, Func<int, SpeedSample> measure, List<string> errors, string label, Action<long> moved) {
            SpeedSample best = null;
            int spent = 0;
            foreach (int planned in SampleSizes) {
                int size = Math.Min(planned, Math.Min(maxBytes, DirectionBudget - spent));
                if (size <= 0 || best != null && size <= best.Bytes) break;
                try {
                    SpeedSample sample = measure(size);
                    spent += size;
                    moved(sample.Bytes);
                    // Rate rejects an empty or untimed sample.
                    SpeedSample.Rate(sample.Bytes, sample.Milliseconds);
                    best = sample;
                    if (sample.Milliseconds >= SlowSampleMilliseconds) break;
                } catch (Exception e) when (!(e is OperationCanceledException)) {
                    errors.Add(label + ": " + Describe(e));
                    break;
                }
            }
            return best;
        }

        private static byte[] Send(string endpoint, string step, ArraySegment<byte>? body, CancellationToken token, Stopwatch clock) {
            token.ThrowIfCancellationRequested();
            TimeSpan left = Limit - clock.Elapsed;
            if (left <= TimeSpan.Zero) throw new TimeoutException("زمان تست سرعت تمام شد.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint + (endpoint.Contains("?") ? "&" : "?") + "step=" + step);
            request.Method = body.HasValue ? "POST" : "GET";
            request.Timeout = request.ReadWriteTimeout = (int)Math.Min(30000, left.TotalMilliseconds);
            request.AllowAutoRedirect = false;
            request.UserAgent = "PrilaVia/" + DiagnosticEngine.CurrentVersion;
            // A cancel aborts the request in flight; the abort then surfaces as a cancel.
            using (token.Register(request.Abort)) {
                try {
                    if (body.HasValue) {
                        request.ContentType = "application/octet-stream";
                        request.ContentLength = body.Value.Count;
                        using (Stream upload = request.GetRequestStream()) upload.Write(body.Value.Array, body.Value.Offset, body.Value.Count);
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (MemoryStream copy = new MemoryStream()) {
                        if ((int)response.StatusCode / 100 != 2) throw new WebException("HTTP " + (int)response.StatusCode);
                        stream.CopyTo(copy);
                        return copy.ToArray();
                    }
                } catch (WebException) when (token.IsCancellationRequested) {
                    throw new OperationCanceledException(token);
                }
            }
        }

        private static SpeedReply Reply(byte[] json) {
            using (MemoryStream stream = new MemoryStream(json))
                return (SpeedReply)new DataContractJsonSerializer(typeof(SpeedReply)).ReadObject(stream);
        }

        private static string Describe(Exception e) {
            return e is System.Runtime.Serialization.SerializationException ? "پاسخ سرور تست سرعت معتبر نیست." : e.GetBaseException().Message;
        }
    }
}
