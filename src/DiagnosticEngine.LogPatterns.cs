using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        internal static readonly Version MinimumMilelixDeskVersion = new Version(10, 8, 5, 0);

        /// <summary>
        /// Matched case-insensitively against log text; each alternative needs its two keywords in
        /// this order on one line, e.g. "ipc ... error", not "error ... ipc".
        /// </summary>
        private static readonly Regex InternalServiceIssuePattern = new Regex(
            @"ipc.*(fail|error|unavailable)" + "|" +
            @"failed.*ipc|" +
            @"service.*(not running|stopped|inactive|unavailable)|" +
            @"failed to connect.*service|" +
            @"connect.*service.*(fail|error)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        internal static string DefaultReportsRoot = null;
        // سطرهای مسیر منبع در لاگ RustDesk مانند «[src\flutter_ffi.rs:139]»
        //‌شماره همان سطر درون کد برنامه است؛ با هر اجرا و هر نسخهٔ جدید جابه‌جا
        // می‌شود و جملهٔ همان خطا هم عین به عین تکرار می‌شود. سند خطا یکسان می‌ماند.
        private static readonly Regex LogSourceLocation = new Regex(@"\[[^\]\r\n]*\.rs:\d+\]", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        internal static readonly string[] ProtectedPlayers = { "spotplayer", "spot player", "sp_player", "mapnaplayer", "faradars", "maktabkhooneh", "irandrm", "drmplayer" };
        // RustDesk با هر بار اجرا نام پوشهٔ لاگ و چند زمان‌سنجی داخلی را تازه می‌سازد
        //‌(port_forward_2026-…، reset_input(5)، idle_timer=100min، …). این بخش‌ها در دو بستهٔ تشخیص
        // که درست پشت سر هم ساخته شده‌اند هم فرقب دارند‌اما همان اختلال‌اند؛ برای باز شمردن آن‌ها
        // امضای خطا حذفشان می‌کنیم و گرنه هر درباره‌شدن هشدار تازه دیده می‌شود.
        private static readonly Regex LogTimeoutSetting = new Regex(@"\b[a-z_]*timeout[a-z_]*=[^\s,;]*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex LogHealthTag = new Regex(@"\[rendezvous-health\]", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // نشانگر سطح خطای لاگ RustDesk مانند «[2026-05-10 …][00] INFO [src\…]» یا «[DEBUG]».
        // سطرهای TRACE/DEBUG/INFO دستاورد هر اختلالی‌اند‌اما پیوست کنار همه نمی‌ماند و در این بسته هم نیست
        //‌پس ‌به‌خودی‌خود گزارش نمی‌شوند.
        private static readonly Regex LogQuietLevel = new Regex(@"^\s*\[[^\]\r\n]*\]\s+(TRACE|DEBUG|INFO)\b", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        /// <summary>
        /// A subset of LogQuietLevel without INFO, for places where INFO lines still matter.
        /// </summary>
        private static readonly Regex LogDebugLevel = new Regex(@"^\s*\[[^\]\r\n]*\]\s+(TRACE|DEBUG)\b", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        // یک اختلال و کوشش‌های تکرارپذیر آن همگی بازیابی می‌شوند، پس فقط لاگ‌های جدید مهم‌اند.
        // تاریخ‌های قدیمی داخل همان فایل را مرز قطع‌اتصال نگیریم؛ در غیر این صورت هر رگرسیون گزارش را رد می‌کند.
        internal static readonly TimeSpan RecentLogWindow = TimeSpan.FromHours(3);
        /// <summary>
        /// Captures the leading "yyyy-MM-dd HH:mm:ss" stamp; lines without one at the very start do
        /// not match.
        /// </summary>
        private static readonly Regex LogLineStamp = new Regex(@"^\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})", RegexOptions.Compiled);
        internal static readonly Regex ServiceStartMarker = new Regex(@"\bstart --(server|service)\b|\bserver restart\b|Killing stale background processes before service/server restart", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // پیام‌های خودِ برنامه که نامشان یکی ولی علت‌هایشان متفاوت‌اند. رشته‌های شکست
        // ویندوز جدا آمده‌اند چون نشاندهندهٔ فایروال یا آنتی‌ویروس هستند و با هر
        // تلاش شبکه مجدد می‌خورد‌در حالی که تأیید UDP از سوی server_id این ویژگی را ندارد.
        internal static readonly Regex PrimaryFailureLine = new Regex(@"\[health\]\s+(?:tcp_connect_failed|tcp_handshake_failed|registration_timeout|registration_send_failed|connection_timeout)\b|UDP rendezvous registration failed", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        internal static readonly Regex EchoFailureLine = new Regex(@"\[health\]\s+mediator_host_stopped\b.*\brendezvous mediator error\b|\[src\]\s+rendezvous mediator error:", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        /// <summary>
        /// A mediator error that follows a primary failure within 3 seconds is treated as an echo
        /// of it and not counted separately.
        /// </summary>
        private static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(3);

        private void TestProtectedPlayers()
        {
            // ارزیابی باید روی همان دستگاه‌ای که گزارش را تولید کرده اجرا شود. وقتی مسیر لاگ
            // برای آزمون جایگزین شده، فهرست پردازندهٔ پخش این دستگاه را به دستگاه دیگر
            //‌به‌عنوان یافتهٔ فعلی گزارش نمی‌کنیم.
            if (!string.IsNullOrWhiteSpace(overrideLogFolder))
                return;
            try
            {
                var found = new List<string>();
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        // ProcessName can throw for processes that exit mid-enumeration or deny
                        // access; such a process is skipped. Each name is listed once even when
                        // several instances run.
                        if (IsProtectedPlayer(p.ProcessName) && !found.Contains(p.ProcessName))
                            found.Add(p.ProcessName);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Every Process from GetProcesses holds a handle, so each is disposed
                        // whether or not it matched.
                        p.Dispose();
                    }
                }
                if (found.Count == 0)
                    return;
                Add(DiagnosticLevel.Info, ProtectedPlayerStage,
                    "برنامهٔ «" + string.Join("»، «", found.ToArray()) + "» روی این رایانه باز است. این پخش‌کننده‌ها برای جلوگیری از کپی، تصویر ویدیو را عمداً از هر برنامهٔ ضبط یا کنترل از راه دور پنهان می‌کنند؛ در dalmeza‌دسک (و AnyDesk، RustDesk و همراه‌دسک) آن قسمت سیاه دیده می‌شود.",
                    "این کار خود آن پخش‌کننده است و با تنظیمات یا خرید اشتراک dalmeza‌دسک برطرف نمی‌شود؛ ویدیو را روی خود همان رایانه تماشا کنید. بقیهٔ صفحه و صدا عادی منتقل می‌شوند.",
                    66);
            }
            catch (Exception ex)
            {
                AddTechnical("بررسی پخش‌کنندهٔ محافظت‌شده کامل نشد", ex.GetBaseException().Message);
            }
        }

        // نتیجهٔ پویشِ UDP. برای پروفایلی که فقط UDP داشت
        // (سرور شناسه) تأیید یا شکست مستقیم به دست نمی‌آمد و حکم به لاگ تشخیصی
        //‌ی خواند که در حالت عادی نوشته نمی‌شود؛ پس حکم نهایی را خودِ لاگ
        //‌روی خود برنامه می‌دهد.
        private void ApplyUdpLogEvidence()
        {
            if (run.Registration == null)
                return;
            // Only UDP replies logged within the last 24 hours count as evidence; the return value
            // is the number of probes whose state changed.
            int applied = MilelixScanFacts.ApplyUdpEvidence(run.EndpointProbes, run.Registration, DateTime.Now, TimeSpan.FromHours(24));
            AddTechnical("پاسخ UDP سرورها در لاگ برنامه", "Servers=" + string.Join(",", run.Registration.UdpReplies.Keys.ToArray()) + "; ProbesUpdated=" + applied);
            // With no probe changed there is nothing to revise, so an existing summary keeps its
            // level and text.
            if (applied == 0)
                return;
            DiagnosticResult summary;
            // Results is shared with other checks, so the lookup is done under resultsLock. The
            // match is by UdpSummaryTitle, the title the endpoint step and the Add call below use.
            lock (resultsLock)
                summary = run.Results.FirstOrDefault(r => r.Title == MilelixScanFacts.UdpSummaryTitle);
            string finding = MilelixScanFacts.UdpSummary(run.EndpointProbes);
            // The summary is Ok only when no UDP probe is left Indeterminate; non-UDP probes are
            // ignored.
            bool resolved = run.EndpointProbes.All(p => p.Endpoint.Protocol != EndpointProtocol.Udp || p.ConnectionState != EndpointConnectionState.Indeterminate);
            if (summary != null)
            {
                summary.Finding = finding;
                // Otherwise the level stays as it was and only the text changes.
                if (resolved)
                    summary.Level = DiagnosticLevel.Ok;
            }
            else
            {
                Add(resolved ? DiagnosticLevel.Ok : DiagnosticLevel.Info, MilelixScanFacts.UdpSummaryTitle, finding, "پاسخ‌های UDP سرور شناسه در لاگ خود برنامه ثبت شده است.", 58);
            }
        }

        // رویدادهای خاموشی را فقط‌روی ویندوز و همان پنجرهٔ زمانی لاگ از رویدادهای سیستم می‌خواند.
        private void TestSystemEvents()
        {
            // Runs only on Windows (backslash separator) and only against the live machine; with
            // an overridden log folder the local event log would describe a different computer.
            if (Path.DirectorySeparatorChar != '\\' || !string.IsNullOrWhiteSpace(overrideLogFolder))
                return;
            var relevant = new List<SystemEventRecord>();
            try
            {
                // At least one day is scanned even when logLookbackDays is zero or negative; e.g.
                // a value of 0 still looks back 24 hours.
                DateTime since = DateTime.Now.AddDays(-Math.Max(1, logLookbackDays));
                using (var log = new EventLog("System"))
                {
                    int scanned = 0;
                    // سقف ایمنی برای systeme خیلی قدیمی، newest-first آنقدر می‌گردیم تا به همین پنجره برسیم.
                    for (int i = log.Entries.Count - 1; i >= 0 && scanned < 30000; i--, scanned++)
                    {
                        EventLogEntry entry = log.Entries[i];
                        // Break rather than continue: once one entry predates the window, every
                        // older index is earlier too, given the newest-first order.
                        if (entry.TimeGenerated < since)
                            break;
                        // EventLog.InstanceId carries qualifier bits above the low 16; masking
                        // keeps the event number shown in Event Viewer, so the lookup in
                        // SystemEventIds matches regardless of the qualifier.
                        int eventId = (int)(entry.InstanceId & 0xFFFF);
                        if (!MilelixScanFacts.SystemEventIds.Contains(eventId))
                            continue;
                        string message = "";
                        // Reading Message can throw when the source's message resource is missing;
                        // the record is still kept with an empty message.
                        try
                        {
                            message = entry.Message ?? "";
                        }
                        catch
                        {
                        }
                        var record = new SystemEventRecord { Time = entry.TimeGenerated, EventId = eventId, Source = entry.Source ?? "", Message = message };
                        if (!MilelixScanFacts.Relevant(record))
                            continue;
                        relevant.Add(record);
                        AddTechnical("رویداد سیستم " + eventId, record.Time.ToString("o") + "; " + record.Source + "; " + Regex.Replace(message.Length > 200 ? message.Substring(0, 200) : message, @"\s+", " "));
                    }
                }
            }
            catch (Exception ex)
            {
                AddTechnical("خواندن رویدادهای سیستم کامل نشد", ex.GetBaseException().Message);
            }
            bool interrupting;
            string finding = MilelixScanFacts.DescribeSystemEvents(relevant, out interrupting);
            if (finding == null)
                return;
            Add(interrupting ? DiagnosticLevel.Warning : DiagnosticLevel.Info, "خاموشی و توقف‌های ثبت‌شده در ویندوز", finding, interrupting ? "سرویس dalmeza‌دسک ناگهانی متوقف شده است؛ ویندوز آن را دوباره اجرا می‌کند. اگر تکرار شد، بستهٔ گزارش را برای پشتیبانی بفرستید." : "این رویدادها قطع‌شدن‌های هم‌زمان را توضیح می‌دهند؛ اقدامی لازم نیست مگر خاموشی ناگهانی تکرار شود (برق یا سخت‌افزار).", 83);
        }

        // تبدیل نام سرورهای شناختهٔ dalmeza را با DNS متعلق به همان شبکه می‌سنجد؛
        // اگر این DNS اشتباه باشد لاگ RustDesk نام سرویس را پیدا نمی‌کند و تلاش‌های بعدی تکرار می‌شوند.
        private void TestDnsNames()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder))
                return;
            var servers = new List<string>();
            try
            {
                // Loopback and tunnel adapters are skipped so only real network cards contribute
                // DNS servers.
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces().Where(c => c.OperationalStatus == OperationalStatus.Up && c.NetworkInterfaceType != NetworkInterfaceType.Loopback && c.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                {
                    string[] addresses = new string[0];
                    try
                    {
                        // Failure on one adapter leaves its list empty and the loop moves on to
                        // the next adapter.
                        addresses = adapter.GetIPProperties().DnsAddresses.Select(a => a.ToString()).ToArray();
                    }
                    catch
                    {
                    }
                    AddTechnical("DNS کارت " + adapter.Name, addresses.Length == 0 ? "(none)" : string.Join(", ", addresses));
                    servers.AddRange(addresses);
                }
            }
            catch (Exception ex)
            {
                AddTechnical("خواندن DNS کارت‌ها کامل نشد", ex.GetBaseException().Message);
            }
            // هر نام تا چند ثانیه زمان دارد و نمونه‌ها مستقل‌اند؛ موازی می‌پرسیم تا بیشینهٔ زمان واقعی پاسخ را
            //‌بسنجد نه جمع زمان‌ها را.
            var results = MilelixScanFacts.DnsNames.AsParallel().AsOrdered().Select(host => new KeyValuePair<string, string>(host, MilelixScanFacts.Resolve(host, MilelixScanFacts.DnsTimeoutMs, Dns.GetHostAddresses))).ToList();
            foreach (KeyValuePair<string, string> item in results)
                AddTechnical("تبدیل نام " + item.Key, item.Value);
            // Adapters often share DNS servers, so duplicates are removed only in the displayed
            // text; servers keeps every entry.
            string serverText = servers.Count == 0 ? "سرور DNS پیدا نشد" : "سرورهای DNS: " + string.Join("، ", servers.Distinct().ToArray());
            string resultText = string.Join("؛ ", results.Select(a => a.Key + " ← " + a.Value).ToArray());
            // A single unresolved host makes the whole check a Warning with a DNS fix action.
            bool healthy = results.All(a => MilelixScanFacts.Resolved(a.Value));
            Add(healthy ? DiagnosticLevel.Ok : DiagnosticLevel.Warning, "تبدیل نام سرورهای dalmeza (DNS)", serverText + ". " + resultText + ".", healthy ? "تبدیل نام کار می‌کند؛ اقدامی لازم نیست." : "تبدیل نام نشانی‌های dalmeza در " + MilelixScanFacts.DnsTimeoutMs / 1000 + " ثانیه انجام نشد؛ اینترنت، DNS کارت شبکه یا فیلترشکن را بررسی کنید.", 30, actionKind: healthy ? DiagnosticActionKind.None : DiagnosticActionKind.CheckDns, actionText: healthy ? null : "بررسی و اصلاح DNS");
        }

        // نسخهٔ قابل‌حمل در LocalApplicationData/dorsandesk می‌نشیند و تنظیمات را مستقل از نسخهٔ نصب‌شده ذخیره می‌کند.
        private void TestPortableLeftover()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder))
                return;
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dorsandesk");
                string exe = Path.Combine(folder, "dorsandesk.exe");
                bool exeExists = File.Exists(exe);
                // The check relies on MilelixScanFacts.IsPortableLeftover comparing this folder
                // with the installed program folders, so an installed copy in the same place is
                // not reported.
                if (!MilelixScanFacts.IsPortableLeftover(folder, exeExists, InstalledProgramFolders()))
                    return;
                string version = "";
                try
                {
                    // A missing or unreadable version resource leaves the version empty, and the
                    // message then leaves out the parenthesised version.
                    version = FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "";
                }
                catch
                {
                }
                AddTechnical("نسخهٔ قابل‌حمل باقی‌مانده", SafePath(exe) + "; Version=" + version + "; Modified=" + File.GetLastWriteTime(exe).ToString("o"));
                Add(DiagnosticLevel.Info, "نسخهٔ قابل‌حمل باقی‌مانده", "یک نسخهٔ قابل‌حمل dalmeza‌دسک" + (version.Length > 0 ? " (" + version + ")" : "") + " در " + SafePath(folder) + " مانده است.", "اگر از نسخهٔ نصب‌شده استفاده می‌کنید، نسخهٔ قابل‌حمل را اجرا نکنید و می‌توانید این پوشه را حذف کنید؛ اجرای هر دو کنار هم ممکن است کلید و تنظیمات را جابه‌جا کند.", 12);
            }
            catch (Exception ex)
            {
                AddTechnical("بررسی نسخهٔ قابل‌حمل کامل نشد", ex.GetBaseException().Message);
            }
        }
    }

    internal sealed class CrashEventRecord
    {
        public DateTime Time;
        public int EventId;
        public string Source = string.Empty;
        public string Message = string.Empty;
        public string[] Strings = new string[0];
    }

    internal sealed class CrashIncident
    {
        public bool Hang;
        public DateTime Time;
        public bool OtherCopy;
        public string App = string.Empty;
        public string AppVersion = string.Empty;
        public string AppPath = string.Empty;
        public string Module = string.Empty;
        public string ModuleVersion = string.Empty;
        public string ExceptionCode = string.Empty;
        public string Offset = string.Empty;
        public string ProcessId = string.Empty;
        public string StartTime = string.Empty;
        public string ReportId = string.Empty;
        public string Detail = string.Empty;
        public readonly List<int> EventIds = new List<int>();
        /// <summary>
        /// Compared case-insensitively so the same GUID written in different letter case counts
        /// once.
        /// </summary>
        internal System.Collections.Generic.HashSet<string> Guids = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class CrashScan
    {
        /// <summary>
        /// Crashes and Hangs are recounted from Incidents on every read, so together they always
        /// equal Incidents.Count.
        /// </summary>
        public int Crashes { get { return Incidents.Count(i => !i.Hang); } }
        public int Hangs { get { return Incidents.Count(i => i.Hang); } }
        public readonly List<CrashIncident> Incidents = new List<CrashIncident>();
        public readonly List<CrashIncident> OtherCopies = new List<CrashIncident>();
        public readonly Dictionary<string, int> Ignored = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class CrashGroup
    {
        public readonly List<CrashIncident> Items = new List<CrashIncident>();
        /// <summary>
        /// Newest assumes Items is sorted newest-first and non-empty; an empty group throws here.
        /// </summary>
        public CrashIncident Newest { get { return Items[0]; } }
        public int Count { get { return Items.Count; } }
    }
}
