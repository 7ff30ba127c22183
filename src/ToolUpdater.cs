using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>A published build of this tool: its version, file and the file's SHA-256.</summary>
    internal sealed class ToolRelease
    {
        internal string Version, Url, Sha256;
        /// <summary>True when the release came from the CMS link because the release file gave none.</summary>
        internal bool FromCms;
    }

    /// <summary>
    /// This tool's own update. The release file (and, when it cannot be read, the CMS link) is a
    /// short text of key=value lines: version, url (absolute or relative to the file) and sha256.
    /// A build counts only when it is newer than this one and carries a hash; the download is
    /// taken only from the site the release was read from, and only when its hash matches.
    /// </summary>
    internal static class ToolUpdater
    {
        /// <summary>Where the releases are published; a setting points them at another site.</summary>
        internal static string ReleaseFile = "https://downloads.example/download/prilavia/release.txt";
        internal static string CmsLink = "https://downloads.example/download/prilavia/latest";
        internal const int TimeoutMs = 15000;
        internal const long MaxBytes = 64L * 1024 * 1024;
        internal const long MaxReleaseBytes = 16 * 1024;

        /// <summary>
        /// The newer verified build, or null. Never throws: no answer, a bad answer or no newer
        /// build are all "no update", the reason going to the log.
        /// </summary>
        internal static ToolRelease Check()
        {
            foreach (bool cms in new[] { false, true })
            {
                string source = MilelixNetworkSettings.Service(cms ? CmsLink : ReleaseFile);
                try
                {
                    string text = Encoding.UTF8.GetString(Fetch(source, MaxReleaseBytes, null));
                    ToolRelease release = Parse(text, source, DiagnosticEngine.CurrentVersion);
                    if (release != null) release.FromCms = cms;
                    return release;
                }
                catch (Exception ex) { UnifiedToolUpdate.AppendLog("Tool update: " + (cms ? "CMS link" : "release file") + " unusable: " + ex.GetBaseException().Message); }
            }
            return null;
        }

        /// <summary>
        /// Reads one release text. Null when the build is not newer than current; throws
        /// InvalidDataException when the text lacks a version, a file or a SHA-256, or names a
        /// file on another site.
        /// </summary>
        internal static ToolRelease Parse(string text, string source, string current)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal)) fields[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            string version, url, sha;
            fields.TryGetValue("version", out version); fields.TryGetValue("url", out url); fields.TryGetValue("sha256", out sha);
            Version published, mine;
            if (!DiagnosticEngine.TryParseMilelixVersion(version, out published)) throw new InvalidDataException("نسخهٔ انتشار خوانا نیست.");
            if (!DiagnosticEngine.TryParseMilelixVersion(current, out mine)) throw new InvalidDataException("نسخهٔ فعلی خوانا نیست.");
            if (published <= mine) return null;
            if (sha == null || !Regex.IsMatch(sha, @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("انتشار " + version + " هش SHA-256 ندارد و تأییدشدنی نیست.");
            Uri file;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(new Uri(source), url, out file) || !Allowed(file.AbsoluteUri, source))
                throw new InvalidDataException("نشانی فایل انتشار " + version + " پذیرفته نشد.");
            return new ToolRelease { Version = version.Trim(), Url = file.AbsoluteUri, Sha256 = sha.ToLowerInvariant() };
        }

        /// <summary>
        /// A file is taken only from the scheme, host and port the release was published on, with
        /// no user name and no fragment.
        /// </summary>
        internal static bool Allowed(string address, string source)
        {
            Uri url, origin;
            return Uri.TryCreate(address, UriKind.Absolute, out url) && Uri.TryCreate(source, UriKind.Absolute, out origin)
                && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp) && url.Scheme == origin.Scheme
                && string.Equals(url.Host, origin.Host, StringComparison.OrdinalIgnoreCase) && url.Port == origin.Port
                && url.UserInfo.Length == 0 && url.Fragment.Length == 0;
        }

        /// <summary>
        /// Downloads the release into a fresh temp folder and returns the exe's path once its
        /// SHA-256 matches the release and it is a Windows program; otherwise deletes it and throws.
        /// </summary>
        internal static string Download(ToolRelease release, Action<int> percent)
        {
            if (release == null || release.Sha256 == null) throw new InvalidDataException("انتشار تأییدشده‌ای برای دریافت نیست.");
            if (!Allowed(release.Url, MilelixNetworkSettings.Service(release.FromCms ? CmsLink : ReleaseFile))) throw new InvalidDataException("نشانی فایل انتشار پذیرفته نشد.");
            string folder = Path.Combine(Path.GetTempPath(), "PrilaVia-Update", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "PrilaVia-" + release.Version + ".exe");
            try
            {
                byte[] data = Fetch(release.Url, MaxBytes, percent, MilelixNetworkSettings.Service(release.FromCms ? CmsLink : ReleaseFile));
                string hash;
                using (SHA256 sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")).ToArray());
                if (hash != release.Sha256) throw new InvalidDataException("فایل دریافت‌شده با هش انتشار یکسان نیست؛ اجرا نشد.");
                if (data.Length < 64 || data[0] != (byte)'M' || data[1] != (byte)'Z') throw new InvalidDataException("فایل دریافت‌شده برنامهٔ ویندوز نیست؛ اجرا نشد.");
                File.WriteAllBytes(path, data);
                return path;
            }
            catch
            {
                try { Directory.Delete(folder, true); } catch { }
                throw;
            }
        }

        private static byte[] Fetch(string address, long limit, Action<int> percent)
        {
            return Fetch(address, limit, percent, address);
        }

        /// <summary>
        /// GET with the redirects followed here, so each hop is checked against the source's site;
        /// at most five hops. The body is capped at limit bytes.
        /// </summary>
        private static byte[] Fetch(string address, long limit, Action<int> percent, string source)
        {
            for (int hop = 0; hop <= 5; hop++)
            {
                if (!Allowed(address, source)) throw new InvalidDataException("نشانی " + address + " خارج از سایت انتشار است.");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
                request.AllowAutoRedirect = false; request.Timeout = TimeoutMs; request.ReadWriteTimeout = TimeoutMs;
                request.UserAgent = "PrilaVia/" + DiagnosticEngine.CurrentVersion;
                UnifiedDirect.Prepare(request);
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse) { response = (HttpWebResponse)ex.Response; }
                using (response)
                {
                    int status = (int)response.StatusCode;
                    if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308)
                    {
                        string location = response.Headers[HttpResponseHeader.Location];
                        if (hop == 5 || string.IsNullOrWhiteSpace(location)) throw new IOException("تغییر مسیر دریافت معتبر نیست یا بیش از حد تکرار شده است.");
                        address = new Uri(new Uri(address), location).AbsoluteUri;
                        continue;
                    }
                    if (status != 200) throw new WebException("پاسخ " + status + " از " + address, WebExceptionStatus.ProtocolError);
                    long length = response.ContentLength;
                    if (length > limit) throw new InvalidDataException("فایل بزرگ‌تر از حد مجاز است.");
                    using (Stream body = response.GetResponseStream())
                    using (MemoryStream copy = new MemoryStream())
                    {
                        byte[] buffer = new byte[81920]; int read, last = -1;
                        while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            copy.Write(buffer, 0, read);
                            if (copy.Length > limit) throw new InvalidDataException("فایل بزرگ‌تر از حد مجاز است.");
                            int now = length > 0 ? (int)(copy.Length * 100 / length) : -1;
                            if (percent != null && now >= 0 && now != last) { percent(now); last = now; }
                        }
                        if (length > 0 && copy.Length != length) throw new IOException("دریافت فایل ناقص ماند.");
                        return copy.ToArray();
                    }
                }
            }
            throw new IOException("تغییر مسیر دریافت کامل نشد.");
        }
    }
}
