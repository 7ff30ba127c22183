/*
 * Restricts downloads to https addresses on the download host, as mapped by
 * MilelixNetworkSettings.Service, and follows redirects by hand. Allowed compares scheme, host and
 * port and rejects user info and fragments. Follow calls the supplied opener once per hop, checks
 * both the requested and the final address, and resolves each redirect before asking again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

namespace PrilaVia
{
    static class MilelixDownloadPolicy
    {
        internal const string Host = "downloads.example";
        internal static bool Allowed(string address)
        {
            // The host and port are the ones service-hosts.xml maps the download host to, if any.
            Uri url, allowed = new Uri(MilelixNetworkSettings.Service("https://" + Host + "/"));
            return Uri.TryCreate(address, UriKind.Absolute, out url) &&
                url.Scheme == "https" && string.Equals(url.Host, allowed.Host, StringComparison.OrdinalIgnoreCase) &&
                url.Port == allowed.Port && url.UserInfo.Length == 0 && url.Fragment.Length == 0;
        }
        internal static void Require(string address)
        {
            if (!Allowed(address)) throw new InvalidOperationException("دانلود فقط از https://downloads.example مجاز است؛ لینک مستقیم فایل باید روی همین دامنه قرار گیرد.");
        }
        internal static InstallerHttpResponse Follow(string address, Func<string, InstallerHttpResponse> open)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Hops 0 through 5 allow six requests; a redirect answered on hop 5 throws instead of
            // continuing.
            for (int hop = 0; hop <= 5; hop++)
            {
                Require(address);
                // The comparison is ordinal, so only an exact repeat of an address counts as a
                // loop.
                if (!seen.Add(address)) throw new IOException("حلقه تغییر مسیر دانلود شناسایی شد.");
                InstallerHttpResponse response = open(address);
                try
                {
                    // The opener may have moved on by itself, so the address it actually reached
                    // is checked too.
                    Require(response.FinalAddress);
                    if (response.Status == 301 || response.Status == 302 || response.Status == 303 || response.Status == 307 || response.Status == 308)
                    {
                        if (hop == 5 || string.IsNullOrWhiteSpace(response.Location)) throw new IOException("تغییر مسیر دانلود معتبر نیست یا بیش از حد تکرار شده است.");
                        // A relative Location is resolved against the address just requested.
                        Uri target = new Uri(new Uri(address), response.Location);
                        Require(target.AbsoluteUri); address = target.AbsoluteUri; response.Dispose(); continue;
                    }
                    return response;
                }
                catch { response.Dispose(); throw; }
            }
            throw new IOException("تغییر مسیر دانلود کامل نشد.");
        }
    }
}
