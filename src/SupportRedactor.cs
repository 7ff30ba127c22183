using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// What a support package and a saved report must not carry: the user's profile path and
    /// account name, secrets written as name=value, and the public addresses of this connection
    /// and of the other side. The app's own server addresses (handed in) and private network
    /// addresses stay, since the report is read against them.
    /// </summary>
    internal static class SupportRedactor
    {
        private static readonly Regex UserFolder = new Regex(@"(?<=[\\/](?:Users|home)[\\/])(?!%USERNAME%|Public(?![\p{L}\p{N}_])|Default(?![\p{L}\p{N}_]))[^\\/\r\n""'<>|:;,]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Secret = new Regex(@"(?<name>\b(?:password|passwd|pwd|secret|token|private[_-]?key)\b""?\s*[=:]\s*)(?<value>""[^""\r\n]*""|[^\s,;&]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Ipv4 = new Regex(@"(?<![\d.])(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?![\d.])", RegexOptions.CultureInvariant);

        internal static string Redact(string text, IEnumerable<string> addresses, string userProfile)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string profile = (userProfile ?? string.Empty).TrimEnd('\\', '/');
            // A longer name that starts with the same letters is another folder.
            if (profile.Length >= 3)
                text = Regex.Replace(text, Regex.Escape(profile) + @"(?![\p{L}\p{N}_])", "%USERPROFILE%", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Other profiles (a service log naming the desktop user's folder) keep their shape, not their name.
            text = UserFolder.Replace(text, "%USERNAME%");
            text = Secret.Replace(text, m => m.Groups["name"].Value + "***");
            var keep = new HashSet<string>((addresses ?? new string[0]).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()), StringComparer.OrdinalIgnoreCase);
            return Ipv4.Replace(text, m =>
            {
                // Four numbers above 255 are a version, not an address.
                if (keep.Contains(m.Value) || Enumerable.Range(1, 4).Any(g => int.Parse(m.Groups[g].Value) > 255) || Private(m)) return m.Value;
                // The first two parts still tell the network apart; the rest names the subscriber.
                return m.Groups[1].Value + "." + m.Groups[2].Value + ".x.x";
            });
        }

        // Rewrites every file under the folder (or only in it) in place; a folder that does not exist has nothing to redact.
        internal static void RedactFolder(string folder, IEnumerable<string> addresses, SearchOption searchOption = SearchOption.AllDirectories)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            List<string> keep = (addresses ?? new string[0]).ToList();
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var encoding = new UTF8Encoding(false);
            foreach (string file in Directory.GetFiles(folder, "*", searchOption))
            {
                string text = File.ReadAllText(file, encoding);
                string redacted = Redact(text, keep, profile);
                if (!string.Equals(text, redacted, StringComparison.Ordinal)) File.WriteAllText(file, redacted, encoding);
            }
        }

        private static bool Private(Match m)
        {
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value);
            return a == 10 || a == 127 || a == 0 || (a == 172 && b >= 16 && b <= 31) || (a == 192 && b == 168)
                || (a == 169 && b == 254) || (a == 100 && b >= 64 && b <= 127) || a >= 224;
        }
    }
}
