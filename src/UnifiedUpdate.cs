using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// The version check of the unified program: asks the product's version API which release fits
    /// this machine, and turns the answer into an install plan. The package must stay on the
    /// download host, fit the architecture and edition, and the answer must come with a clock
    /// that agrees with this machine's.
    /// </summary>
    internal static class UnifiedUpdate
    {
        internal static string Endpoint = "https://api.dorsandesk.example/api/version";
        internal const string EndpointArgument = "--update-endpoint=";
        /// <summary>
        /// The answer's server time may lag by the request's own round trip, so only a clock that
        /// is off by more than this many seconds counts as skewed.
        /// </summary>
        internal const int MaxSkewSeconds = 300;
        /// <summary>
        /// Set by the check for the package it will ask for; null until then.
        /// </summary>
        internal static bool? TargetX64;
        internal static bool AllowServerEdition, RequireServerEdition;
        /// <summary>
        /// A delegate, so a test can stand in for the Windows edition.
        /// </summary>
        internal static Func<bool> ServerOs = ReadServerOs;

        private static readonly Regex VersionShape = new Regex(@"\A\d{1,5}(?:\.\d{1,5}){1,3}\z");

        /// <summary>
        /// The last --update-endpoint= wins. Only https is accepted, and plain http only for a
        /// server on this machine. Returns null when the argument is absent.
        /// </summary>
        internal static string EndpointFromArguments(string[] args)
        {
            string value = (args ?? new string[0]).LastOrDefault(a => a != null && a.StartsWith(EndpointArgument, StringComparison.OrdinalIgnoreCase));
            if (value == null) return null;
            value = value.Substring(EndpointArgument.Length).Trim();
            Uri url;
            if (!Uri.TryCreate(value, UriKind.Absolute, out url) || url.UserInfo.Length != 0 || url.Fragment.Length != 0
                || !(url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)))
                throw new InvalidDataException("نشانی سرور به‌روزرسانی («" + value + "») معتبر نیست؛ فقط نشانی کامل https پذیرفته می‌شود (http فقط برای همین رایانه).");
            return url.AbsoluteUri;
        }

        /// <summary>
        /// Persian digits become ASCII and "10.9.7+190" becomes "10.9.7.190".
        /// </summary>
        internal static string NormalizeVersion(string text)
        {
            if (text == null) return null;
            return DiagnosticEngine.NormalizeVersionDigits(text.Trim()).Replace('+', '.');
        }

        /// <summary>
        /// Throws InvalidDataException unless the whole text is a version of two to four parts.
        /// </summary>
        internal static Version ParseVersion(string text)
        {
            string normalized = NormalizeVersion(text) ?? "";
            Version version;
            if (!VersionShape.IsMatch(normalized) || !DiagnosticEngine.TryParseMilelixVersion(normalized, out version))
                throw new InvalidDataException("شمارهٔ نسخهٔ «" + text + "» خوانا نیست.");
            return version;
        }

        internal static bool NeedsUpdate(string fromVersion, UnifiedVersionResponse r)
        {
            return r != null && ParseVersion(r.version) > ParseVersion(fromVersion);
        }

        /// <summary>
        /// A network hiccup is worth one more try; a bad answer or a wrong clock is not.
        /// </summary>
        internal static bool IsTransient(Exception ex)
        {
            for (Exception link = ex; link != null; link = link.InnerException)
            {
                if (link is UnifiedClockSkewException || link is InvalidDataException) return false;
                WebException web = link as WebException;
                if (web != null)
                {
                    if (web.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse response = web.Response as HttpWebResponse;
                        int code = response == null ? 0 : (int)response.StatusCode;
                        return code >= 500 || code == 429;
                    }
                    return web.Status == WebExceptionStatus.Timeout || web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.ReceiveFailure
                        || web.Status == WebExceptionStatus.SendFailure || web.Status == WebExceptionStatus.ConnectionClosed || web.Status == WebExceptionStatus.KeepAliveFailure;
                }
                if (link is SocketException || link is IOException) return true;
            }
            return false;
        }

        internal static string DescribeFailure(Exception ex)
        {
            if (ex == null) return "";
            if (ex is UnifiedClockSkewException || ex is InvalidDataException) return ex.Message;
            WebException web = ex as WebException ?? ex.GetBaseException() as WebException;
            if (web != null)
            {
                HttpWebResponse response = web.Response as HttpWebResponse;
                switch (web.Status)
                {
                    case WebExceptionStatus.ProtocolError: return "سرور پاسخ خطا داد" + (response == null ? "" : " (HTTP " + (int)response.StatusCode + ")") + ".";
                    case WebExceptionStatus.Timeout: return "سرور در زمان مقرر پاسخ نداد.";
                    case WebExceptionStatus.NameResolutionFailure: return "نام سرور پیدا نشد (DNS): " + web.Message;
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure: return "اتصال امن (TLS) با سرور برقرار نشد: " + web.Message;
                    default: return "اتصال به سرور برقرار نشد: " + ex.GetBaseException().Message;
                }
            }
            if (ex.GetBaseException() is SocketException) return "اتصال به سرور برقرار نشد: " + ex.GetBaseException().Message;
            return ex.GetBaseException().Message;
        }

        internal static bool PackageX64(bool? executableIs64, bool os64) { return executableIs64 ?? os64; }

        /// <summary>
        /// Reads the machine field of the PE header: true for x64, false for x86, null when the
        /// file is missing, unreadable or of another kind.
        /// </summary>
        internal static bool? ExecutableIs64(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return null;
                    stream.Position = 0x3C;
                    int header = reader.ReadInt32();
                    if (header < 0 || header > stream.Length - 6) return null;
                    stream.Position = header;
                    if (reader.ReadUInt32() != 0x00004550) return null;
                    ushort machine = reader.ReadUInt16();
                    if (machine == 0x8664) return true;
                    if (machine == 0x14C) return false;
                    return null;
                }
            }
            catch (Exception) { return null; }
        }

        private static bool ReadServerOs()
        {
            // ProductType is WinNT on a workstation and ServerNT or LanmanNT on a server.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
                {
                    string type = key == null ? null : Convert.ToString(key.GetValue("ProductType"));
                    return type != null && !string.Equals(type, "WinNT", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { return false; }
        }

        internal static UnifiedVersionRequest Request(string version, string osVersion, bool x64)
        {
            return new UnifiedVersionRequest { os_version = osVersion, arch = x64 ? "x86_64" : "x86", device_id = DeviceId(), current_version = version };
        }

        /// <summary>
        /// A stable number for this machine that does not reveal its identity: the bytes of a
        /// hash of the Windows machine GUID, or of the machine name when that cannot be read.
        /// </summary>
        private static int[] DeviceId()
        {
            string source = null;
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (key != null) source = Convert.ToString(key.GetValue("MachineGuid"));
            }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(source)) source = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(source.Trim().ToLowerInvariant())).Select(b => (int)b).ToArray();
        }

        /// <summary>
        /// Posts the request to Endpoint. Network failures surface as WebException or IOException,
        /// an unusable answer as InvalidDataException, and a clock that disagrees with the
        /// server (by its answer or by a certificate that is not yet or no longer valid) as
        /// UnifiedClockSkewException.
        /// </summary>
        internal static UnifiedVersionResponse Check(UnifiedVersionRequest request)
        {
            byte[] body;
            using (MemoryStream buffer = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(UnifiedVersionRequest)).WriteObject(buffer, request);
                body = buffer.ToArray();
            }
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(MilelixNetworkSettings.Service(Endpoint));
            web.Method = "POST";
            web.ContentType = "application/json";
            web.Accept = "application/json";
            web.UserAgent = "Milelix-Unified/" + DiagnosticEngine.CurrentVersion;
            web.Timeout = 15000;
            web.ReadWriteTimeout = 15000;
            web.AllowAutoRedirect = false;
            bool certificateTime = false;
            // The certificate is judged exactly as by default; the callback only notes whether a
            // rejection came from the certificate's validity dates.
            web.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                if (chain != null && chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.NotTimeValid)) certificateTime = true;
                return errors == SslPolicyErrors.None;
            };
            UnifiedDirect.Prepare(web);
            byte[] answer;
            try
            {
                using (Stream upload = web.GetRequestStream()) upload.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)web.GetResponse())
                {
                    if ((int)response.StatusCode != 200) throw new InvalidDataException("سرور به‌روزرسانی پاسخ نامنتظر داد (HTTP " + (int)response.StatusCode + ").");
                    answer = ReadLimited(response.GetResponseStream(), 65536);
                }
            }
            catch (WebException ex) when (certificateTime && (ex.Status == WebExceptionStatus.TrustFailure || ex.Status == WebExceptionStatus.SecureChannelFailure))
            {
                throw new UnifiedClockSkewException("گواهی امنیتی سرور درسان با تاریخ و ساعت این رایانه معتبر نیست؛ ساعت ویندوز باید اصلاح شود.");
            }
            UnifiedVersionResponse result = Parse(answer);
            RequireClock(result, DateTime.UtcNow);
            ParseVersion(result.version);
            return result;
        }

        private static byte[] ReadLimited(Stream stream, int limit)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                byte[] chunk = new byte[8192];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    if (copy.Length + read > limit) throw new InvalidDataException("پاسخ سرور به‌روزرسانی بیش از حد بزرگ است.");
                    copy.Write(chunk, 0, read);
                }
                return copy.ToArray();
            }
        }

        internal static UnifiedVersionResponse Parse(byte[] answer)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(answer))
                {
                    UnifiedVersionResponse result = (UnifiedVersionResponse)new DataContractJsonSerializer(typeof(UnifiedVersionResponse)).ReadObject(stream);
                    if (result == null) throw new SerializationException("empty");
                    return result;
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException || ex is System.Xml.XmlException)
            {
                throw new InvalidDataException("پاسخ سرور به‌روزرسانی خوانا نیست یا نسخه و نشانی فایل را ندارد: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// server_time_unix is preferred; server_time is read when the number is absent. An answer
        /// with neither says nothing about the clock.
        /// </summary>
        internal static void RequireClock(UnifiedVersionResponse answer, DateTime utcNow)
        {
            DateTimeOffset server;
            if (answer.server_time_unix > 0) server = DateTimeOffset.FromUnixTimeSeconds(answer.server_time_unix);
            else if (!DateTimeOffset.TryParse(answer.server_time ?? "", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out server)) return;
            double offset = (utcNow - server.UtcDateTime).TotalSeconds;
            if (Math.Abs(offset) > MaxSkewSeconds)
                throw new UnifiedClockSkewException("ساعت این رایانه با ساعت سرور درسان " + Math.Round(Math.Abs(offset) / 60) + " دقیقه " + (offset > 0 ? "جلوتر" : "عقب‌تر") + " است؛ ساعت ویندوز باید اصلاح شود.");
        }

        internal static bool ServerPackage(string url) { return Regex.IsMatch(PackageName(url), @"(?i)server|multi[\s_-]?user"); }

        /// <summary>
        /// The architecture the package names: true for x86_64/x64/amd64, false for x86/i686/win32,
        /// null when its name and query do not say.
        /// </summary>
        private static bool? PackageArchitecture(string url)
        {
            string name = PackageName(url);
            if (Regex.IsMatch(name, @"(?i)x86[_-]64|x64|amd64|win64")) return true;
            if (Regex.IsMatch(name, @"(?i)x86|i[36]86|win32")) return false;
            return null;
        }

        /// <summary>
        /// The file name and query of the address, unescaped; empty for an address that is not
        /// absolute.
        /// </summary>
        private static string PackageName(string url)
        {
            Uri parsed;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out parsed)) return "";
            return Uri.UnescapeDataString(parsed.AbsolutePath.Split('/').Last()) + " " + Uri.UnescapeDataString(parsed.Query);
        }

        /// <summary>
        /// Refuses a package that is not an .msi or .exe, names the other architecture, or is a
        /// server (multi-user) package where that edition is not allowed, or a plain one where it
        /// is required. Returns the extension.
        /// </summary>
        internal static string PackageExtension(string url, bool x64, bool allowServer, bool requireServer)
        {
            Uri parsed;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out parsed)) throw new InvalidDataException("نشانی فایل نصب معتبر نیست.");
            string extension = Regex.Match(Uri.UnescapeDataString(parsed.AbsolutePath), @"\.[A-Za-z0-9]{1,8}\z").Value.ToLowerInvariant();
            if (extension != ".msi" && extension != ".exe") throw new InvalidDataException("فایل نصب باید ‎.msi یا ‎.exe باشد.");
            bool? arch = PackageArchitecture(url);
            if (arch.HasValue && arch.Value != x64) throw new InvalidDataException("بستهٔ نصب برای ویندوز " + (arch.Value ? "۶۴" : "۳۲") + " بیتی است، ولی این نصب " + (x64 ? "۶۴" : "۳۲") + " بیتی لازم دارد.");
            bool server = ServerPackage(url);
            if (server && !allowServer) throw new InvalidDataException("بستهٔ نصب مخصوص ویندوز سرور (چندکاربره) است و برای این رایانه مناسب نیست.");
            if (!server && requireServer) throw new InvalidDataException("این نصب چندکاربره است و بستهٔ معمولی جای آن را نمی‌گیرد.");
            return extension;
        }

        internal static bool EditionFits(string url)
        {
            try { PackageExtension(url, TargetX64 ?? Environment.Is64BitOperatingSystem, AllowServerEdition, RequireServerEdition); return true; }
            catch (InvalidDataException) { return false; }
        }

        internal static string ServerEditionNote(bool serverOs, bool fresh, string url)
        {
            if (ServerPackage(url)) return "بستهٔ چندکاربرهٔ (ویندوز سرور) درسان‌دسک نصب شد" + (fresh ? "" : " تا با نصب چندکاربرهٔ قبلی جور باشد") + ".";
            if (serverOs) return "این رایانه ویندوز سرور است و بستهٔ معمولی درسان‌دسک نصب شد؛ برای چند کاربر هم‌زمان، نسخهٔ چندکاربره را از پشتیبانی درسان بخواهید.";
            return null;
        }

        /// <summary>
        /// Builds on the troubleshooter's update plan (the same installations to remove or leave),
        /// with the package the answer names. The address must be on the download host and the
        /// package must fit; the package may be no older than the answer announces.
        /// </summary>
        internal static MilelixUpdatePlan CreatePlan(string current, UnifiedVersionResponse r)
        {
            if (r == null || string.IsNullOrWhiteSpace(r.url)) throw new InvalidDataException("سرور به‌روزرسانی نشانی فایل نصب را برنگرداند.");
            MilelixDownloadPolicy.Require(r.url);
            bool x64 = TargetX64 ?? Environment.Is64BitOperatingSystem;
            string extension = PackageExtension(r.url, x64, AllowServerEdition, RequireServerEdition);
            Version announced = ParseVersion(r.version), detected;
            DiagnosticEngine.TryParseMilelixVersion(NormalizeVersion(current), out detected);
            MilelixUpdatePlan plan = DiagnosticEngine.CreateMilelixUpdatePlan(detected, DiagnosticEngine.FindInstalledApplicationsStrict());
            plan.InstallerUrl = r.url;
            plan.SiteRelease = r.FromSite;
            plan.ArchitectureLabel = x64 ? "ویندوز ۶۴ بیت" : "ویندوز ۳۲ بیت";
            string name = Uri.UnescapeDataString(new Uri(r.url).AbsolutePath.Split('/').Last());
            plan.InstallerFileName = Regex.IsMatch(name, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,99}\z") ? name : Path.ChangeExtension(DiagnosticEngine.SelectWindowsInstallerFileName(x64), extension);
            // Without a revision the minimum has three parts, so a package that states its version
            // in three or in four parts both meet it.
            if (announced > plan.MinimumVersion) plan.MinimumVersion = announced.Revision > 0 ? announced : new Version(announced.Major, announced.Minor, announced.Build);
            return plan;
        }
    }
}
