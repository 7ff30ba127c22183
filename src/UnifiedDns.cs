/*
 * Picks DNS resolvers and hands them to a shared policy that checks, probes, caches, applies or
 * restores DNS; separately, it decides whether to offer a 64-bit edition of an installed program.
 * Configure first calls Discover, which starts from the system's current resolvers and replaces
 * them with the first usable list found in a "dns" folder on the desktop. It then passes that
 * selection to UnifiedDnsPolicy.Run through NativeUnifiedDnsOperations, which does the network,
 * cache and apply work. The cache is keyed to the network routes and the list file's contents.
 * UnifiedEdition gathers install facts and turns them into an EditionVerdict.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrilaVia
{
    internal static class UnifiedDns
    {
        internal const string NoDnsArgument = "--no-dns";
        internal const string SkipStage = "\u0627\u062a\u0635\u0627\u0644 \u0648 DNS";
        internal const string SkippedMessage = "\u0628\u0647 \u0627\u0646\u062a\u062e\u0627\u0628 \u06a9\u0627\u0631\u0628\u0631 (\u00abDNS \u062a\u063a\u06cc\u06cc\u0631 \u0646\u06a9\u0646\u062f\u00bb)\u060c \u0647\u06cc\u0686 \u0628\u0631\u0631\u0633\u06cc\u060c \u0622\u0632\u0645\u0648\u0646\u060c \u062a\u063a\u06cc\u06cc\u0631 \u06cc\u0627 \u0628\u0627\u0632\u06af\u0631\u062f\u0627\u0646\u06cc \u0631\u0648\u06cc DNS \u0627\u0646\u062c\u0627\u0645 \u0646\u0634\u062f.";
        internal static bool PolicyEnabled;
        internal static bool SkipByUser;
        /// <summary>
        /// Built with Success and Changed both false, so a skip run by the user never counts as a
        /// success or as a change.
        /// </summary>
        internal static MaintenanceResult Skipped()
        {
            return new MaintenanceResult { Success = false, Changed = false, Message = SkippedMessage };
        }
        internal static bool ValidAddress(string text)
        {
            IPAddress a;
            if (!IPAddress.TryParse(text, out a) || IPAddress.IsLoopback(a)) return false;
            byte[] b = a.GetAddressBytes();
            if (a.AddressFamily != AddressFamily.InterNetwork) return !a.Equals(IPAddress.IPv6Any) && !a.IsIPv6Multicast;
            return b[0] > 0 && b[0] < 224 && !a.Equals(IPAddress.Broadcast);
        }
        internal static string[] ParseList(string text) { return ParseList(text, null); }
        /// <summary>
        /// With notes null, the first bad line throws InvalidDataException. With a list, each bad
        /// or duplicate line is recorded by its 1-based line number, and parsing goes on. Blank and
        /// comment lines still advance the counter, so the numbers match the file.
        /// </summary>
        internal static string[] ParseList(string text, List<string> notes)
        {
            List<string> result = new List<string>(); int line = 0;
            foreach (string rawLine in (text ?? "").Split('\n'))
            {
                // Trim removes the '\r' left by splitting on '\n' in CRLF files. A byte-order mark
                // is stripped only from the start of a line.
                line++; string value = rawLine.Trim().TrimStart('\uFEFF');
                if (value.Length == 0 || value.StartsWith("#")) continue;
                IPAddress address; if (!ValidAddress(value) || !IPAddress.TryParse(value, out address) || address.AddressFamily != AddressFamily.InterNetwork || value.Count(c => c == '.') != 3 || address.ToString() != value)
                {
                    if (notes == null) throw new InvalidDataException("\u0641\u0647\u0631\u0633\u062a DNS \u0628\u0627\u06cc\u062f \u062f\u0631 \u0647\u0631 \u0633\u0637\u0631 \u0641\u0642\u0637 \u06cc\u06a9 IPv4 \u0645\u0639\u062a\u0628\u0631 \u062f\u0627\u0634\u062a\u0647 \u0628\u0627\u0634\u062f.");
                    notes.Add("\u0633\u0637\u0631 " + line + ": \u0646\u0634\u0627\u0646\u06cc DNS \u0646\u0627\u0645\u0639\u062a\u0628\u0631 \u06a9\u0646\u0627\u0631 \u06af\u0630\u0627\u0634\u062a\u0647 \u0634\u062f\u061b \u0627\u06cc\u0646 \u0633\u0637\u0631 \u0627\u062c\u0631\u0627 \u06cc\u0627 \u0627\u0639\u0645\u0627\u0644 \u0646\u0645\u06cc\u200c\u0634\u0648\u062f."); continue;
                }
                // Keeps the first occurrence in file order; a later duplicate is dropped.
                if (!result.Contains(value)) result.Add(value);
                else if (notes != null) notes.Add("\u0633\u0637\u0631 " + line + ": \u0646\u0634\u0627\u0646\u06cc DNS \u062a\u06a9\u0631\u0627\u0631\u06cc \u06a9\u0646\u0627\u0631 \u06af\u0630\u0627\u0634\u062a\u0647 \u0634\u062f.");
                // Counts unique entries after each add, so the 257th distinct address throws
                // whether or not notes were supplied.
                if (result.Count > 256) throw new InvalidDataException("\u0628\u06cc\u0634 \u0627\u0632 \u06f2\u06f5\u06f6 DNS \u062f\u0631 \u0641\u0627\u06cc\u0644 \u062a\u0639\u0631\u06cc\u0641 \u0634\u062f\u0647 \u0627\u0633\u062a.");
            }
            return result.ToArray();
        }
        /// <summary>
        /// Always returns a selection. On any problem, Servers stays the deduplicated system list
        /// and Source is not set; the reason is added to Notes instead of being thrown.
        /// </summary>
        internal static UnifiedDnsSelection Discover(string desktop, string[] system)
        {
            UnifiedDnsSelection result = new UnifiedDnsSelection { Servers = (system ?? new string[0]).Distinct().ToArray() };
            if (string.IsNullOrWhiteSpace(desktop)) { result.Notes.Add("\u0645\u0633\u06cc\u0631 \u062f\u0633\u06a9\u062a\u0627\u067e \u0642\u0627\u0628\u0644 \u062a\u0634\u062e\u06cc\u0635 \u0646\u06cc\u0633\u062a\u061b DNS \u0633\u06cc\u0633\u062a\u0645 \u062d\u0641\u0638 \u0634\u062f."); return result; }
            result.Folder = Path.Combine(desktop, "dns");
            if (!Directory.Exists(result.Folder))
            {
                result.Notes.Add("\u067e\u0648\u0634\u0647 dns \u0631\u0648\u06cc \u062f\u0633\u06a9\u062a\u0627\u067e \u0648\u062c\u0648\u062f \u0646\u062f\u0627\u0631\u062f\u061b DNS \u0641\u0639\u0644\u06cc \u0633\u06cc\u0633\u062a\u0645 \u0627\u0633\u062a\u0641\u0627\u062f\u0647 \u0645\u06cc\u200c\u0634\u0648\u062f.");
                return result;
            }
            try
            {
                MilelixDataFiles.RequirePlainPath(result.Folder);
                // Tries the files in FileNames order and stops at the first file that exists, is
                // at most 65536 bytes, and yields at least one valid address. Later files are
                // never read once one succeeds.
                foreach (string name in FileNames)
                {
                    string path = Path.Combine(result.Folder, name); if (!File.Exists(path)) continue;
                    try
                    {
                        MilelixDataFiles.RequirePlainPath(path);
                        if (new FileInfo(path).Length > 65536) throw new InvalidDataException("\u0641\u0627\u06cc\u0644 DNS \u0628\u0632\u0631\u06af\u200c\u062a\u0631 \u0627\u0632 \u062d\u062f \u0645\u062c\u0627\u0632 \u0627\u0633\u062a.");
                        // Notes about skipped lines are kept even when the file is accepted,
                        // prefixed with the file name so the caller can tell which file they came
                        // from.
                        List<string> parseNotes = new List<string>(); string[] parsed = ParseList(File.ReadAllText(path), parseNotes); result.Notes.AddRange(parseNotes.Select(note => name + ": " + note)); if (parsed.Length == 0) throw new InvalidDataException("\u0641\u0627\u06cc\u0644 DNS \u062e\u0627\u0644\u06cc \u0627\u0633\u062a.");
                        result.Source = path; result.Servers = parsed; return result;
                    }
                    catch (Exception ex) { result.Notes.Add(name + ": " + ex.Message); }
                }
                result.Notes.Add("\u0641\u0627\u06cc\u0644 \u0634\u0646\u0627\u062e\u062a\u0647\u200c\u0634\u062f\u0647 \u0645\u0639\u062a\u0628\u0631 \u062f\u0631 \u067e\u0648\u0634\u0647 dns \u067e\u06cc\u062f\u0627 \u0646\u0634\u062f\u061b DNS \u0641\u0639\u0644\u06cc \u0633\u06cc\u0633\u062a\u0645 \u062d\u0641\u0638 \u0634\u062f. \u0641\u0627\u06cc\u0644 \u0646\u0627\u0634\u0646\u0627\u0633 \u0627\u062c\u0631\u0627 \u0646\u0645\u06cc\u200c\u0634\u0648\u062f.");
            }
            catch (Exception ex) { result.Notes.Add("\u062e\u0648\u0627\u0646\u062f\u0646 \u067e\u0648\u0634\u0647 dns \u0645\u0645\u06a9\u0646 \u0646\u0628\u0648\u062f\u061b DNS \u0633\u06cc\u0633\u062a\u0645 \u062d\u0641\u0638 \u0634\u062f: " + ex.Message); }
            return result;
        }
        /// <summary>
        /// Collects DNS addresses from every up, non-loopback interface and removes duplicate
        /// strings. Unlike ParseList, this can include IPv6 addresses.
        /// </summary>
        internal static string[] SystemServers() { return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).SelectMany(n => n.GetIPProperties().DnsAddresses).Select(ip => ip.ToString()).Distinct().ToArray(); }
        /// <summary>
        /// Treats the service as reachable if a HEAD request returns any status below 500,
        /// including a 4xx that arrives as a WebException. Redirects are not followed, so a 3xx
        /// also counts as reachable. A 5xx, a timeout after 8 seconds, or no response gives false.
        /// </summary>
        internal static bool VerifyHttps()
        {
            // The |= adds TLS 1.2 to the process-wide protocol setting without removing protocols
            // already enabled.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; HttpWebRequest request = (HttpWebRequest)WebRequest.Create(MilelixNetworkSettings.Service("https://api.remote-desk.example/")); UnifiedDirect.Prepare(request); request.Method = "HEAD"; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 8000; using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode < 500; }
            catch (WebException ex) { using (HttpWebResponse response = ex.Response as HttpWebResponse) return response != null && (int)response.StatusCode >= 400 && (int)response.StatusCode < 500; }
            catch { return false; }
        }
        /// <summary>
        /// Returns at once when the user chose to skip. Otherwise it runs discovery, forwards each
        /// note to report, and lets the policy decide what to do with the selection.
        /// </summary>
        internal static MaintenanceResult Configure(string desktop, Action<string, string, string> report)
        {
            if (SkipByUser) return Skipped();
            // ActiveResolvers is overwritten before the policy runs, with either the file list or
            // the system list.
            UnifiedDnsSelection selection = Discover(desktop, SystemServers()); ActiveResolvers = selection.Servers;
            foreach (string note in selection.Notes) report("\u0641\u0647\u0631\u0633\u062a DNS", "\u0627\u0637\u0644\u0627\u0639", note);
            if (selection.Custom) report("\u0641\u0647\u0631\u0633\u062a DNS", "\u0627\u0637\u0644\u0627\u0639", selection.Source + " \u2022 " + selection.Servers.Length + " \u0646\u0634\u0627\u0646\u06cc \u0645\u0639\u062a\u0628\u0631 \u06cc\u06a9\u062a\u0627");
            return UnifiedDnsPolicy.Run(selection, new NativeUnifiedDnsOperations(selection), report);
        }
        /// <summary>
        /// Holds the servers from the latest non-skipped Configure call; it stays empty until one
        /// happens.
        /// </summary>
        internal static string[] ActiveResolvers = new string[0];
        /// <summary>
        /// The array order sets priority in Discover: the first valid file found wins.
        /// </summary>
        internal static readonly string[] FileNames = new[] { "dnslist.txt", "milelix dns rank.txt", "dnslistall.txt" };
    }

    internal static partial class UnifiedDnsPolicy
    {
        /// <summary>
        /// Lets the policy's partial parts build results without repeating the initializer.
        /// </summary>
        private static MaintenanceResult Result(bool success, bool changed, string message)
        {
            return new MaintenanceResult { Success = success, Changed = changed, Message = message };
        }
    }

    [DataContract]
    internal sealed class UnifiedDnsCache
    {
        [DataMember] internal string Key; [DataMember] internal DateTime AtUtc; [DataMember] internal string[] Servers;
        /// <summary>
        /// A cache entry is valid only when all of these hold: the key matches; the timestamp is
        /// not in the future and at most 24 hours old; it holds one or two distinct servers; and
        /// each server is still in the allowed list and passes ValidAddress. For example, an entry
        /// written 25 hours ago, or one naming an address since removed from the file, is rejected.
        /// </summary>
        internal bool Valid(string key, DateTime now, string[] allowed) { return Key == key && AtUtc <= now && now - AtUtc <= TimeSpan.FromHours(24) && Servers != null && Servers.Length >= 1 && Servers.Length <= 2 && Servers.Distinct().Count() == Servers.Length && Servers.All(s => allowed.Contains(s) && UnifiedDns.ValidAddress(s)); }
    }

    internal sealed class NativeUnifiedDnsOperations : IUnifiedDnsOperations
    {
        /// <summary>
        /// The cache file lives under the per-user local application data folder.
        /// </summary>
        private readonly UnifiedDnsSelection selection; private readonly string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "DnsCache-v1.json");
        internal NativeUnifiedDnsOperations(UnifiedDnsSelection selection) { this.selection = selection; }
        /// <summary>
        /// Healthy requires both the HTTPS check and a matching system lookup for every probe host.
        /// </summary>
        public bool Healthy() { return UnifiedDns.VerifyHttps() && MilelixDnsProbe.Hosts.All(host => MilelixDnsProbe.SystemLookup(host).Matches); }
        public bool HasRecovery { get { return MilelixDnsRepair.HasBackup; } }
        public MaintenanceResult Restore() { return MilelixDnsRepair.Restore(); }
        /// <summary>
        /// Keeps up, non-loopback interfaces that have at least one gateway that is not the
        /// unspecified address.
        /// </summary>
        private static NetworkInterface[] Routes() { return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any))).ToArray(); }
        /// <summary>
        /// Returns null when applying is allowed. Otherwise it returns a user-facing reason: either
        /// there is not exactly one routed interface, or a PPP or tunnel interface is up.
        /// </summary>
        public string CannotApply()
        {
            NetworkInterface[] routes = Routes();
            if (routes.Length != 1) return "مسیر اصلی شبکه یکتا نیست؛ برای حفظ VPN و شبکه سازمانی، DNS تغییر نکرد. اتصال فعال شبکه را بررسی کنید.";
            if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up && (n.NetworkInterfaceType == NetworkInterfaceType.Ppp || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel))) return "تونل یا اتصال VPN فعال است؛ DNS خودکار تغییر نکرد. اتصال سرور را در شبکه موردنظر بررسی کنید.";
            return null;
        }
        /// <summary>
        /// Hashes with SHA-256 the routed interfaces (ordered by Id, with sorted gateway and
        /// unicast addresses), the list file path, and the file's full text. Any change to the
        /// network addresses or to the file's contents gives a new key and invalidates the cache.
        /// </summary>
        private string Key()
        {
            string route = string.Join("|", Routes().OrderBy(n => n.Id).Select(n => n.Id + ":" + string.Join(",", n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString()).OrderBy(s => s)) + ":" + string.Join(",", n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).OrderBy(s => s))));
            using (SHA256 hash = SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes("1|" + route + "|" + selection.Source + "|" + File.ReadAllText(selection.Source))));
        }
        /// <summary>
        /// Any missing, oversized (over 4096 bytes), unreadable or invalid cache gives an empty
        /// array rather than an exception. The allowed list is this selection's servers.
        /// </summary>
        public string[] Cached()
        {
            try
            {
                MilelixDataFiles.RequirePlainPath(cachePath);
                if (!File.Exists(cachePath) || new FileInfo(cachePath).Length > 4096) return new string[0];
                using (FileStream stream = File.OpenRead(cachePath)) { UnifiedDnsCache value = (UnifiedDnsCache)new DataContractJsonSerializer(typeof(UnifiedDnsCache)).ReadObject(stream); return value != null && value.Valid(Key(), DateTime.UtcNow, selection.Servers) ? value.Servers : new string[0]; }
            }
            catch { return new string[0]; }
        }
        /// <summary>
        /// A server scores the summed latency over all probe hosts only if every answer matches. A
        /// single mismatch gives long.MaxValue, so it sorts behind every working server.
        /// </summary>
        public long Probe(string server) { MilelixDnsAnswer[] answers = MilelixDnsProbe.Hosts.Select(host => MilelixDnsProbe.Query(server, host)).ToArray(); return answers.All(a => a.Matches) ? answers.Sum(a => a.Milliseconds) : long.MaxValue; }
        /// <summary>
        /// Rechecks CannotApply at apply time, so Single() is reached only after exactly one route
        /// was seen. A refusal returns a result with only Message set.
        /// </summary>
        public MaintenanceResult Apply(string[] servers) { string blocked = CannotApply(); if (blocked != null) return new MaintenanceResult { Message = blocked }; return MilelixDnsRepair.ApplyDns(Routes().Single().Id, servers); }
        /// <summary>
        /// Overwrites any previous cache file with the current key and the current UTC time.
        /// </summary>
        public void Remember(string[] servers) { MilelixDataFiles.RequirePlainPath(cachePath); Directory.CreateDirectory(Path.GetDirectoryName(cachePath)); UnifiedDnsCache cache = new UnifiedDnsCache { Key = Key(), AtUtc = DateTime.UtcNow, Servers = servers }; using (FileStream stream = File.Create(cachePath)) new DataContractJsonSerializer(typeof(UnifiedDnsCache)).WriteObject(stream, cache); }
    }

    /// <summary>
    /// Raw inputs for Decide. ExecutableIs64 is null when the executable's bitness is unknown.
    /// </summary>
    internal sealed class EditionFacts
    {
        internal bool Os64;
        internal string Executable;
        internal bool? ExecutableIs64;
        internal string ProgramFilesX86;
        internal readonly List<MilelixInstallationInfo> Entries = new List<MilelixInstallationInfo>();
    }

    /// <summary>
    /// Offer always equals Is32 after Decide fills it in; Evidence joins the reasons found.
    /// </summary>
    internal sealed class EditionVerdict
    {
        internal bool Offer;
        internal bool Is32;
        internal string Evidence = "";
        internal string Message = "";
    }

    internal static class UnifiedEdition
    {
        internal const string SwitchArgument = "--switch-to-64";
        internal const string Stage = "\u0646\u0633\u062e\u0647\u0654 \u06f6\u06f4 \u0628\u06cc\u062a\u06cc";
        internal const string ButtonText = "\u0646\u0635\u0628 \u0646\u0633\u062e\u0647\u0654 \u06f6\u06f4 \u0628\u06cc\u062a\u06cc";
        internal const string Title = "\u0646\u0633\u062e\u0647\u0654 \u06f3\u06f2 \u0628\u06cc\u062a\u06cc \u062f\u0631\u0633\u0627\u0646\u200c\u062f\u0633\u06a9 \u0631\u0648\u06cc \u0648\u06cc\u0646\u062f\u0648\u0632 \u06f6\u06f4 \u0628\u06cc\u062a\u06cc";
        internal const string Benefit = "\u0646\u0633\u062e\u0647\u0654 \u06f6\u06f4 \u0628\u06cc\u062a\u06cc \u0627\u0632 \u06a9\u062f\u06a9\u200c\u0647\u0627\u06cc \u0633\u062e\u062a\u200c\u0627\u0641\u0632\u0627\u0631\u06cc \u06a9\u0627\u0631\u062a \u06af\u0631\u0627\u0641\u06cc\u06a9 (H264 \u0648 H265) \u0648 \u06a9\u062f\u06a9 AV1 \u0627\u0633\u062a\u0641\u0627\u062f\u0647 \u0645\u06cc\u200c\u06a9\u0646\u062f\u061b \u062a\u0635\u0648\u06cc\u0631 \u0631\u0648\u0627\u0646\u200c\u062a\u0631\u060c \u06a9\u06cc\u0641\u06cc\u062a \u0628\u0647\u062a\u0631 \u0628\u0627 \u0627\u06cc\u0646\u062a\u0631\u0646\u062a \u06a9\u0645\u062a\u0631 \u0648 \u0628\u0627\u0631 \u06a9\u0645\u062a\u0631 \u0631\u0648\u06cc \u067e\u0631\u062f\u0627\u0632\u0646\u062f\u0647.";
        internal static bool ReportInScan;
        /// <summary>
        /// A 32-bit OS, no executable, or a known 64-bit executable each return a verdict with no
        /// offer. After that, evidence is gathered from the executable's header, the install folder
        /// and the registry entries.
        /// </summary>
        internal static EditionVerdict Decide(EditionFacts facts)
        {
            EditionVerdict v = new EditionVerdict();
            if (!facts.Os64) { v.Message = "ویندوز ۳۲ بیتی است؛ نسخهٔ ۳۲ بیتی درسان‌دسک درست است."; return v; }
            if (string.IsNullOrEmpty(facts.Executable)) { v.Message = "درسان‌دسک نصب نیست؛ نصب تازه خودکار نسخهٔ ۶۴ بیتی را می‌گیرد."; return v; }
            if (facts.ExecutableIs64 == true) { v.Message = "نسخهٔ ۶۴ بیتی درسان‌دسک نصب است."; return v; }
            List<string> evidence = new List<string>();
            if (facts.ExecutableIs64 == false) evidence.Add("فایل برنامه ۳۲ بیتی است (PE32)");
            bool inX86 = !string.IsNullOrEmpty(facts.ProgramFilesX86) && MilelixDataFiles.Inside(facts.Executable, facts.ProgramFilesX86);
            if (inX86) evidence.Add("محل نصب Program Files (x86) است");
            // True only when some Windows Installer entry is in the 32-bit registry view and none
            // is in the 64-bit view.
            bool only32 = facts.Entries.Any(e => e.RegistryView == RegistryView.Registry32 && e.WindowsInstaller) && !facts.Entries.Any(e => e.RegistryView == RegistryView.Registry64 && e.WindowsInstaller);
            if (only32) evidence.Add("ثبت نصب فقط در بخش ۳۲ بیتی رجیستری است");
            // A known 32-bit executable decides on its own. The folder and registry hints count
            // only when bitness is unknown. For example, unknown bitness plus an install under
            // Program Files (x86) gives an offer, while unknown bitness with neither hint gives
            // none.
            v.Is32 = facts.ExecutableIs64 == false || (facts.ExecutableIs64 == null && (inX86 || only32));
            v.Offer = v.Is32;
            v.Evidence = string.Join("، ", evidence.ToArray());
            v.Message = v.Offer
                ? "روی این ویندوز ۶۴ بیتی، نسخهٔ ۳۲ بیتی درسان‌دسک نصب است (" + v.Evidence + "). نسخهٔ ۶۴ بیتی از کدک‌های سخت‌افزاری کارت گرافیک (H264 و H265) و کدک AV1 استفاده می‌کند؛ تصویر روان‌تر، کیفیت بهتر با اینترنت کمتر و بار کمتر روی پردازنده."
                : "نوع نسخهٔ نصب‌شده تشخیص داده نشد؛ پیشنهادی داده نمی‌شود.";
            return v;
        }

        /// <summary>
        /// Failures while locating the executable or listing installed entries are swallowed,
        /// leaving Executable null or Entries empty. Decide then treats the program as not
        /// installed, or goes without registry evidence.
        /// </summary>
        internal static EditionFacts Gather()
        {
            EditionFacts facts = new EditionFacts { Os64 = Environment.Is64BitOperatingSystem, ProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
            try { facts.Executable = new NativeMilelixServiceSetup(t => { }).FindExecutable(false); }
            catch (Exception) { }
            // Runs even when Executable stayed null after a failed lookup.
            facts.ExecutableIs64 = UnifiedUpdate.ExecutableIs64(facts.Executable);
            try { facts.Entries.AddRange(DiagnosticEngine.FindInstalledApplications((a, b) => { }).Where(e => MilelixCleanInstall.IsProductName(e.DisplayName))); }
            catch (Exception) { }
            return facts;
        }

        /// <summary>
        /// Any exception becomes a verdict with Offer false and the innermost exception message.
        /// </summary>
        internal static EditionVerdict Current()
        {
            try { return Decide(Gather()); }
            catch (Exception ex) { return new EditionVerdict { Message = "بررسی نوع نسخه کامل نشد: " + ex.GetBaseException().Message }; }
        }

        /// <summary>
        /// Flattens the facts into one diagnostic line. A missing executable shows as "none",
        /// unknown bitness as "unknown", and each entry is tagged with its hive and view, plus MSI
        /// when it is a Windows Installer entry.
        /// </summary>
        internal static string Describe(EditionFacts facts)
        {
            return "Os64=" + facts.Os64 + "; Exe=" + (facts.Executable ?? "none") + "; ExeIs64=" + (facts.ExecutableIs64.HasValue ? facts.ExecutableIs64.ToString() : "unknown") + "; Entries=" + string.Join(" / ", facts.Entries.Select(e => e.DisplayText + " [" + e.RegistryHive + "/" + e.RegistryView + (e.WindowsInstaller ? "/MSI" : "") + "]").ToArray());
        }
    }
}
