/*
 * Fills one AutoCodecEvidence in fixed stages: the newest codec record on disk, then Windows
 * version and bitness, processor count and memory, then the kind of the local connection, then the
 * graphics cards. CodecCache picks the record file, ReadCodecs sorts its codec names into the
 * Encode and Decode sets, LocalConnection classifies the gateway adapter, and Query runs the WMI
 * lookups. Each stage that finds something also adds a readable line, and these lines are joined
 * into Hardware at the end. A failed read only leaves its field unset; cancellation is the only
 * way out of Run before it returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrilaVia {
    /// <summary>
    /// Gathers what the codec advice reads: the hardware codecs the product last detected, the
    /// Windows version and bitness, processors, memory, the local connection and the graphics
    /// cards. A fact that cannot be read stays null; missing information is not absence of
    /// support. Runs off the UI thread and observes the token between steps.
    /// </summary>
    internal static class AutoCodecProbe {
        /// <summary>
        /// The patterns are lowercase and run on lines that ReadCodecs lowers first. The
        /// lookarounds match a name only when no letter or digit touches it: "h264_nvenc" and
        /// "h.264" give H264, but "avc1" does not.
        /// </summary>
        private static readonly KeyValuePair<string, Regex>[] Codecs = {
            new KeyValuePair<string, Regex>("H264", new Regex(@"(?<![a-z0-9])(h\.?264|avc)(?![a-z0-9])")),
            new KeyValuePair<string, Regex>("H265", new Regex(@"(?<![a-z0-9])(h\.?265|hevc)(?![a-z0-9])")),
            new KeyValuePair<string, Regex>("VP8", new Regex(@"(?<![a-z0-9])vp8(?![a-z0-9])")),
            new KeyValuePair<string, Regex>("VP9", new Regex(@"(?<![a-z0-9])vp9(?![a-z0-9])")),
            new KeyValuePair<string, Regex>("AV1", new Regex(@"(?<![a-z0-9])av1(?![a-z0-9])"))
        };

        internal static AutoCodecEvidence Run(CancellationToken token, Action<string> progress) {
            // A null progress callback becomes a no-op, so the report calls below need no null
            // check.
            Action<string> report = progress ?? delegate { };
            AutoCodecEvidence evidence = new AutoCodecEvidence();
            List<string> hardware = new List<string>();
            // The OS version and WMI stages run only where the path separator is a backslash;
            // elsewhere those fields stay null.
            bool windows = Path.DirectorySeparatorChar == '\\';

            token.ThrowIfCancellationRequested();
            report("خواندن آخرین اطلاعات کدک درسان…");
            FileInfo cache = CodecCache();
            if (cache != null) {
                // CacheUtc is set only after the file was read without an IO or access error, so a
                // failed read leaves it at MinValue.
                try { ReadCodecs(File.ReadAllText(cache.FullName), evidence); evidence.CacheUtc = cache.LastWriteTimeUtc; }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            token.ThrowIfCancellationRequested();
            report("بررسی سیستم…");
            if (windows) {
                evidence.WindowsVersion = Environment.OSVersion.Version;
                evidence.Windows64Bit = Environment.Is64BitOperatingSystem;
                // Any value other than true for Windows64Bit is labelled 32-bit.
                hardware.Add("ویندوز " + evidence.WindowsVersion + (evidence.Windows64Bit == true ? " ۶۴ بیتی" : " ۳۲ بیتی") + "؛ " + Environment.OSVersion.VersionString);
            }
            // ProcessorCount is always available, so LogicalProcessors is never null after Run and
            // Hardware is never empty.
            evidence.LogicalProcessors = Environment.ProcessorCount;
            hardware.Add("پردازنده: " + evidence.LogicalProcessors + " هستهٔ منطقی");
            if (windows) {
                foreach (ManagementBaseObject system in Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem")) {
                    // Bytes are divided by 2^30 and rounded to one decimal: 17179869184 gives
                    // 16.0. A value that fails to convert is skipped, and with several rows the
                    // last good one wins.
                    try { evidence.MemoryGb = Math.Round(Convert.ToDouble(system["TotalPhysicalMemory"], CultureInfo.InvariantCulture) / 1073741824.0, 1); } catch (Exception) { }
                }
                if (evidence.MemoryGb.HasValue) hardware.Add("حافظه: " + evidence.MemoryGb.Value.ToString("0.0", CultureInfo.InvariantCulture) + " گیگابایت");
            }

            token.ThrowIfCancellationRequested();
            report("بررسی اتصال شبکهٔ محلی…");
            evidence.LocalConnection = LocalConnection();
            // When no gateway adapter is found, no connection line is added.
            if (evidence.LocalConnection != null) hardware.Add("اتصال محلی: " + evidence.LocalConnection);

            token.ThrowIfCancellationRequested();
            if (windows) {
                report("بررسی کارت گرافیک…");
                foreach (ManagementBaseObject card in Query("SELECT Name, DriverVersion FROM Win32_VideoController")) {
                    string name = Convert.ToString(card["Name"], CultureInfo.InvariantCulture);
                    // Cards with a blank name are skipped; a missing driver version converts to an
                    // empty string.
                    if (!string.IsNullOrWhiteSpace(name)) hardware.Add("کارت گرافیک: " + name.Trim() + "؛ درایور " + Convert.ToString(card["DriverVersion"], CultureInfo.InvariantCulture));
                }
            }
            evidence.Hardware = string.Join("\r\n", hardware.ToArray());
            return evidence;
        }

        /// <summary>
        /// Reads the codec names of a detection record: a line naming decoding or encoding sets the
        /// list that the codec names on it and the lines below go to. Example: "encode = [h264_nvenc,
        /// hevc_amf]" gives H264 and H265 for sending.
        /// </summary>
        internal static void ReadCodecs(string text, AutoCodecEvidence evidence) {
            // Codec names on lines before the first line that mentions decode or encode are
            // ignored, because current is still null.
            HashSet<string> current = null;
            foreach (string raw in (text ?? "").Split('\n')) {
                string line = raw.ToLowerInvariant();
                // Decode is tested first, so a line that names both goes to the Decode set.
                if (line.Contains("decode")) current = evidence.Decode;
                else if (line.Contains("encode")) current = evidence.Encode;
                if (current == null) continue;
                // One line can add several codecs, and the sets drop repeats.
                foreach (KeyValuePair<string, Regex> codec in Codecs) if (codec.Value.IsMatch(line)) current.Add(codec.Key);
            }
        }

        /// <summary>
        /// The newest codec record in the product's config folders, the user's and the service's;
        /// null when there is none.
        /// </summary>
        private static FileInfo CodecCache() {
            // The user's config folder comes first; the service folders are added only on Windows,
            // and Distinct drops paths that differ only in case.
            List<string> folders = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "config") };
            if (Path.DirectorySeparatorChar == '\\') folders.AddRange(MilelixServiceIdentity.ServiceConfigFiles().Select(Path.GetDirectoryName));
            List<FileInfo> found = new List<FileInfo>();
            foreach (string folder in folders.Distinct(StringComparer.OrdinalIgnoreCase)) {
                try {
                    DirectoryInfo directory = new DirectoryInfo(folder);
                    // Only files whose names contain "codec" and that are at most 1 MiB are
                    // considered.
                    if (directory.Exists) found.AddRange(directory.GetFiles("*codec*").Where(f => f.Length <= 1048576));
                } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
            }
            // The newest file by last write time wins; an empty list gives null.
            return found.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        }

        /// <summary>The kind of the working adapter that has a default gateway.</summary>
        private static string LocalConnection() {
            try {
                NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                    n.GetIPProperties().GatewayAddresses.Any(g => g.Address != null && !g.Address.Equals(System.Net.IPAddress.Any) && !g.Address.Equals(System.Net.IPAddress.IPv6Any)));
                if (adapter == null) return null;
                switch (adapter.NetworkInterfaceType) {
                    case NetworkInterfaceType.Wireless80211: return "وای\u200Cفای";
                    case NetworkInterfaceType.Ethernet: case NetworkInterfaceType.GigabitEthernet: case NetworkInterfaceType.FastEthernetT: case NetworkInterfaceType.FastEthernetFx: case NetworkInterfaceType.Ethernet3Megabit: return "کابل شبکه";
                    case NetworkInterfaceType.Wman: case NetworkInterfaceType.Wwanpp: case NetworkInterfaceType.Wwanpp2: case NetworkInterfaceType.Ppp: return "اینترنت همراه یا مودم";
                    // Any other kind is returned as the enum name.
                    default: return adapter.NetworkInterfaceType.ToString();
                }
            } catch (NetworkInformationException) { return null; } catch (NotSupportedException) { return null; }
        }

        /// <summary>
        /// The results are copied into a list inside the using blocks, so enumeration ends before
        /// the searcher is disposed. On a WMI, access or COM error the rows read so far are
        /// returned, which may be none.
        /// </summary>
        private static IEnumerable<ManagementBaseObject> Query(string wql) {
            List<ManagementBaseObject> items = new List<ManagementBaseObject>();
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
                using (ManagementObjectCollection found = searcher.Get())
                    foreach (ManagementBaseObject item in found) items.Add(item);
            } catch (ManagementException) { } catch (UnauthorizedAccessException) { } catch (System.Runtime.InteropServices.COMException) { }
            return items;
        }
    }
}
