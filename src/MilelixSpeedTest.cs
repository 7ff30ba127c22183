/*
 * Holds data for an HTTP speed test. SpeedReply is a JSON data contract for the server reply, and
 * SpeedSample turns a byte count and elapsed milliseconds into megabits per second. SpeedResult
 * gathers the measurements and formats a short summary and a detailed report, showing null values
 * as not measured.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PrilaVia {
  [DataContract] internal sealed class SpeedReply {
    /// <summary>
    /// IsRequired makes data-contract deserialization fail when protocol is absent; the other
    /// fields keep their defaults.
    /// </summary>
    [DataMember(Name="protocol", IsRequired=true)] public int Protocol;
    [DataMember(Name="ready")] public bool Ready;
    [DataMember(Name="max_bytes")] public int MaxBytes;
    [DataMember(Name="received")] public int Received;
  }

  internal sealed class SpeedSample {
    internal int Bytes; internal double Milliseconds;
    internal double Mbps { get { return Rate(Bytes, Milliseconds); } }
    /// <summary>
    /// Bits divided by milliseconds gives kilobits per second, and dividing by 1000 gives Mbps; for
    /// example, 1,250,000 bytes in 1000 ms gives 10,000,000 / 1000 / 1000 = 10. Non-positive, NaN
    /// or infinite input throws.
    /// </summary>
    internal static double Rate(int bytes, double milliseconds) {
      if (bytes <= 0 || milliseconds <= 0 || double.IsNaN(milliseconds) || double.IsInfinity(milliseconds))
        throw new InvalidDataException("نمونهٔ سرعت معتبر نیست.");
      return bytes * 8.0 / milliseconds / 1000.0;
    }
  }

  internal sealed class SpeedResult {
    internal double? DownloadMbps, UploadMbps, LatencyMs, JitterMs;
    internal bool DownloadShort, UploadShort; internal long DownloadBytes, UploadBytes;
    internal int PingSucceeded, PingFailed; internal string Endpoint = "", Error = "";
    /// <summary>
    /// The approximation note appears only when a speed was measured, and Error adds only a generic
    /// line here, while Text includes its content.
    /// </summary>
    internal string SummaryText() {
      return "دانلود: " + Number(DownloadMbps, " Mbps") + " | آپلود: " + Number(UploadMbps, " Mbps") +
        "\r\nتأخیر HTTP: " + Number(LatencyMs, " ms") + " | نوسان: " + Number(JitterMs, " ms") +
        (DownloadMbps.HasValue || UploadMbps.HasValue
          ? "\r\nسرعت‌ها تقریبی‌اند" + (DownloadShort || UploadShort ? "؛ نمونه کوتاه است و دقت کمتر دارد." : ".")
          : "") +
        (PingFailed == 0 ? "" : "\r\nدرخواست تأخیر ناموفق: " + PingFailed) +
        (Error.Length == 0 ? "" : "\r\nتست شبکه کامل نشد؛ مقادیر نامشخص اندازه‌گیری نشده‌اند.");
    }
    internal string Text() {
      return "تست مسیر اینترنت تا سایت درسان:\r\nمقصد: " + (Endpoint.Length == 0 ? "تنظیم نشده" : Endpoint) +
        "\r\nدانلود تقریبی: " + Number(DownloadMbps, " Mbps") + (DownloadShort ? " (نمونه کوتاه؛ دقت کمتر)" : "") +
        "\r\nآپلود تقریبی: " + Number(UploadMbps, " Mbps") + (UploadShort ? " (نمونه کوتاه؛ دقت کمتر)" : "") +
        "\r\nتأخیر رفت‌وبرگشت HTTP: " + Number(LatencyMs, " ms") + "؛ نوسان نمونه‌ها: " + Number(JitterMs, " ms") +
        "\r\nپاسخ‌های تأخیر: " + PingSucceeded + " موفق / " + PingFailed + " ناموفق (این عدد، افت بسته نیست)." +
        "\r\nدادهٔ آزمایشی: دریافت " + DownloadBytes + " بایت؛ ارسال " + UploadBytes + " بایت." +
        (Error.Length == 0 ? "" : "\r\nبخش‌های تکمیل‌نشده: " + Error) +
        "\r\nاندازه‌گیری با دادهٔ محدود و زمان رفت‌وبرگشت انجام می‌شود؛ سقف ظرفیت خط اینترنت نیست. اطلاعات شخصی ارسال نمی‌شود.";
    }
    /// <summary>
    /// One decimal in invariant culture, so 12.345 becomes "12.3 Mbps"; null gives the not-measured
    /// phrase.
    /// </summary>
    static string Number(double? n, string unit) {
      return !n.HasValue ? "اندازه‌گیری نشد" : n.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + unit;
    }
  }
}
