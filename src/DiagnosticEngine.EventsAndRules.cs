/*
 * Runs diagnostic checks on the network card, Windows crash events, crash record files and service
 * registration logs, and turns each result into findings through Add and technical notes through
 * AddTechnical. TestWrongCard and TestWindowsEvents put each risky step in its own try block, so a
 * failed step becomes a technical note and the remaining steps still run. BuildLogRules builds the
 * LogRule list through Rule, and CountRuleHits applies one rule to a block of log lines.
 * CountRuleHits restarts its tracking at each line beginning with "--- ", and DescribeHits turns
 * its count and newest time into readable text. InstalledProgramFolders supplies the install
 * folders that the crash scan uses to tell the installed copy's crashes from those of other
 * copies.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// Adds nothing at all when an override log folder is set. Otherwise it first records every
        /// non-loopback adapter, marking the one Pick selects, and then runs wrong-card detection.
        /// Both steps share one probe but sit in separate try blocks, so a failure in the adapter
        /// listing does not stop detection.
        /// </summary>
        private void TestWrongCard()
        {
            if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return;

            string wrong = null;
            // Callback for the probe's own text lines: each one goes to the technical notes,
            // except lines starting with "Adapter: ", which are not forwarded; adapters are
            // described by the loop below.
            var probe = new NativeWrongCardOps(t =>
            {
                if (!t.StartsWith("Adapter: ", StringComparison.Ordinal)) AddTechnical("کارت شبکهٔ سرویس", t);
            });
            try
            {
                System.Net.IPAddress unusedOutbound;
                var adapters = probe.Adapters();
                // The loop compares each adapter to this result by reference, so a card is marked
                // only if Pick returned one of the same objects in the list.
                var serviceCard = MilelixCardSelection.Pick(adapters, out unusedOutbound);
                foreach (CardAdapter adapter in adapters.Where(a => a.Type != System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
                    AddTechnical("کارت شبکه", MilelixCardSelection.Describe(adapter, ReferenceEquals(adapter, serviceCard)));
            }
            catch (Exception exAdapters) { AddTechnical("فهرست کارت‌های شبکه خوانده نشد", exAdapters.Message); }
            // If Detect throws, wrong stays null, so a failed check adds only a technical note and
            // no warning.
            try { wrong = MilelixWrongCard.Detect(probe); }
            catch (Exception ex) { AddTechnical("بررسی کارت شبکهٔ سرویس کامل نشد", ex.Message); }

            // Only a non-null text raises the warning, and that text becomes the finding itself.
            if (wrong != null)
            {
                Add(DiagnosticLevel.Warning, "اتصال برنامه از کارت شبکهٔ نادرست", wrong,
                    "ابزار یکپارچه این مورد را خودکار اصلاح می‌کند: گزینهٔ «اینترنت مستقیم» درسان‌دسک خاموش و سرویس دوباره اجرا می‌شود. اگر باقی ماند، در تنظیمات شبکهٔ درسان‌دسک «اینترنت مستقیم» را خاموش کنید و سرویس را دوباره اجرا کنید.", 45);
            }
        }

        /// <summary>
        /// Makes two independent scans, the Windows Application event log and the program's crash
        /// record files, each guarded separately. The early return on a non-backslash separator
        /// happens after the progress report and skips both scans.
        /// </summary>
        private void TestWindowsEvents()
        {
            Report(82, "در حال بررسی توقف ناگهانی برنامه در ویندوز...");
            if (Path.DirectorySeparatorChar != '\\') return;

            try
            {
                // With a fresh scan and a baseline, only events since the baseline count;
                // otherwise the window reaches back logLookbackDays from now, for example 7 days.
                DateTime since = run.FreshLogScan && run.FreshLogBaselineAt.HasValue
                    ? run.FreshLogBaselineAt.Value
                    : DateTime.Now.AddDays(-logLookbackDays);
                var sampled = new List<CrashEventRecord>();
                int seen = 0;
                using (var application = new EventLog("Application"))
                {
                    // Walks entries newest first, from the highest index down. It stops at the
                    // first entry older than since, or after 20000 entries have been examined;
                    // seen also counts the entries that are skipped.
                    for (int index = application.Entries.Count - 1; index >= 0 && seen < 20000; index--, seen++)
                    {
                        EventLogEntry entry = application.Entries[index];
                        if (entry.TimeGenerated < since) break;
                        // Keeps only the low 16 bits of InstanceId as the event ID, so for example
                        // 0x400003E8 becomes 1000.
                        int id = (int)(entry.InstanceId & 0xFFFF);
                        // Only the four listed IDs, or any entry whose source is MsiInstaller, go
                        // on to the name check below.
                        if (id != 1000 && id != 1001 && id != 1002 && id != 1026 && !string.Equals(entry.Source, "MsiInstaller", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string[] replacements = entry.ReplacementStrings ?? new string[0];
                        string message = string.Empty;
                        // The replacement strings are checked first. Message is read only when
                        // they do not match, and is then checked the same way. Reading Message is
                        // wrapped because it can throw; on failure it stays empty and, on this
                        // branch, the entry is skipped.
                        if (!Regex.IsMatch(string.Join(" ", replacements), "(?i)milelix"))
                        {
                            try { message = entry.Message ?? string.Empty; } catch { }
                            if (!Regex.IsMatch(message, "(?i)milelix")) continue;
                        }
                        else
                        {
                            try { message = entry.Message ?? string.Empty; } catch { }
                        }
                        sampled.Add(new CrashEventRecord
                        {
                            Time = entry.TimeGenerated,
                            Source = entry.Source ?? string.Empty,
                            EventId = id,
                            Message = message,
                            Strings = replacements
                        });
                    }
                }
                // The collector receives these folders so that crashes from copies outside them
                // can be reported separately from the installed program's crashes.
                List<string> programFolders = InstalledProgramFolders();
                AddTechnical("پوشهٔ نصب برای جداکردن نسخه‌های دیگر", programFolders.Count == 0 ? "(none)" : SafePath(string.Join("; ", programFolders)));
                CrashScan crashScan = MilelixCrashEvents.Collect(sampled, programFolders);
                // Both regular incidents and other-copy incidents are logged as technical notes
                // before any finding is chosen.
                foreach (CrashIncident incident in crashScan.Incidents.Concat(crashScan.OtherCopies))
                    AddTechnical("توقف برنامه در ویندوز", SafePath(MilelixCrashEvents.Technical(incident)));
                // Ignored is printed as key and count pairs, for example "name x3".
                if (crashScan.Ignored.Count > 0)
                    AddTechnical("رویدادهای کنارگذاشته (برنامهٔ دیگر یا نصب‌کننده)",
                        string.Join("; ", crashScan.Ignored.Select(pair => pair.Key + " x" + pair.Value)));
                string scope = run.FreshLogScan ? "پس از پاک‌سازی" : "در " + logLookbackDays + " روز اخیر";
                // Incidents from the installed program give a warning, while other copies only
                // ever give an Info finding. The two are checked separately, so both can appear in
                // one run.
                if (crashScan.Incidents.Count > 0)
                    Add(DiagnosticLevel.Warning, "توقف ناگهانی برنامه", SafePath(MilelixCrashEvents.Finding(crashScan, scope)), MilelixCrashEvents.Advice(crashScan), 85);
                if (crashScan.OtherCopies.Count > 0)
                    Add(DiagnosticLevel.Info, "توقف نسخه‌های دیگر درسان‌دسک (قابل‌حمل یا آزمایشی)",
                        SafePath(MilelixCrashEvents.OtherCopiesFinding(crashScan, scope)),
                        "این رخدادها مربوط به نسخهٔ قابل‌حمل یا آزمایشیِ بیرون از پوشهٔ نصب است و برای درسان‌دسکِ نصب‌شده اقدامی لازم نیست. اگر خودتان آن نسخه را اجرا کرده‌اید، زمان و مسیر بالا را برای پشتیبانی بفرستید.", 85);
            }
            catch (Exception exEvents) { AddTechnical("خطای بررسی رویدادهای ویندوز", exEvents.Message); }

            // Also read the program's own crash record files.
            try
            {
                // Recomputes the same time window as the event scan, so both scans cover the same
                // period.
                DateTime since = run.FreshLogScan && run.FreshLogBaselineAt.HasValue
                    ? run.FreshLogBaselineAt.Value : DateTime.Now.AddDays(-logLookbackDays);
                var records = MilelixCrashRecords.Find(MilelixCrashRecords.Folders(MilelixCrashRecords.UserLogFolder()), since, 20);
                foreach (CrashRecordFile record in records)
                    AddTechnical("ثبت خرابی خود برنامه", SafePath(MilelixCrashRecords.Line(record)));
                // Copies the found records into a crash-records folder inside the run folder. The
                // note reports both counts, for example "Found=3; Copied=2".
                int capturedCopies = MilelixCrashRecords.CopyTo(records, Path.Combine(run.RunFolder, "crash-records"));
                AddTechnical("پرونده‌های خرابی برنامه", "Found=" + records.Count + "; Copied=" + capturedCopies);
                if (records.Count > 0)
                {
                    string scope = run.FreshLogScan ? "پس از پاک‌سازی" : "در " + logLookbackDays + " روز اخیر";
                    Add(DiagnosticLevel.Warning, "ثبت خرابی درسان‌دسک",
                        SafePath(MilelixCrashRecords.Finding(records, scope)), MilelixCrashRecords.Advice(records), 86);
                }
            }
            catch (Exception exRecords) { AddTechnical("خطای بررسی پرونده‌های خرابی", exRecords.Message); }
        }

        /// <summary>
        /// Returns how many findings were counted: rejected or not registered, too-frequent and
        /// handshake. The Ok state, address-change and update-server findings are added but not
        /// counted in n.
        /// </summary>
        private int AddRegistrationFindings(RegistrationScan scan)
        {
            int n = 0;
            // Explicit rejections and pattern-proven circumstances first.
            if (scan.Rejected)
            {
                // Rejected takes precedence over NotRegistered; only one of the three branches
                // ever adds a finding.
                Add(DiagnosticLevel.Error, RegistrationLog.RejectedTitle, RegistrationLog.RejectedFinding(scan),
                    RegistrationLog.RejectedSolution(run.InstalledVersion), 77); n++;
            }
            else if (scan.NotRegistered)
            {
                Add(DiagnosticLevel.Warning, RegistrationLog.NotRegisteredTitle, RegistrationLog.NotRegisteredFinding(scan),
                    RegistrationLog.NotRegisteredSolution(scan, run.InstalledVersion), 77); n++;
            }
            else
            {
                // Present but not the failure picture - say what the log shows, or nothing
                // at all when there is nothing to say.
                string state = RegistrationLog.StateFinding(scan);
                // StateFinding returning null means nothing is added for this branch.
                if (state != null)
                    Add(DiagnosticLevel.Ok, "وضعیت ثبت شناسه در سرور", state, "در این بخش اقدامی لازم نیست.", 77);
            }

            // "Too many requests": only a recent line that the same log does not show
            // resolved (or that points to a cloned ID) raises the level.
            if (scan.TooFrequent > 0)
            {
                // A too-frequent line counts as recent when its time is within RecentLogWindow of
                // now. It becomes a Warning only if it is recent and either not registered now or
                // the ID looks cloned. For example, a recent line with RegisteredNow true and no
                // clone sign stays Info.
                bool recent = scan.LastTooFrequent.HasValue && DateTime.Now - scan.LastTooFrequent.Value <= RecentLogWindow;
                bool cloned = RegistrationLog.LooksCloned(scan);
                Add(recent && (!scan.RegisteredNow || cloned) ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                    cloned ? "احتمال شناسهٔ تکراری روی رایانهٔ دیگر (TOO_FREQUENT)" : "پاسخ «تکرار زیاد» از سرور شناسه (TOO_FREQUENT)",
                    RegistrationLog.TooFrequentFinding(scan), RegistrationLog.TooFrequentSolution(scan), 77);
                n++;
            }

            // Handshake failures: surface as Warning only when nothing else in the run
            // explains the registration (not registered, no UDP replies, nothing explicit).
            if (scan.HandshakeFailures > 0)
            {
                // A handshake failure is a Warning only when all three hold: not registered now,
                // no UDP replies, and no explicit result. Any one of them turns it into Info.
                bool noAlternative = !scan.RegisteredNow && scan.UdpReplies.Count == 0 && !scan.Explicit;
                Add(noAlternative ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                    RegistrationLog.HandshakeTitle, RegistrationLog.HandshakeFinding(scan), RegistrationLog.HandshakeSolution(), 77);
                n++;
            }

            // The solution text depends on the counts. With zero failures after the change and at
            // least one before, it says the earlier errors belong to the previous network;
            // otherwise it points to the separate counts.
            string addressFinding = RegistrationLog.AddressChangeFinding(scan);
            if (addressFinding != null)
            {
                Add(DiagnosticLevel.Info, "تغییر کارت یا نشانی شبکه", addressFinding,
                    scan.FailuresAfterChange == 0 && scan.FailuresBeforeChange > 0
                        ? "پس از تغییر نشانی، خطای ارتباطی دیده نشد؛ خطاهای پیش از آن مربوط به شبکهٔ قبلی است."
                        : "شمارش جداگانه نشان می‌دهد خطاها مال کدام شبکه است.", 77);
            }
            // A non-null update-server finding is always a Warning. It is neither counted in n nor
            // tied to the registration state.
            string updateFinding = RegistrationLog.UpdateServerFinding(scan);
            if (updateFinding != null)
                Add(DiagnosticLevel.Warning, "سرور به‌روزرسانی نسخهٔ قدیمی‌تر اعلام می‌کند", updateFinding,
                    "از این رایانه اقدامی لازم نیست؛ پشتیبانی درسان باید نسخهٔ اعلام‌شده در سرور به‌روزرسانی را درست کند.", 77);
            return n;
        }

        // hits = number of matching lines kept; last = when the newest one happened.
        internal static void CountRuleHits(Regex pattern, string[] lines, out int hits, out DateTime? last)
        {
            // Wraps a bare pattern in a LogRule whose other fields keep their defaults.
            // IgnoreAfterStart is therefore zero, so the after-start window and start-marker
            // tracking are skipped.
            CountRuleHits(new LogRule { Pattern = pattern }, lines, out hits, out last);
        }

        /// <summary>
        /// Reads the stamp captured by group 1 of LogLineStamp using the exact format yyyy-MM-dd
        /// HH:mm:ss with the invariant culture, as local time. It returns null if the line has no
        /// stamp or the stamp does not parse.
        /// </summary>
        private static DateTime? LineTime(string line)
        {
            Match m = LogLineStamp.Match(line);
            DateTime parsedTime;
            return m.Success &&
                DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out parsedTime)
                ? (DateTime?)parsedTime : null;
        }

        /// <summary>
        /// Counts lines the rule accepts and keeps the newest stamp among them. An error-level echo
        /// that follows a pending primary failure within EchoWindow is skipped, so that failure is
        /// counted once. For rules with IgnoreAfterStart, hits within that span after the last
        /// service start marker are dropped. Lines without a stamp still count as hits but never
        /// change last.
        /// </summary>
        internal static void CountRuleHits(LogRule rule, string[] lines, out int hits, out DateTime? last)
        {
            hits = 0; last = null;
            DateTime? serviceStart = null;
            DateTime? unresolvedHandshakeFailure = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Separator lines are never counted themselves.
                if (line.StartsWith("--- ", StringComparison.Ordinal))
                {
                    // A service generation is independent. A pending timeout from the older
                    // generation must not be resolved by a success in the current process.
                    serviceStart = null;
                    unresolvedHandshakeFailure = null;
                    continue;
                }

                // A primary failure line is still tested against the rule below; only the matching
                // echo lines are skipped. An untimed primary line keeps the earlier pending time.
                if (PrimaryFailureLine.IsMatch(line))
                {
                    DateTime? failure = RegistrationLog.LineTime(line);
                    unresolvedHandshakeFailure = failure ?? unresolvedHandshakeFailure;
                }
                else if (unresolvedHandshakeFailure.HasValue && EchoFailureLine.IsMatch(line))
                {
                    DateTime? echo = RegistrationLog.LineTime(line);
                    // Duration makes the window symmetric, so an echo stamped slightly before the
                    // failure is also skipped. The pending time is cleared only by a separator, so
                    // several echoes within the window are all skipped.
                    if (echo.HasValue && (echo.Value - unresolvedHandshakeFailure.Value).Duration() <= EchoWindow)
                        continue; // an error-level echo of the pending failure; count once
                }

                DateTime? lineTime = null;
                if (rule.IgnoreAfterStart > TimeSpan.Zero && ServiceStartMarker.IsMatch(line))
                {
                    // A start marker line can itself be a hit. Its parsed time is then reused
                    // below instead of being parsed twice.
                    lineTime = LineTime(line);
                    if (lineTime.HasValue) serviceStart = lineTime;
                }
                if (!RuleHitsLine(rule, line)) continue;
                if (lineTime == null) lineTime = LineTime(line);
                // Example with a 30-second window: a start at 10:00:00 drops a hit at 10:00:20 but
                // counts one at 10:00:45. A hit stamped before the start is not dropped.
                if (rule.IgnoreAfterStart > TimeSpan.Zero && serviceStart.HasValue && lineTime.HasValue &&
                    lineTime.Value >= serviceStart.Value && lineTime.Value - serviceStart.Value <= rule.IgnoreAfterStart)
                    continue;
                hits++;
                if (lineTime.HasValue && (!last.HasValue || lineTime.Value > last.Value)) last = lineTime;
            }
        }

        /// <summary>
        /// Returns empty for zero or negative hits. Otherwise it gives the count and, when a time
        /// is known, a truncated age bucket plus the HH:mm time. For example, 90 minutes ago falls
        /// in the hours bucket as 1. A time in the future gives a negative age and falls in the
        /// under-one-minute wording.
        /// </summary>
        internal static string DescribeHits(int hits, DateTime? last)
        {
            if (hits <= 0) return string.Empty;
            string s = " تعداد: " + hits + " بار";
            if (last.HasValue)
            {
                TimeSpan ago = DateTime.Now - last.Value;
                string when = ago.TotalMinutes < 1 ? "همین الان"
                    : ago.TotalMinutes < 60 ? ((int)ago.TotalMinutes) + " دقیقه پیش"
                    : ago.TotalHours < 24 ? ((int)ago.TotalHours) + " ساعت پیش"
                    : ((int)ago.TotalDays) + " روز پیش";
                s += "؛ آخرین بار " + when + " (" + last.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + ")";
            }
            return s + ".";
        }

        /// <summary>
        /// Builds thirteen rules through Rule. The optional arguments, in order, are the action
        /// kind, action label, error-level-only flag, exclusion pattern and after-start window.
        /// </summary>
        internal static List<LogRule> BuildLogRules()
        {
            var rules = new List<LogRule>();
            rules.Add(Rule("connection-refused", @"\b10061\b|connection refused|actively refused", "ردشدن اتصال در لاگ", "نشانه ردشدن اتصال از سوی مقصد در لاگ‌های بررسی‌شده دیده شد.", "نتیجه آزمایش پورت را بررسی کنید. اگر خطا با اینترنت‌های مختلف تکرار می‌شود، وضعیت سرویس و پورت مقصد باید توسط پشتیبانی بررسی شود.", DiagnosticActionKind.None, null, false, @"\[connect-transport\] relay fallback"));
            // The exclusion covers UDP registration timeouts only while consecutive_failures is
            // below 3. The ([3-9]|\d{2,}) part matches 3 to 9 or any number of two or more digits,
            // so a value of 2 is excluded and 12 is not. The rendezvous rule below picks up those
            // counts of 3 and more.
            rules.Add(Rule("timeout", @"\b10060\b|timed out|timeout|deadline.*(elapsed|exceeded)", "پایان مهلت اتصال در لاگ", "نشانه پایان مهلت انتظار برای ارتباط در لاگ‌های بررسی‌شده دیده شد.", "پایداری اینترنت را بررسی و آزمایش را با شبکه دیگری تکرار کنید. این خطا می‌تواند از تأخیر شبکه، مسدودبودن مسیر یا پاسخ‌ندادن مقصد باشد.", DiagnosticActionKind.None, null, true, @"failed to accept connection from|fix_key_down_timeout|\[health\]\s+tcp_handshake_failed\b|\[connect-transport\] relay fallback|registration_timeout\b(?=.*\btransport=udp\b)(?!.*\bconsecutive_failures=([3-9]|\d{2,})\b)"));
            rules.Add(Rule("connection-reset", @"\b10054\b|connection reset|reset by peer|forcibly closed", "قطع‌شدن ارتباط در لاگ", "نشانه قطع‌شدن ارتباط پس از برقراری اولیه در لاگ‌های بررسی‌شده دیده شد.", "اتصال را بدون فیلترشکن و سپس با اینترنت دیگری آزمایش کنید. اگر تکرار شد، زمان دقیق قطع ارتباط را همراه بسته گزارش ارسال کنید."));
            rules.Add(Rule("dns", @"\b11001\b|no such host|host not found|failed to resolve|could not resolve|name resolution", "خطای تبدیل نام سرور در لاگ", "نشانه مشکل در تبدیل نام سرور به نشانی شبکه در لاگ‌های بررسی‌شده دیده شد.", "اینترنت و تنظیمات نام دامنه شبکه را بررسی کنید. در شبکه سازمانی، مدیر شبکه باید سرویس نام دامنه را کنترل کند.", DiagnosticActionKind.CheckDns, "بررسی و اصلاح DNS", false, @"stun ipv6|ipv6 socket|public ipv6"));
            rules.Add(Rule("tls", @"certificate.*(expired|invalid|verify|unknown|not yet valid)|tls.*(fail|error)|ssl.*(fail|error)|clock\s*skew|time.*out.of.sync", "خطای گواهی یا ساعت سیستم در لاگ", "نشانه خطای گواهی یا ارتباط امن در لاگ‌های بررسی‌شده دیده شد.", "تنظیمات ساعت ویندوز را باز کنید، تاریخ، ساعت و منطقه زمانی را همگام کنید. اگر زمان صحیح است، گزارش را برای بررسی گواهی مقصد ارسال کنید.", DiagnosticActionKind.DateTimeSettings, "باز کردن تنظیمات ساعت"));
            rules.Add(Rule("server-key", @"key mismatch|wrong key|invalid public key|public key.*(invalid|mismatch)|key.*not match", "ناهماهنگی کلید سرور در لاگ", "نشانه ناهماهنگی یا نامعتبر بودن کلید ارتباطی سرور در لاگ‌های بررسی‌شده دیده شد.", "نشانی و کلید سرور ثبت‌شده در درسان‌دسک باید با اطلاعات معتبر درسان تطبیق داده شود. تنظیمات را حذف نکنید و بسته گزارش را ارسال کنید."));
            // (?-i:...) turns off case-insensitivity inside the exclusion, so ID_NOT_EXIST and
            // OFFLINE are excluded only in upper case, even though the rule is built with
            // IgnoreCase.
            rules.Add(Rule("rendezvous", @"rendezvous.*(fail|error|unreachable)|failed.*rendezvous|\[health\]\s+(tcp_connect_failed|registration_send_failed|online_query_failed|online_query_no_server_response|outbound_response_missing|connection_timeout|mediator_host_stopped|mediator_cycle_has_no_rendezvous_servers)\b|\[health\]\s+registration_timeout\b.*\bconsecutive_failures=([3-9]|\d{2,})\b", "اختلال ارتباط با سرور شناسایی در لاگ", "نشانه اختلال ارتباط با سرور شناسایی در بخش پایانی لاگ دیده شد.", "نتیجه پورت و وضعیت اینترنت را بررسی کنید. اگر در چند شبکه تکرار شد، بسته گزارش را برای بررسی سرور ارسال کنید.", DiagnosticActionKind.None, null, true, @"(?-i:ID_NOT_EXIST|OFFLINE\b)|id does not exist|peer is offline|remote desktop is offline"));
            rules.Add(Rule("relay", @"relay.*(fail|error|unreachable)|failed.*relay", "اختلال سرور واسط ارتباط در لاگ", "نشانه ناموفق‌بودن ارتباط واسط در بخش پایانی لاگ دیده شد.", "هر دو طرف اتصال، اینترنت دیگری را آزمایش کنند. اگر خطا ادامه دارد، گزارش برای بررسی مسیر واسط ارسال شود.", DiagnosticActionKind.None, null, false, @"\[connect-transport\] relay fallback|/api/relay-config"));
            // The only rule built with an after-start window, 30 seconds, so permission lines
            // right after a service start marker are not counted.
            rules.Add(Rule("permission", @"permission denied|access is denied|access denied|\b10013\b",
                "محدودیت دسترسی در لاگ", "نشانه نداشتن مجوز کافی برای یک عملیات در بخش پایانی لاگ دیده شد.",
                "اگر اتصال درست کار می‌کند، اقدامی لازم نیست. اگر مشکلی هست، بررسی کنید که آنتی‌ویروس یا نرم‌افزار امنیتی جلوی درسان‌دسک را نگرفته باشد و سرویس را با " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " ترمیم کنید. اگر خطا باقی ماند، زمان خطا را همراه گزارش ارسال کنید.", DiagnosticActionKind.None, null, false, null,
                TimeSpan.FromSeconds(30)));
            rules.Add(Rule("proxy", @"407\s+proxy|proxy authentication|proxy.*(fail|error|refused|unreachable)|failed.*proxy", "خطای پروکسی در لاگ", "در لاگ‌های بررسی‌شده نشانه‌ای از خطا، رد اتصال یا احراز هویت پروکسی دیده شد.", "تنظیمات پروکسی ویندوز را باز و نشانی، پورت، فایل PAC و اطلاعات ورود را با مدیر شبکه بررسی کنید. سپس با اینترنت دیگری آزمایش و بررسی تازه را اجرا کنید.", DiagnosticActionKind.ProxySettings, "باز کردن تنظیمات پروکسی", true));

            // Graphics-hardware/driver failures.
            rules.Add(Rule("gpu", @"dxgi_error_device_(removed|hung|reset)|device\s+lost|gpu.*(crash|hang|fail|error)|d3d(11|12)?.*(fail|error)|directx.*(fail|error)|renderer.*(fail|error)", "خطای کارت گرافیک یا درایور در لاگ", "نشانه توقف، از دست رفتن دستگاه گرافیکی یا خطای DirectX/Renderer در لاگ‌های بررسی‌شده دیده شد.", "در مدیریت دستگاه‌ها وضعیت Display adapters را بررسی کنید، درایور رسمی کارت گرافیک را نصب یا به‌روزرسانی و ویندوز را Restart کنید.", DiagnosticActionKind.GraphicsDeviceManager, "باز کردن مدیریت دستگاه‌ها"));
            // The lookbehind stops the display alternatives from matching right after "virtual_",
            // and the exclusion also drops any line naming a virtual display.
            rules.Add(Rule("capture", @"(capture|(?<!virtual_)display|duplication).*(fail|error)|failed.*(capture|(?<!virtual_)display)", "اختلال دریافت تصویر در لاگ", "نشانه ناموفق‌بودن دریافت یا ضبط تصویر نمایشگر در بخش پایانی لاگ دیده شد.", "درایور کارت گرافیک را به‌روز کنید، برنامه را پس از راه‌اندازی مجدد ویندوز اجرا کنید و با نمایشگر اصلی آزمایش کنید.", DiagnosticActionKind.GraphicsDeviceManager, "باز کردن مدیریت دستگاه‌ها", true, @"dylib_virtual_display|virtual_display"));
            rules.Add(Rule("decoder", @"(decoder|decode|codec).*(fail|error)|failed.*(decoder|decode|codec)", "اختلال پردازش تصویر در لاگ", "نشانه خطا در رمزگشایی یا پردازش تصویر در بخش پایانی لاگ دیده شد.", "بررسی خودکار کدک سخت‌افزاری و اینترنت را باز کنید و برای مشکل تصویر، یک کدک جایگزین را آزمایش کنید. اگر مشکل باقی ماند، درایور و گزارش خطا بررسی شوند.", DiagnosticActionKind.CodecGuide, "بررسی خودکار کدک سخت‌افزاری و اینترنت"));
            return rules;
        }

        /// <summary>
        /// Both patterns are compiled case-insensitive and culture-invariant. The solution text is
        /// passed through MilelixGuidance.ForResult together with the action kind and label. A null
        /// exclusion leaves Exclude null, and a null window becomes zero, which turns off the
        /// after-start check in CountRuleHits.
        /// </summary>
        private static LogRule Rule(string code, string pattern, string title, string finding, string solution,
            DiagnosticActionKind actionKind = DiagnosticActionKind.None, string actionLabel = null,
            bool errorLevelOnly = false, string exclude = null, TimeSpan? ignoreAfterStart = null)
        {
            return new LogRule
            {
                Code = code,
                Pattern = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled),
                Title = title,
                Finding = finding,
                Solution = MilelixGuidance.ForResult(solution, actionKind, actionLabel),
                ActionKind = actionKind,
                ActionLabel = actionLabel,
                ErrorLevelOnly = errorLevelOnly,
                IgnoreAfterStart = ignoreAfterStart ?? TimeSpan.Zero,
                Exclude = exclude == null
                    ? null
                    : new Regex(exclude, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled)
            };
        }

        /// <summary>
        /// Collects folders from three sources: registered installations, the service setup's
        /// executable, and the Program Files folders. Each source is in its own try block, and
        /// failures are silently skipped. The result drops blanks and removes duplicates by
        /// case-insensitive string comparison, without normalizing the paths.
        /// </summary>
        private static List<string> InstalledProgramFolders()
        {
            var folders = new List<string>();
            try
            {
                foreach (MilelixInstallationInfo install in FindInstalledApplications(null))
                {
                    if (string.IsNullOrWhiteSpace(install.InstallLocation)) continue;
                    // Trims whitespace and surrounding quotes before expanding environment
                    // variables, so a quoted %ProgramFiles% entry becomes a plain folder path.
                    folders.Add(Environment.ExpandEnvironmentVariables(install.InstallLocation.Trim().Trim('"')));
                }
            }
            catch { }
            // The dedicated service setup knows the exact launch target it repairs/starts.
            // It may live outside either Program Files location.
            try
            {
                // The setup's log callback discards all its text. Only the directory of a
                // non-blank executable path is added.
                string svc = new NativeMilelixServiceSetup(delegate(string t) { }).FindExecutable(false);
                if (!string.IsNullOrWhiteSpace(svc)) folders.Add(Path.GetDirectoryName(svc));
            }
            catch { }
            // In a 32-bit process both special folders can resolve to the same path; the Distinct
            // below removes the repeat.
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                try
                {
                    string folder = Path.Combine(Environment.GetFolderPath(sf), "dorsandesk");
                    // A Program Files folder is added only when the executable actually exists
                    // inside it.
                    if (File.Exists(Path.Combine(folder, "dorsandesk.exe"))) folders.Add(folder);
                }
                catch { }
            }
            return folders.Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
