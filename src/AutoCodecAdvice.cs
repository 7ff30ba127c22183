/*
 * Builds a plain-text advice report from a hardware codec probe result and a speed test result.
 * Candidate picks a codec per direction, three private tests classify the speed result, and Report
 * joins these with helpers on other classes into lines in a fixed order. The first two lines are
 * the codec choice and the picture-quality step, and the dialog highlights them. Later lines add
 * hardware, network and summary details. The code only returns text and changes no setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PrilaVia {
    internal static class AutoCodecAdvice {
        /// <summary>
        /// Menu path appended after the hardware codec line, so it appears only when some hardware
        /// codec was recorded.
        /// </summary>
        internal const string HardwareCodecMenu =
            "تنظیمات ← «عمومی» ← «کدک سخت‌افزاری» ← «فعال‌سازی کدک سخت‌افزاری» روشن باشد؛ در رایانهٔ طرف مقابل هم.";

        /// <summary>
        /// Prefers H264, then H265, from the encode set when sending or the decode set when
        /// receiving. With neither, it returns the automatic label, whose text contains "Auto",
        /// which Report tests for. For example, Encode {H265, VP9} with sending true gives H265.
        /// </summary>
        internal static string Candidate(AutoCodecEvidence evidence, SpeedResult speed, bool sending) {
            HashSet<string> set = sending ? evidence.Encode : evidence.Decode;
            if (set.Contains("H264")) return "H264";
            if (set.Contains("H265")) return "H265";
            return "خودکار (Auto)";
        }

        /// <summary>
        /// True only when every measurement is present and within bounds, with no failed ping and
        /// no error. For example, 12 Mbps down, 6 up, 40 ms latency and 10 ms jitter passes, but a
        /// missing jitter value fails.
        /// </summary>
        static bool Good(SpeedResult s) {
            return s.DownloadMbps.HasValue && s.UploadMbps.HasValue &&
                s.DownloadMbps.Value >= 10 && s.UploadMbps.Value >= 5 &&
                s.LatencyMs.HasValue && s.LatencyMs.Value < 80 &&
                s.JitterMs.HasValue && s.JitterMs.Value < 30 &&
                s.PingFailed == 0 && s.Error.Length == 0;
        }

        /// <summary>
        /// Missing values never count as slow; one direction under its floor is enough, so 2.5 Mbps
        /// down is slow whatever the upload.
        /// </summary>
        static bool Slow(SpeedResult s) {
            return (s.DownloadMbps.HasValue && s.DownloadMbps.Value < 3) ||
                (s.UploadMbps.HasValue && s.UploadMbps.Value < 2);
        }

        /// <summary>
        /// Any failed ping marks the link unsteady even when latency and jitter are low.
        /// </summary>
        static bool Unsteady(SpeedResult s) {
            return (s.LatencyMs.HasValue && s.LatencyMs.Value > 150) ||
                (s.JitterMs.HasValue && s.JitterMs.Value > 50) || s.PingFailed > 0;
        }

        internal static string Report(AutoCodecEvidence evidence, SpeedResult speed) {
            StringBuilder sb = new StringBuilder();
            string sendKey = Candidate(evidence, speed, true);
            string receiveKey = Candidate(evidence, speed, false);
            // When the directions differ, the one that named a real codec guides tuning, and
            // receive wins if both did. Send Auto with receive H264 gives H264, send H265 with
            // receive Auto gives H265, and send H264 with receive H265 gives H265.
            string tuningKey = sendKey == receiveKey ? sendKey :
                receiveKey.Contains("Auto") ? sendKey : receiveKey;
            // This line and the quality line below must stay the first two lines, because the
            // dialog styles exactly those two and tells the user the action is there.
            sb.AppendLine(sendKey == receiveKey
                ? "کدک ارسال و دریافت: " + MilelixDeskMenus.CodecName(sendKey) + "."
                : "کدک ارسال: " + MilelixDeskMenus.CodecName(sendKey) + " | دریافت: " + MilelixDeskMenus.CodecName(receiveKey) + ".");
            string speedAction = MilelixQualityAdvice.Action(evidence, speed);
            if (speedAction != null) {
                // An explicit remote-speed recommendation takes priority over a good test.
                sb.AppendLine(speedAction + " مسیر: " + MilelixDeskMenus.Quality("کیفیت تصویر دلخواه") + "؛ «بیشتر» خاموش بماند.");
            } else if (Good(speed)) {
                sb.AppendLine("کیفیت: " + MilelixDeskMenus.Quality("کیفیت تصویر متعادل") + " با FPS 30؛ برای کار دقیق با متن «کیفیت تصویر عالی».");
            } else {
                sb.AppendLine("کیفیت: " + MilelixDeskMenus.Quality("کیفیت تصویر متعادل") + " را نگه دارید.");
            }
            sb.AppendLine();
            sb.AppendLine("مسیر تنظیم کدک: " + MilelixDeskMenus.Codec(tuningKey));
            // A hardware codec in either direction counts as present, but the H265 hint below
            // needs H265 for both encoding and decoding.
            if (evidence.Encode.Count > 0 || evidence.Decode.Count > 0) {
                sb.AppendLine("این رایانه کدک سخت‌افزاری دارد (ارسال: " + Formats(evidence.Encode) + " | دریافت: " + Formats(evidence.Decode) + "). " +
                    HardwareCodecMenu);
                if (evidence.Encode.Contains("H265") && evidence.Decode.Contains("H265")) {
                        sb.AppendLine("اگر طرف مقابل هم H265 سخت‌افزاری دارد، H265 با اینترنت کمتر همان کیفیت را می‌دهد.");
                }
            } else {
                sb.AppendLine("کدک سخت‌افزاری برای این رایانه ثبت نشده؛ «خودکار» یا VP8 سبک‌تر است. اطلاعات ناموجود به معنی نبود پشتیبانی نیست.");
            }
            sb.AppendLine(MilelixDeskMenus.Monitor(tuningKey));
            if (Slow(speed)) sb.AppendLine("اینترنت کند است: در تنظیمات «تنظیم خودکار کیفیت تصویر بر اساس اینترنت» را روشن کنید و در رایانهٔ میزبان حذف تصویر پس‌زمینهٔ دسکتاپ هنگام اتصال را فعال کنید.");
            if (Unsteady(speed)) sb.AppendLine("تأخیر یا نوسان زیاد است: FPS را کمتر کنید. اگر برای این اتصال «از Relay برای اتصال استفاده شود» روشن است، خاموش کنید و دوباره آزمایش کنید.");
            sb.AppendLine("«رنگ واقعی (4:4:4)» را خاموش نگه دارید؛ فقط برای کار دقیق با متن و اینترنت خوب روشن کنید، چون مصرف اینترنت و پردازنده را زیاد می‌کند.\r\n" +
                "اگر تصویر سیاه است یا پرش دارد، اول در رایانهٔ میزبان «تصویربرداری از صفحه نمایش با استفاده از DirectX» و در رایانهٔ شما «شتاب‌دهی گرافیکی تصویر» را خاموش و آزمایش کنید.\r\n" +
                "کدک‌های VP9 و AV1 پردازنده را زیاد درگیر می‌کنند؛ فقط وقتی پردازندهٔ هر دو طرف قوی است امتحان کنید.");
            sb.AppendLine();
            sb.AppendLine("خلاصهٔ بررسی:");
            // Keeps each non-empty hardware summary line only up to its first Arabic semicolon,
            // trimmed, so the short summary drops the detail after it.
            foreach (string line in evidence.Hardware.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine(line.Split('؛')[0].Trim());
            sb.AppendLine(speed.SummaryText());
            // DateTime.MinValue marks an unknown cache time; otherwise the UTC value is shown as
            // local time in a fixed invariant format.
            sb.AppendLine(evidence.CacheUtc != DateTime.MinValue
                ? "آخرین اطلاعات کدک درسان: " + evidence.CacheUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                : "زمان ثبت کدک مشخص نیست.");
            // Uses its own thresholds, latency over 200 ms instead of Unsteady's 150 ms. So a 180
            // ms latency alone gets the FPS hint but not the pointer to the network check.
            if (speed.Error.Length > 0 || speed.PingFailed > 0 ||
                (speed.LatencyMs.HasValue && speed.LatencyMs.Value > 200) ||
                (speed.JitterMs.HasValue && speed.JitterMs.Value > 50)) {
                sb.AppendLine("برای خطا یا تأخیر شبکه، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را هم اجرا کنید.");
            }
            sb.AppendLine("هر بار یک تنظیم را عوض کنید و یک دقیقه آزمایش کنید؛ طرف مقابل بررسی نشده و سرعت مربوط به سایت درسان است. تنظیمات شما خودکار عوض نمی‌شود.");
            sb.AppendLine("نسخهٔ عیب‌یاب: " + DiagnosticEngine.CurrentVersion);
            return sb.ToString();
        }

        /// <summary>
        /// An empty set prints a not-recorded label; otherwise the names are sorted, so the same
        /// set always prints in the same order.
        /// </summary>
        static string Formats(HashSet<string> items) {
            return items.Count == 0 ? "ثبت نشده" : string.Join("، ", items.OrderBy(x => x));
        }
    }
}
