/*
 * Turns raw byte counts from a download loop into a progress percentage and a text line of
 * megabytes and speed for the report callback, throttled by a clock that can be injected.
 */
using System;
using System.Diagnostics;

namespace PrilaVia
{
    /// <summary>Reports download progress and speed, at most every 250 ms
    /// unless the download has finished.</summary>
    internal sealed class MilelixDownloadProgress
    {
        private readonly Action<int, string> report;
        private readonly Func<long> elapsed;
        /// <summary>
        /// Starting at -250 lets the very first update through even when the clock still reads 0.
        /// </summary>
        private long last = -250;
        internal MilelixDownloadProgress(Action<int, string> report, Func<long> elapsed = null)
        { this.report = report; var clock = Stopwatch.StartNew(); this.elapsed = elapsed ?? delegate { return clock.ElapsedMilliseconds; }; }
        internal void Update(long bytes, long expected, bool finished)
        {
            if (report == null) return;
            long now = elapsed();
            if (!finished && now - last < 250) return; last = now;
            double megabytes = bytes / 1048576.0, speed = now > 0 ? megabytes * 1000 / now : 0;
            // With a known size, progress maps into 5 to 45; for example, 5 MiB of 20 MiB gives 5
            // + 40*5/20 = 15. With an unknown size it reports 20, or 45 once finished, and the
            // speed is shown only after a full second.
            report(expected > 0 ? 5 + (int)Math.Min(40, 40 * bytes / expected) : finished ? 45 : 20,
                "دریافت فایل: " + megabytes.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                (expected > 0 ? " از " + (expected / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "") + " MB" +
                (now >= 1000 ? "  |  " + speed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB/s" : ""));
        }
    }
}
