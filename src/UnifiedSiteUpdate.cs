using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// The release the product's download site publishes. Its fixed link redirects to the current
    /// package, whose file name carries the version; every hop stays on the download host.
    /// </summary>
    internal static class UnifiedSiteUpdate
    {
        /// <summary>
        /// The product's multi-user setting; null when it is not set.
        /// </summary>
        internal static string ReadMultiUserValue()
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\dorsandesk"))
                    {
                        string value = key == null ? null : Convert.ToString(key.GetValue("multi_user_ids"));
                        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Multi-user counts only on Windows Server, and only for a value other than empty or 0.
        /// </summary>
        internal static bool MultiUserFromRegistry(string value, bool serverOs)
        {
            return serverOs && !string.IsNullOrWhiteSpace(value) && value.Trim() != "0";
        }

        /// <summary>
        /// The site publishes the plain packages only; a multi-user install has no published link.
        /// </summary>
        internal static string Link(bool x64, bool multiUser)
        {
            if (multiUser) return null;
            return DiagnosticEngine.SelectWindowsInstallerUrl(x64);
        }

        /// <summary>
        /// Follows the published link hop by hop on the download host and reads the version from
        /// the package it ends at. null when no link is published or the package's name carries
        /// no version; InvalidDataException when the site answers with something unusable.
        /// </summary>
        internal static SiteRelease Discover(Func<string, InstallerHttpResponse> open, bool x64, bool multiUser)
        {
            string link = Link(x64, multiUser);
            if (link == null) return null;
            string final;
            using (InstallerHttpResponse response = MilelixDownloadPolicy.Follow(link, open))
            {
                if (response.Status >= 500) throw new IOException("سایت درسان پاسخ خطا داد (HTTP " + response.Status + ").");
                if (response.Status < 200 || response.Status > 299) throw new InvalidDataException("سایت درسان بستهٔ منتشرشده را نداد (HTTP " + response.Status + ").");
                final = response.FinalAddress;
            }
            string name = Uri.UnescapeDataString(new Uri(final).AbsolutePath.Split('/').Last());
            Match version = Regex.Match(UnifiedUpdate.NormalizeVersion(name), @"(?<![\d.])\d{1,5}(?:\.\d{1,5}){2,3}(?!\.?\d)");
            if (!version.Success) return null;
            UnifiedUpdate.PackageExtension(final, x64, false, false);
            return new SiteRelease { Version = version.Value, Url = final };
        }

        internal static bool Network(Exception ex)
        {
            for (Exception link = ex; link != null; link = link.InnerException)
                if (link is WebException || link is SocketException || link is IOException) return true;
            return false;
        }

        /// <summary>
        /// The site's release is chosen when it is newer than the installed version and either
        /// newer than the server's answer or the answer is missing or does not fit this edition.
        /// Otherwise the answer stands. Bad site data throws InvalidDataException.
        /// </summary>
        internal static UnifiedVersionResponse Choose(string current, UnifiedVersionResponse api, bool editionFits, SiteRelease site)
        {
            if (site == null) return api;
            if (!MilelixDownloadPolicy.Allowed(site.Url)) throw new InvalidDataException("نشانی بستهٔ منتشرشده روی سایت درسان پذیرفته نیست.");
            Version published = UnifiedUpdate.ParseVersion(site.Version);
            if (!string.IsNullOrWhiteSpace(current) && published <= UnifiedUpdate.ParseVersion(current)) return api;
            if (api != null && editionFits && published <= UnifiedUpdate.ParseVersion(api.version)) return api;
            return new UnifiedVersionResponse { version = UnifiedUpdate.NormalizeVersion(site.Version), url = site.Url, FromSite = true };
        }

        internal static string Announcement(UnifiedVersionResponse api, bool editionFits, string version)
        {
            if (api == null) return "سرور به‌روزرسانی نسخه‌ای اعلام نکرد؛ نسخهٔ " + version + " که روی سایت درسان منتشر شده نصب می‌شود.";
            if (!editionFits) return "بسته‌ای که سرور به‌روزرسانی اعلام کرد با نوع نصب این رایانه جور نیست؛ نسخهٔ " + version + " از سایت درسان نصب می‌شود.";
            return "نسخهٔ " + version + " روی سایت درسان منتشر شده و از نسخهٔ اعلام‌شدهٔ سرور به‌روزرسانی (" + api.version + ") جدیدتر است؛ همین نسخه نصب می‌شود.";
        }

        internal static string EditionMismatch(string version)
        {
            return "نسخهٔ " + version + " منتشر شده، ولی بستهٔ آن با نوع نصب این رایانه (۳۲ یا ۶۴ بیتی، معمولی یا چندکاربره) جور نیست و نصب نشد؛ پشتیبانی درسان را در جریان بگذارید.";
        }

        internal static string NotInstalled(string version, string reason)
        {
            return "نسخهٔ " + version + " از سایت درسان نصب نشد و روی این رایانه چیزی تغییر نکرد: " + reason;
        }

        /// <summary>
        /// A signed package must be signed by the product's maker. A site release must be signed
        /// at all, since the version server did not vouch for it; its chain is not required to be
        /// valid, but its signer is.
        /// </summary>
        internal static string SignerProblem(MilelixPackageInfo package, bool siteRelease)
        {
            bool signed = !string.IsNullOrWhiteSpace(package.Signer);
            if (signed && !Regex.IsMatch(package.Signer, @"(?i)milelix|dorsan|درسان"))
                return "امضای فایل نصب متعلق به درسان نیست (" + package.Signer + ")؛ فایل نصب نشد.";
            if (siteRelease && !signed)
                return "فایل نصب منتشرشده روی سایت درسان امضا ندارد" + (string.IsNullOrEmpty(package.SignatureStatus) ? "" : " (" + package.SignatureStatus + ")") + "؛ فایل نصب نشد.";
            return null;
        }
    }
}
