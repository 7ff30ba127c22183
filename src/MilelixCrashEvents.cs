using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// Turns the Application-log events that mention the app into crash and hang incidents: an
    /// Application Error (1000) or Application Hang (1002) and the Windows Error Reporting entry
    /// (1001) written for the same failure are one incident.
    /// </summary>
    internal static class MilelixCrashEvents
    {
        /// <summary>
        /// Matches a bare GUID (no braces) anywhere in a string. It is used both to collect an
        /// event's GUIDs and to take the GUID out of a report id.
        /// </summary>
        private static readonly Regex GuidText = new Regex(@"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}", RegexOptions.CultureInvariant);
        private static readonly Regex ProductName = new Regex(@"milelix|dorsandesk", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The diagnostic and unified tools carry the product's name too, but they are not the app.
        private static readonly Regex ToolName = new Regex(@"diagnostic|unified|prilavia|setup|launcher", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Every skipped event is tallied in Ignored under its source, event id or app name, so the
        /// scan shows what was left out. Incidents come out newest first, split by path into the
        /// installed app and other copies.
        /// </summary>
        internal static CrashScan Collect(List<CrashEventRecord> events, List<string> programFolders)
        {
            var scan = new CrashScan();
            var all = new List<CrashIncident>();
            // Oldest first, so an incident's time is the time of its first event.
            foreach (CrashEventRecord e in (events ?? new List<CrashEventRecord>()).OrderBy(item => item.Time))
            {
                // Installer events are only counted and are never read as incidents.
                if (string.Equals(e.Source, "MsiInstaller", StringComparison.OrdinalIgnoreCase)) { Count(scan, "MsiInstaller"); continue; }
                CrashIncident read = Read(e);
                if (read == null) { Count(scan, string.IsNullOrEmpty(e.Source) ? e.EventId.ToString(CultureInfo.InvariantCulture) : e.Source); continue; }
                // App is never empty here, because Read returns null otherwise. The name must
                // match the product and match none of the tool names.
                if (!ProductName.IsMatch(read.App) || ToolName.IsMatch(read.App)) { Count(scan, string.IsNullOrEmpty(read.App) ? e.Source : read.App); continue; }
                // An event joins the first earlier incident it belongs to; otherwise it starts a
                // new one.
                CrashIncident same = all.FirstOrDefault(i => Same(i, read));
                if (same == null) all.Add(read);
                else Merge(same, read);
            }
            foreach (CrashIncident incident in all.OrderByDescending(i => i.Time))
            {
                // OtherCopy is decided after merging, so a path from any event of the incident can
                // be used.
                incident.OtherCopy = OutsideInstall(incident.AppPath, programFolders);
                (incident.OtherCopy ? scan.OtherCopies : scan.Incidents).Add(incident);
            }
            return scan;
        }

        // The fields each event id carries in its replacement strings; null for an event that
        // names no application.
        private static CrashIncident Read(CrashEventRecord e)
        {
            string[] s = e.Strings ?? new string[0];
            // A missing or null entry gives an empty string, never null, so every field Read sets
            // is non-null.
            Func<int, string> at = i => i < s.Length && s[i] != null ? s[i].Trim() : string.Empty;
            var incident = new CrashIncident { Time = e.Time };
            incident.EventIds.Add(e.EventId);
            switch (e.EventId)
            {
                case 1000:
                    incident.App = at(0); incident.AppVersion = at(1); incident.Module = at(3); incident.ModuleVersion = at(4);
                    incident.ExceptionCode = Hex(at(6)); incident.Offset = Hex(at(7)); incident.ProcessId = at(8); incident.StartTime = at(9);
                    incident.AppPath = at(10); incident.ReportId = at(12);
                    break;
                case 1002:
                    incident.Hang = true;
                    incident.App = at(0); incident.AppVersion = at(1); incident.ProcessId = at(2); incident.StartTime = at(3);
                    incident.AppPath = at(5); incident.ReportId = at(6);
                    break;
                case 1001:
                    // Windows Error Reporting: the event name, then P1 (app), P2 (version), P4
                    // (module), P5 (module version), P7 (code) and P8 (offset).
                    incident.Hang = at(2).StartsWith("AppHang", StringComparison.OrdinalIgnoreCase);
                    // 1001 sets no ReportId, so it can join an incident only through shared GUIDs.
                    incident.App = at(5); incident.AppVersion = at(6); incident.Module = at(8); incident.ModuleVersion = at(9);
                    incident.ExceptionCode = Hex(at(11)); incident.Offset = Hex(at(12));
                    incident.Detail = at(2);
                    break;
                case 1026:
                    // The .NET runtime writes one text: "Application: x.exe", then the exception.
                    string text = s.Length > 0 ? string.Join("\n", s) : e.Message ?? string.Empty;
                    incident.App = Line(text, "Application:");
                    incident.Detail = Line(text, "Exception Info:");
                    break;
                default:
                    return null;
            }
            // The message is scanned as well, so a GUID that appears only there still links the
            // events.
            foreach (string value in s.Concat(new[] { e.Message ?? string.Empty }))
                foreach (Match m in GuidText.Matches(value ?? string.Empty)) incident.Guids.Add(m.Value);
            if (incident.ReportId.Length > 0 && GuidText.IsMatch(incident.ReportId)) incident.Guids.Add(GuidText.Match(incident.ReportId).Value);
            // An event with an empty application field is dropped here, after parsing, whatever
            // its id.
            if (incident.App.Length == 0) return null;
            return incident;
        }

        // One failure: the same report id, or a report GUID the other event names too (1001 holds
        // the report id of its 1000/1002 among its GUIDs).
        private static bool Same(CrashIncident a, CrashIncident b)
        {
            // Two empty report ids never match. A match through shared GUIDs also needs the same
            // app name, so a GUID that two different apps' events both carry does not join them.
            if (a.ReportId.Length > 0 && string.Equals(a.ReportId, b.ReportId, StringComparison.OrdinalIgnoreCase)) return true;
            return a.Guids.Overlaps(b.Guids) && string.Equals(a.App, b.App, StringComparison.OrdinalIgnoreCase);
        }

        private static void Merge(CrashIncident into, CrashIncident from)
        {
            // A hang in any of the merged events makes the incident a hang.
            into.Hang |= from.Hang;
            // The first non-empty value wins. Events arrive oldest first, so the earliest event's
            // fields are kept and later events only fill gaps. Time is never changed.
            Func<string, string, string> keep = (a, b) => string.IsNullOrEmpty(a) ? b : a;
            into.AppVersion = keep(into.AppVersion, from.AppVersion);
            into.AppPath = keep(into.AppPath, from.AppPath);
            into.Module = keep(into.Module, from.Module);
            into.ModuleVersion = keep(into.ModuleVersion, from.ModuleVersion);
            into.ExceptionCode = keep(into.ExceptionCode, from.ExceptionCode);
            into.Offset = keep(into.Offset, from.Offset);
            into.ProcessId = keep(into.ProcessId, from.ProcessId);
            into.StartTime = keep(into.StartTime, from.StartTime);
            into.ReportId = keep(into.ReportId, from.ReportId);
            into.Detail = keep(into.Detail, from.Detail);
            // Event ids stay in arrival order, without repeats.
            into.EventIds.AddRange(from.EventIds.Where(id => !into.EventIds.Contains(id)));
            into.Guids.UnionWith(from.Guids);
        }

        // A copy run from outside the installed folders (portable or test build). Without a known
        // install folder, or without a path, nothing can be called another copy.
        private static bool OutsideInstall(string appPath, List<string> programFolders)
        {
            if (string.IsNullOrWhiteSpace(appPath) || programFolders == null || programFolders.Count == 0) return false;
            // The event's path is a Windows path whatever platform reads it.
            string path = appPath.Trim().Trim('"');
            // Folder is everything before the last separator: "\"C:\\Apps\\X\\x.exe\"" gives
            // "C:\\Apps\\X", and a bare file name gives "". The comparison is exact after trailing
            // separators are trimmed, so a subfolder of an install folder counts as another copy.
            string folder = path.Substring(0, Math.Max(0, path.LastIndexOfAny(new[] { '\\', '/' })));
            return !programFolders.Any(f => string.Equals((f ?? "").TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        }

        private static void Count(CrashScan scan, string key)
        {
            int n;
            // TryGetValue leaves n at 0 for a new key. A null key is counted under the empty
            // string.
            scan.Ignored.TryGetValue(key ?? string.Empty, out n);
            scan.Ignored[key ?? string.Empty] = n + 1;
        }

        private static string Hex(string value)
        {
            // Bare hex gains a 0x prefix and is lowercased, so "C0000005" gives "0xc0000005".
            // Empty, already prefixed or non-hex text passes unchanged.
            if (value.Length == 0 || value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return value;
            return Regex.IsMatch(value, @"\A[0-9A-Fa-f]+\z") ? "0x" + value.ToLowerInvariant() : value;
        }

        private static string Line(string text, string label)
        {
            // Takes the first line whose trimmed text starts with the label, ignoring case, and
            // returns the rest trimmed; empty when no line does.
            foreach (string line in (text ?? string.Empty).Split('\r', '\n'))
                if (line.Trim().StartsWith(label, StringComparison.OrdinalIgnoreCase)) return line.Trim().Substring(label.Length).Trim();
            return string.Empty;
        }

        internal static string Technical(CrashIncident i)
        {
            // Every string field is read through Length, so none may be null. Optional parts
            // appear only when non-empty, and the invariant-culture time reads the same on any
            // locale.
            return i.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | " + (i.Hang ? "Hang" : "Crash")
                + " | " + i.App + " " + i.AppVersion
                + (i.Module.Length > 0 ? " | Module=" + i.Module + " " + i.ModuleVersion : "")
                + (i.ExceptionCode.Length > 0 ? " | Code=" + i.ExceptionCode : "")
                + (i.Offset.Length > 0 ? " | Offset=" + i.Offset : "")
                + (i.ProcessId.Length > 0 ? " | PID=" + i.ProcessId : "")
                + (i.AppPath.Length > 0 ? " | Path=" + i.AppPath : "")
                + (i.ReportId.Length > 0 ? " | Report=" + i.ReportId : "")
                + (i.Detail.Length > 0 ? " | " + i.Detail : "")
                + " | Events=" + string.Join(",", i.EventIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        // The same failure repeated: same kind, same module and same code; newest group first.
        internal static List<CrashGroup> Groups(IEnumerable<CrashIncident> incidents)
        {
            var groups = new List<CrashGroup>();
            // Walking newest first creates groups in order of their newest member. The app and its
            // version are not part of the key.
            foreach (CrashIncident i in incidents.OrderByDescending(x => x.Time))
            {
                CrashGroup g = groups.FirstOrDefault(x => x.Newest.Hang == i.Hang
                    && string.Equals(x.Newest.Module, i.Module, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Newest.ExceptionCode, i.ExceptionCode, StringComparison.OrdinalIgnoreCase));
                if (g == null) { g = new CrashGroup(); groups.Add(g); }
                g.Items.Add(i);
            }
            return groups;
        }

        private static string Describe(CrashGroup g)
        {
            CrashIncident n = g.Newest;
            return Persian(g.Count) + " بار " + (n.Hang ? "قفل شدن (پاسخ ندادن)" : "بسته شدن ناگهانی")
                + (n.Module.Length > 0 ? " در «" + n.Module + "»" : "")
                + (n.ExceptionCode.Length > 0 ? " با کد " + n.ExceptionCode : "")
                + (n.Detail.Length > 0 && !n.Hang && n.EventIds.Contains(1026) ? " (" + n.Detail + ")" : "")
                + "، آخرین بار " + n.Time.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)
                + (n.AppVersion.Length > 0 ? " در نسخهٔ " + n.AppVersion : "");
        }

        internal static string Finding(CrashScan scan, string scope)
        {
            string head = "درسان‌دسک " + scope + " " + (scan.Crashes > 0 ? Persian(scan.Crashes) + " بار ناگهانی بسته شد" : "")
                + (scan.Crashes > 0 && scan.Hangs > 0 ? " و " : "") + (scan.Hangs > 0 ? Persian(scan.Hangs) + " بار از پاسخ دادن ماند" : "") + " (گزارش ویندوز).";
            List<CrashGroup> groups = Groups(scan.Incidents);
            // At most three groups are described; the rest are only counted.
            return head + " " + string.Join("؛ ", groups.Take(3).Select(Describe).ToArray())
                + (groups.Count > 3 ? "؛ و " + Persian(groups.Count - 3) + " مورد دیگر در جزئیات فنی." : ".");
        }

        internal static string OtherCopiesFinding(CrashScan scan, string scope)
        {
            // Up to three distinct paths, case ignored, are listed, while the count covers every
            // other-copy incident.
            string[] paths = scan.OtherCopies.Select(i => i.AppPath).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToArray();
            return Persian(scan.OtherCopies.Count) + " توقف " + scope + " از درسان‌دسکی بود که بیرون از پوشهٔ نصب اجرا شده است: "
                + string.Join("، ", paths) + ". " + string.Join("؛ ", Groups(scan.OtherCopies).Take(2).Select(Describe).ToArray()) + ".";
        }

        internal static string Advice(CrashScan scan)
        {
            // First() throws on an empty list, so Advice needs at least one incident. The largest
            // group decides; on equal counts, the stable sort keeps the group whose latest
            // incident is newer.
            CrashGroup top = Groups(scan.Incidents).OrderByDescending(g => g.Count).First();
            string module = top.Newest.Module;
            // A crash with no module, in a module named like the product, or in the executable
            // itself counts as the app's own.
            bool own = module.Length == 0 || ProductName.IsMatch(module) || string.Equals(module, top.Newest.App, StringComparison.OrdinalIgnoreCase);
            bool system = Regex.IsMatch(module, @"\A(ntdll|kernelbase|kernel32|ucrtbase|msvcrt|vcruntime\d*|user32|combase)\.dll\z", RegexOptions.IgnoreCase);
            // A hang gets the hang advice whatever module it names.
            if (top.Newest.Hang)
                return "برنامه قفل شده و ویندوز آن را بسته است. اگر هم‌زمان برنامهٔ امنیتی یا ضبط صفحه فعال است، آن را موقتاً ببندید و دوباره امتحان کنید؛ اگر تکرار شد، "
                    + MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + " را بزنید و بستهٔ پشتیبانی را بفرستید.";
            // Outside software is blamed only when the module is neither the app's own nor one of
            // the listed Windows runtime libraries.
            if (!own && !system)
                return "بسته شدن در ماژول «" + module + "» رخ داده که از خود درسان‌دسک نیست؛ معمولاً آنتی‌ویروس، برنامهٔ ضبط صفحه یا درایوری که به برنامه تزریق می‌شود عامل آن است. آن برنامه را به‌روز یا برای درسان‌دسک مستثنا کنید و بستهٔ پشتیبانی را بفرستید.";
            return "اگر این توقف تکرار می‌شود، " + MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall)
                + " را بزنید تا درسان‌دسک تازه نصب شود، و بستهٔ پشتیبانی را همراه زمان‌های بالا برای پشتیبانی بفرستید.";
        }

        private static string Persian(int n)
        {
            return FreshRepairPlanner.Persian(n);
        }
    }
}
