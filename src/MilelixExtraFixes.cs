/*
 * Backs up the ID and key of the service's own config file and later writes them back. Capture
 * copies each service-profile config that holds an ID line and a key_pair array into a backup
 * folder and records "source|copy|hash" lines in a marker file. Restore reads that marker, checks
 * each copy against its hash and writes it back through a temporary file. It retires the marker
 * only when no line failed, so the marker is the state shared between the two calls. The remaining
 * types carry fix results and the evidence for a wrong-card diagnosis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed class ExtraOutcome
    {
        internal ExtraState State;
        internal string Message;
    }

    // Backs up and restores the ID and key of the service's own config file.
    internal static class MilelixServiceIdentity
    {
        internal const string FileName = "MilelixDesk.toml";

        internal static string PendingMarker
        {
            // Pending tests for this file, and its presence also stops Capture from replacing an
            // earlier backup.
            get { return Path.Combine(MilelixDataFiles.DefaultBackupRoot, "PendingServiceIdentity.txt"); }
        }

        // The config file of the service in each system service profile.
        internal static IEnumerable<string> ServiceConfigFiles()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windows))
            {
                yield break;
            }
            // The paths are yielded whether or not they exist, and Capture skips the missing ones.
            string[] roots =
            {
                Path.Combine(windows, "ServiceProfiles", "LocalService", "AppData", "Roaming"),
                Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Roaming"),
                Path.Combine(windows, "System32", "config", "systemprofile", "AppData", "Roaming"),
                Path.Combine(windows, "SysWOW64", "config", "systemprofile", "AppData", "Roaming")
            };
            foreach (string root in roots)
            {
                yield return Path.Combine(root, "MilelixDesk", "config", FileName);
            }
        }

        // The key_pair value with all white space removed, or null.
        internal static string KeyPair(string toml)
        {
            if (string.IsNullOrEmpty(toml))
            {
                return null;
            }
            Match start = KeyStart.Match(toml);
            if (!start.Success)
            {
                return null;
            }
            // The scan starts on the '[' that KeyStart ends with, so depth is 1 after the first
            // step. It returns at the bracket that brings depth back to 0, and an unbalanced array
            // gives null. For example, "key_pair = [[1, 2], [3]]" yields "key_pair=[[1,2],[3]]".
            int depth = 0;
            for (int i = start.Index + start.Length - 1; i < toml.Length; i++)
            {
                if (toml[i] == '[')
                {
                    depth++;
                }
                else if (toml[i] == ']' && --depth == 0)
                {
                    // Removing all white space makes SameIdentity ignore formatting differences in
                    // the array.
                    return Regex.Replace(toml.Substring(start.Index, i - start.Index + 1), @"\s+", "");
                }
            }
            return null;
        }

        internal static bool HasIdentity(string toml)
        {
            string pair = KeyPair(toml);
            // An empty "[]" array has no digit and fails, and the id or enc_id line must hold a
            // non-empty quoted value.
            return pair != null && Regex.IsMatch(pair, @"\d") && IdLine.IsMatch(toml ?? "");
        }

        internal static bool SameIdentity(string a, string b)
        {
            if (!HasIdentity(a) || !HasIdentity(b))
            {
                return false;
            }
            // Only the first ID line of each text is compared, after trimming, so 'x' and "x"
            // count as different. If either text lacks an identity, the result is false and
            // Restore overwrites the target.
            return KeyPair(a) == KeyPair(b) && IdLine.Match(a).Value.Trim() == IdLine.Match(b).Value.Trim();
        }

        private static string Hash(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                return MilelixDataFiles.Hash(stream);
            }
        }

        // Copies every source that holds an ID and key into the backup folder and
        // lists the copies in the marker file. An existing marker is kept.
        internal static int Capture(IEnumerable<string> sources, string backupFolder, string marker, Action<string> log)
        {
            // Keeping the marker keeps the first copies, so a second Capture before Restore cannot
            // replace them with later files.
            if (File.Exists(marker))
            {
                log("Service identity: earlier backup kept (" + marker + ")");
                return 0;
            }
            List<string> lines = new List<string>();
            int index = 0;
            foreach (string source in sources)
            {
                try
                {
                    if (!File.Exists(source))
                    {
                        continue;
                    }
                    MilelixDataFiles.RequirePlainPath(source);
                    byte[] data = File.ReadAllBytes(source);
                    if (!HasIdentity(Encoding.UTF8.GetString(data)))
                    {
                        log("Service identity: no ID/key in " + source);
                        continue;
                    }
                    // The index rises only for copied sources, giving ServiceIdentity-0.toml,
                    // ServiceIdentity-1.toml and so on. The backup folder is not created here, so
                    // if it is missing the write throws and the source is logged as skipped.
                    string copy = Path.Combine(backupFolder, "ServiceIdentity-" + index++ + ".toml");
                    File.WriteAllBytes(copy, data);
                    // The copy is read back and must hash the same as the source bytes before it
                    // is listed.
                    if (Hash(File.ReadAllBytes(copy)) != Hash(data))
                    {
                        throw new IOException("backup copy differs");
                    }
                    // Restore splits this line on '|' and requires exactly these three parts.
                    lines.Add(source + "|" + copy + "|" + Hash(data));
                    log("Service identity backed up: " + source);
                }
                catch (Exception ex)
                {
                    log("Service identity backup skipped: " + source + " | " + ex.GetBaseException().Message);
                }
            }
            // When nothing was captured no marker is written, so Pending stays false.
            if (lines.Count == 0)
            {
                return 0;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllLines(marker, lines.ToArray(), new UTF8Encoding(false));
            return lines.Count;
        }

        internal static bool Pending(string marker)
        {
            return File.Exists(marker);
        }

        // Puts every backed-up config back that no longer has the same ID and key.
        // The marker is retired only when every line was handled without error.
        internal static int Restore(string marker, Action<string> log)
        {
            if (!File.Exists(marker))
            {
                return 0;
            }
            int restored = 0;
            int failed = 0;
            foreach (string line in File.ReadAllLines(marker, Encoding.UTF8).Where(l => l.Trim().Length > 0))
            {
                string[] parts = line.Split('|');
                try
                {
                    // A line is rejected unless its target path ends in FileName.
                    if (parts.Length != 3 || !string.Equals(Path.GetFileName(parts[0]), FileName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("invalid marker line");
                    }
                    byte[] data = File.ReadAllBytes(parts[1]);
                    // A backup copy edited after Capture no longer matches its recorded hash and
                    // is not written back.
                    if (Hash(data) != parts[2])
                    {
                        throw new IOException("backup changed");
                    }
                    string text = Encoding.UTF8.GetString(data);
                    string target = parts[0];
                    MilelixDataFiles.RequirePlainPath(target);
                    // A target that already holds the same ID and key counts as neither restored
                    // nor failed.
                    if (File.Exists(target) && SameIdentity(File.ReadAllText(target, Encoding.UTF8), text))
                    {
                        log("Service identity already in place: " + target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The bytes go to a temporary file beside the target first, then replace it or
                    // are moved into place.
                    string temp = target + ".restore-" + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(temp, data);
                    if (File.Exists(target))
                    {
                        File.Replace(temp, target, null, true);
                    }
                    else
                    {
                        File.Move(temp, target);
                    }
                    // The restored target must hash the same as the recorded value.
                    if (Hash(File.ReadAllBytes(target)) != parts[2])
                    {
                        throw new IOException("restored file differs");
                    }
                    restored++;
                    log("Service identity restored (ID and key from before the cleanup): " + target);
                }
                catch (Exception ex)
                {
                    failed++;
                    log("Service identity not restored: " + (parts.Length > 0 ? parts[0] : line) + " | " + ex.GetBaseException().Message);
                }
            }
            // The marker is renamed with a UTC time and eight GUID characters, which makes Pending
            // false again. After any failure it stays in place, so a later Restore retries every
            // line and skips the ones already back through SameIdentity.
            if (failed == 0)
            {
                string done = marker + ".done-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                File.Move(marker, done);
            }
            // Only files actually written are counted.
            return restored;
        }

        /// <summary>
        /// Multiline makes ^ and $ apply per line, so only a line that holds nothing but the id or
        /// enc_id assignment matches.
        /// </summary>
        private static readonly Regex IdLine = new Regex("^\\s*(?:enc_id|id)\\s*=\\s*(?:'[^'\\r\\n]+'|\"[^\"\\r\\n]+\")\\s*$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
        private static readonly Regex KeyStart = new Regex("^\\s*key_pair\\s*=\\s*\\[", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Counts connect problems and keeps the latest time of each kind, plus the servers involved.
    /// </summary>
    internal sealed class WrongCardEvidence
    {
        internal int AddressErrors;
        internal int ConnectFailures;
        internal int FastConnectFailures;
        internal DateTime? LastAddressError;
        internal DateTime? LastFailure;
        internal DateTime? LastSuccess;

        // A failure after the last success, with an address error or at least
        // three fast connect failures.
        internal bool Present
        {
            get
            {
                // If the last success is at 10:07 and the last failure at 10:05, the result is
                // false. If the success is at 10:00 and there were 3 fast failures, the result is
                // true. Equal times also give false.
                if (!LastFailure.HasValue || (LastSuccess.HasValue && LastSuccess.Value >= LastFailure.Value))
                {
                    return false;
                }
                return AddressErrors > 0 || FastConnectFailures >= 3;
            }
        }

        internal readonly List<string> Servers = new List<string>();
    }

    /// <summary>
    /// Reports a wrong-card fix: its state, message, whether files were edited and the service
    /// restarted, and where the backups went.
    /// </summary>
    internal sealed class WrongCardOutcome
    {
        internal WrongCardState State;
        internal string Message;
        internal bool Edited;
        internal bool Restarted;
        internal string BackupFolder;
        internal readonly List<string> EditedFiles = new List<string>();
    }
}
