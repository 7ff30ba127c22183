/*
 * Checks whether Windows Firewall could be blocking the UDP endpoints probed in this run, and
 * records a single summary finding. TestWindowsFirewall first asks PowerShell for each firewall
 * profile's enabled state, whether it is active, its default outbound action and its log file, and
 * falls back to registry data if that fails. It then scans each distinct log file, plus the
 * default pfirewall.log, with FindRecentUdpDrops. Findings are chosen in priority order: logged
 * UDP drops (which also mark matching probe results as failed), an outbound Block default, all
 * profiles off, then a neutral result.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        private void TestWindowsFirewall()
        {
            // Returns without reporting anything when the directory separator is not a backslash,
            // which serves here as the test for a non-Windows system.
            if (Path.DirectorySeparatorChar != '\\') return;
            Report(59, "در حال بررسی سیاست خروجی فایروال ویندوز...", null);

            // profilesRead decides whether the registry fallback runs and whether the final
            // neutral finding is added. enabledStates gathers every profile's Enabled value for
            // the all-off check.
            bool profilesRead = false, outboundBlocker = false;
            List<bool> enabledStates = new List<bool>();
            List<string> firewallLogPaths = new List<string>();
            try
            {
                // Each profile becomes one tab-separated line: PROFILE, name, Enabled, active
                // flag, DefaultOutboundAction, LogBlocked, LogFileName. DomainAuthenticated is
                // mapped to Domain so it equals the firewall profile name. When no connection
                // profile is returned, every firewall profile counts as active.
                string script = "$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; $active=@(Get-NetConnectionProfile -ErrorAction SilentlyContinue | ForEach-Object { if($_.NetworkCategory -eq 'DomainAuthenticated'){'Domain'}else{[string]$_.NetworkCategory} } | Select-Object -Unique); Get-NetFirewallProfile -PolicyStore ActiveStore | ForEach-Object { $name=$_.Name; $isActive=($active.Count -eq 0 -or $active -contains $name); \"PROFILE`t$name`t$($_.Enabled)`t$isActive`t$($_.DefaultOutboundAction)`t$($_.LogBlocked)`t$($_.LogFileName)\" }";
                CommandResult result = RunPowerShell(script, 10000);
                AddTechnical("بررسی پروفایل فایروال", "ExitCode=" + result.ExitCode + "; TimedOut=" + result.TimedOut);
                // Only an exit code of 0 without a timeout counts as a read. Otherwise the output
                // is logged with its whitespace collapsed, and the registry fallback below runs.
                if (!result.TimedOut && result.ExitCode == 0)
                {
                    profilesRead = true;
                    foreach (string line in (result.Output ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Strips a leading byte order mark, which the UTF-8 console encoding may
                        // put on the first line, so that the PROFILE prefix test still matches.
                        string clean = line.Trim().TrimStart('\uFEFF');
                        if (!clean.StartsWith("PROFILE\t", StringComparison.OrdinalIgnoreCase)) continue;
                        string[] p = SplitTabFields(clean);
                        // Lines with fewer than seven fields are skipped, which guards the reads
                        // of indexes 2 through 6.
                        if (p.Length < 7) continue;
                        bool enabled; bool activeProfile;
                        // A failed parse leaves false, so an unreadable Enabled value counts as a
                        // disabled profile.
                        bool.TryParse(p[2], out enabled);
                        enabledStates.Add(enabled);
                        bool.TryParse(p[3], out activeProfile);
                        // Only a profile that is enabled, active and set to Block raises the
                        // warning. For example, Enabled=True, Active=False, DefaultOutbound=Block
                        // does not.
                        if (enabled && activeProfile && p[4].Equals("Block", StringComparison.OrdinalIgnoreCase)) outboundBlocker = true;
                        if (!string.IsNullOrWhiteSpace(p[6])) firewallLogPaths.Add(Environment.ExpandEnvironmentVariables(p[6]));
                        AddTechnical("پروفایل فایروال ویندوز", "Name=" + p[1] + "; Enabled=" + p[2] + "; Active=" + p[3] + "; DefaultOutbound=" + p[4] + "; LogBlocked=" + p[5] + "; LogFile=" + SafePath(p[6]));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(result.Output)) AddTechnical("خروجی بررسی فایروال", SafePath(Regex.Replace(result.Output, "\\s+", " ")));
            }
            catch (Exception ex) { AddTechnical("خطای بررسی پروفایل فایروال", ex.GetBaseException().Message); }

            if (!profilesRead)
            {
                try
                {
                    // Registry data has no active flag, so any enabled profile with outbound block
                    // counts. profilesRead is set inside the loop, so an empty enumeration still
                    // leaves it false.
                    foreach (FirewallProfileState profile in FirewallProfileState.ReadRegistry())
                    {
                        profilesRead = true;
                        enabledStates.Add(profile.Enabled);
                        if (profile.Enabled && profile.OutboundBlock) outboundBlocker = true;
                        if (!string.IsNullOrWhiteSpace(profile.LogFile)) firewallLogPaths.Add(Environment.ExpandEnvironmentVariables(profile.LogFile));
                        AddTechnical("پروفایل فایروال ویندوز (رجیستری)", "Name=" + profile.Name + "; Enabled=" + profile.Enabled + "; DefaultOutbound=" + (profile.OutboundBlock ? "Block" : "Allow") + "; LogFile=" + SafePath(profile.LogFile));
                    }
                }
                catch (Exception ex) { AddTechnical("خطای خواندن فایروال از رجیستری", ex.GetBaseException().Message); }
            }

            // The default log path is always added, so it is checked even if no profile named a
            // log file or reading profiles failed. Distinct below removes it if it is already
            // listed, ignoring case.
            string fallbackLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "LogFiles", "Firewall", "pfirewall.log");
            firewallLogPaths.Add(fallbackLog);
            HashSet<string> droppedEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string logPath in firewallLogPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!File.Exists(logPath)) continue;
                    FileInfo info = new FileInfo(logPath);
                    string head = ReadTailFromRange(logPath, 0L, Math.Min(info.Length, 8192L), 8192);
                    // The head of the file is placed before the larger read so that the #Fields
                    // header is present in the text. FindRecentUdpDrops ignores every entry until
                    // it has seen that header.
                    string text = head + Environment.NewLine + ReadTailFromRange(logPath, 0L, info.Length, 2097152);
                    // Only drops logged from one minute before the run started onward are counted.
                    foreach (string match in FindRecentUdpDrops(text, run.StartedAt.AddMinutes(-1), serverEndpoints)) droppedEndpoints.Add(match);
                    // MatchingDrops is the running total across all logs read so far, not the
                    // count for this file alone.
                    AddTechnical("بررسی لاگ فایروال", SafePath(logPath) + "; Size=" + info.Length + "; MatchingDrops=" + droppedEndpoints.Count);
                }
                catch (Exception ex) { AddTechnical("خطای خواندن لاگ فایروال", SafePath(logPath) + "; " + ex.GetBaseException().Message); }
            }

            // Logged drops are the strongest evidence, so this branch returns before the weaker
            // findings can be added.
            if (droppedEndpoints.Count > 0)
            {
                // Probes are matched by DisplayText, the same string FindRecentUdpDrops returns.
                foreach (EndpointProbeResult item in run.EndpointProbes.Where(item => item.Endpoint.Protocol == EndpointProtocol.Udp && droppedEndpoints.Contains(item.Endpoint.DisplayText)))
                {
                    item.Level = DiagnosticLevel.Error;
                    item.ConnectionState = EndpointConnectionState.Disconnected;
                    item.Outcome = "فایروال ویندوز بسته را حذف کرده است";
                }
                Add(DiagnosticLevel.Error, "مسدودشدن UDP در فایروال ویندوز", "در لاگ فایروال ویندوز، حذف بسته UDP برای این مقصدها ثبت شد: " + string.Join("، ", droppedEndpoints.ToArray()) + ".", "برای درسان‌دسک یا مقصدهای ذکرشده قانون خروجی UDP مجاز ایجاد کنید و بررسی تازه را اجرا کنید. اگر رایانه تحت مدیریت سازمان است، این کار باید توسط مدیر شبکه انجام شود.", 59, null, null, false, DiagnosticActionKind.FirewallSettings, "باز کردن فایروال ویندوز", null);
                return;
            }

            if (outboundBlocker)
            {
                Add(DiagnosticLevel.Warning, "سیاست خروجی فایروال ویندوز", "در دست‌کم یک پروفایل فعال فایروال، سیاست پیش‌فرض ارتباط خروجی روی Block است. ممکن است قانون مجازکننده جداگانه وجود داشته باشد؛ بنابراین این مورد به‌تنهایی مسدودی قطعی پورت نیست.", "وجود قانون Allow برای برنامه درسان‌دسک و UDP مقصدهای گزارش را بررسی کنید. در رایانه سازمانی، مدیر شبکه باید Policy مؤثر را کنترل کند.", 59, null, null, false, DiagnosticActionKind.FirewallSettings, "باز کردن فایروال ویندوز", null);
                return;
            }

            // Reached only when no drop was logged and no active profile blocks outbound traffic.
            if (MilelixScanFacts.AllProfilesOff(enabledStates))
            {
                Add(DiagnosticLevel.Info, MilelixScanFacts.FirewallOffTitle, MilelixScanFacts.FirewallOffFinding, MilelixScanFacts.FirewallOffSolution, 59, null, null, false, DiagnosticActionKind.None, null, null);
                return;
            }

            // If no profile data could be read at all, no finding is added.
            if (profilesRead)
            {
                Add(DiagnosticLevel.Info, "سیاست خروجی فایروال ویندوز", "در پروفایل‌های فعال، سیاست پیش‌فرض خروجی Block مشاهده نشد و حذف صریح مقصدهای UDP نیز در لاگ قابل‌خواندن فایروال پیدا نشد.", "این نتیجه وجود قانون خاص، آنتی‌ویروس یا فایروال شبکه را رد نمی‌کند؛ بی‌پاسخ‌ماندن UDP همچنان نتیجه قطعی باز یا بسته بودن پورت نیست.", 59, null, null, false, DiagnosticActionKind.None, null, null);
            }
        }

        /// <summary>
        /// Parses firewall log text laid out by a #Fields header and returns the DisplayText of
        /// each given UDP endpoint that has a recent DROP entry.
        /// </summary>
        internal static IEnumerable<string> FindRecentUdpDrops(string logText, DateTime since, IEnumerable<ServerEndpoint> endpoints)
        {
            HashSet<string> matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Empty or whitespace input gives an empty set.
            if (string.IsNullOrWhiteSpace(logText)) return matches;

            string[] fields = null;
            foreach (string rawLine in logText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = rawLine.Trim();
                // A #Fields line sets the column order for the lines after it, and a later one
                // replaces it. Substring(8) removes the "#Fields:" prefix.
                if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase)) { fields = Regex.Split(line.Substring(8).Trim(), "\\s+"); continue; }
                if (line.StartsWith("#", StringComparison.Ordinal) || fields == null) continue;
                string[] columns = Regex.Split(line, "\\s+");
                // Data lines with fewer columns than the header names are skipped.
                if (columns.Length < fields.Length) continue;
                // The column indexes are looked up again for each line from the current header. A
                // header missing any of the six names makes every following line skip.
                int dateIndex = Array.FindIndex(fields, item => item.Equals("date", StringComparison.OrdinalIgnoreCase));
                int timeIndex = Array.FindIndex(fields, item => item.Equals("time", StringComparison.OrdinalIgnoreCase));
                int actionIndex = Array.FindIndex(fields, item => item.Equals("action", StringComparison.OrdinalIgnoreCase));
                int protocolIndex = Array.FindIndex(fields, item => item.Equals("protocol", StringComparison.OrdinalIgnoreCase));
                int ipIndex = Array.FindIndex(fields, item => item.Equals("dst-ip", StringComparison.OrdinalIgnoreCase));
                int portIndex = Array.FindIndex(fields, item => item.Equals("dst-port", StringComparison.OrdinalIgnoreCase));
                if (dateIndex < 0 || timeIndex < 0 || actionIndex < 0 || protocolIndex < 0 || ipIndex < 0 || portIndex < 0) continue;
                if (!columns[actionIndex].Equals("DROP", StringComparison.OrdinalIgnoreCase)) continue;
                // Accepts the protocol given either as the name UDP or as the number 17.
                if (!columns[protocolIndex].Equals("UDP", StringComparison.OrdinalIgnoreCase) && !columns[protocolIndex].Equals("17", StringComparison.OrdinalIgnoreCase)) continue;
                DateTime entryTime;
                if (!DateTime.TryParseExact(columns[dateIndex] + " " + columns[timeIndex], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out entryTime)) continue;
                // The log's time zone is not known, so the timestamp is read both as local time
                // and as UTC converted to local.
                DateTime localEntry = DateTime.SpecifyKind(entryTime, DateTimeKind.Local);
                DateTime utcAsLocal = DateTime.SpecifyKind(entryTime, DateTimeKind.Utc).ToLocalTime();
                DateTime upperBound = DateTime.Now.AddMinutes(3);
                // An entry is recent if either reading falls between since and three minutes from
                // now. For example, with since at 09:59 and now at 10:05, a 10:00 entry is
                // accepted on its local reading whatever the UTC offset.
                bool recent = (localEntry >= since && localEntry <= upperBound) || (utcAsLocal >= since && utcAsLocal <= upperBound);
                if (!recent) continue;
                int port;
                // Entries whose port is not an integer, such as a dash, are skipped.
                if (!int.TryParse(columns[portIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) continue;
                foreach (ServerEndpoint endpoint in endpoints)
                {
                    // The address is compared as text, so only an exact string match, ignoring
                    // case, counts.
                    if (endpoint.Protocol == EndpointProtocol.Udp && endpoint.Port == port && endpoint.Address.Equals(columns[ipIndex], StringComparison.OrdinalIgnoreCase)) matches.Add(endpoint.DisplayText);
                }
            }
            // The set collapses repeated drops for the same endpoint into one entry.
            return matches;
        }
    }
}
