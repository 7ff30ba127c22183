/*
 * Finds obsolete uninstall registrations for the product under HKLM or HKCU and deletes each one
 * only after backing it up as a .reg file. Scan is the read-only pass: it checks each entry's
 * name, version, product code and key name, then asks Windows Installer whether the product is
 * still registered, and sorts entries into candidates and notes. Execute repeats those checks
 * against the live key several times before deleting it, and Serialize writes the backup in the
 * regedit 5.00 text format. MilelixReinstallCleanup.Complete requires installer validation and
 * user confirmation before handing the candidates to a clean callback, then returns the installed
 * list without them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.Globalization;
using System.Runtime.Serialization.Json;
using System.IO.Compression;
using System.Text;
using System.Collections;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Net.NetworkInformation;

namespace PrilaVia
{
    /// <summary>
    /// Every public path runs IsEligibleTarget first, so an entry is deleted only when it passes
    /// all of its identity rules.
    /// </summary>
    internal static class MilelixRegistryCleanup
    {
        /// <summary>
        /// Relative path under either hive; Serialize and Execute append the entry's key name to
        /// it.
        /// </summary>
        internal const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Called with index 0 only, to learn whether any product with the given code is registered
        /// in any context.
        /// </summary>
        [DllImport("msi.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
        private static extern uint MsiEnumProductsExW(string productCode, string userSid, uint context, uint index,
            System.Text.StringBuilder installedProduct, out uint installedContext, IntPtr sid, IntPtr sidLength);
        /// <summary>
        /// Returns the product's install state; -1 (INSTALLSTATE_UNKNOWN) means Windows Installer
        /// does not know the product.
        /// </summary>
        [DllImport("msi.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
        private static extern int MsiQueryProductStateW(string productCode);
        /// <summary>
        /// Returns true only for a 32- or 64-bit view of HKCU or HKLM, a matching name, a version
        /// older than SupportedVersion (unless allVersions), a braced non-empty product code backed
        /// by MSI evidence, and a key name that is either that code or the one legacy name.
        /// </summary>
        internal static bool IsEligibleTarget(MilelixInstallationInfo item, bool allVersions = false)
        {
            if (item == null || (item.RegistryHive != RegistryHive.CurrentUser && item.RegistryHive != RegistryHive.LocalMachine)
                || (item.RegistryView != RegistryView.Registry32 && item.RegistryView != RegistryView.Registry64))
                return false;
            // The whole name must match one of two spellings, optionally followed by a version,
            // e.g. "Milelix Desk 10.2.3" or "MilelixDesk version 10.2".
            if (!System.Text.RegularExpressions.Regex.IsMatch(item.DisplayName ?? "",
                @"\A(?:milelix[\s_-]*desk|dalmeza[\u200C\s_-]*دسک)(?:\s+(?:version\s+)?[0-9.]+)?\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return false;
            // Western, Persian and Arabic-Indic digits are accepted, with two to four numeric
            // parts. Actual parsing is left to TryParseMilelixVersion.
            if (!Regex.IsMatch(item.DisplayVersion ?? "", @"\A\s*[0-9۰-۹٠-٩]+(?:\.[0-9۰-۹٠-٩]+){1,3}\s*\z")) return false;
            Version parsed;
            if (!DiagnosticEngine.TryParseMilelixVersion(item.DisplayVersion, out parsed)
                || (!allVersions && parsed.CompareTo(SupportedVersion) >= 0)) return false;
            Guid product;
            // Format "B" demands braces, so "{…}" passes while a bare GUID fails.
            if (!Guid.TryParseExact(item.ProductCode, "B", out product) || product == Guid.Empty)
                return false;
            // MSI evidence is either the WindowsInstaller flag or an msiexec command naming this
            // same product code.
            if (!item.WindowsInstaller && !HasMsiCommand(item.UninstallString, product)
                && !HasMsiCommand(item.QuietUninstallString, product)) return false;
            Guid keyGuid;
            bool guidKey = Guid.TryParseExact(item.RegistryKeyName, "B", out keyGuid) && keyGuid == product;
            bool supportedLegacyKey = string.Equals(item.RegistryKeyName, "MilelixDesk 10.2.3",
                StringComparison.OrdinalIgnoreCase) && parsed.Equals(new Version(10, 2, 3, 0));
            return guidKey || supportedLegacyKey;
        }

        /// <summary>
        /// Accepts a quoted or unquoted executable followed by arguments, e.g.
        /// "C:\Windows\System32\MsiExec.exe /X{…}" or "\"…\\msiexec.exe\" /i \"{…}\"".
        /// </summary>
        internal static bool HasMsiCommand(string command, Guid product)
        {
            var match = Regex.Match(command ?? "",
                @"\A\s*(?:""(?<exe>[^""]+)""|(?<exe>\S+))\s+(?<args>[^\r\n]+)\z");
            if (!match.Success) return false;
            // Backslashes become slashes so the file name after the last separator can be compared
            // on its own, with or without ".exe".
            string executable = match.Groups["exe"].Value.Replace('\\', '/');
            executable = executable.Substring(executable.LastIndexOf('/') + 1);
            if (!executable.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
                && !executable.Equals("msiexec", StringComparison.OrdinalIgnoreCase)) return false;
            // The first argument must be /x or /i, directly followed (optionally after spaces or a
            // quote) by a braced 36-character code.
            var code = Regex.Match(match.Groups["args"].Value,
                @"\A/[xi]\s*""?(?<code>\{[0-9a-f-]{36}\})""?(?:\s|\z)",
                RegexOptions.IgnoreCase);
            Guid parsed;
            return code.Success && Guid.TryParseExact(code.Groups["code"].Value, "B", out parsed) && parsed == product;
        }

        /// <summary>
        /// 259 is ERROR_NO_MORE_ITEMS and 1605 is ERROR_UNKNOWN_PRODUCT; both must agree with an
        /// unknown state, so any other enumeration error or a known state counts as still
        /// installed.
        /// </summary>
        internal static bool IsAbsentMsiState(uint enumerationCode, int productState)
        {
            return (enumerationCode == 259 || enumerationCode == 1605) && productState == -1;
        }

        /// <summary>
        /// detail records both raw codes so preserved entries and logged deletions show why they
        /// were judged.
        /// </summary>
        private static bool ConfirmMsiAbsent(MilelixInstallationInfo item, out string detail)
        {
            uint installedContext;
            // "S-1-1-0" asks for all users, and context 7 combines the managed-user,
            // unmanaged-user and machine contexts; the 39-char buffer fits a braced code plus
            // terminator.
            uint enumerationCode = MsiEnumProductsExW(item.ProductCode, "S-1-1-0", 7u, 0u,
                new System.Text.StringBuilder(39), out installedContext, IntPtr.Zero, IntPtr.Zero);
            int state = MsiQueryProductStateW(item.ProductCode);
            detail = "EnumAllUsers=" + enumerationCode + "; CurrentState=" + state;
            return IsAbsentMsiState(enumerationCode, state);
        }

        /// <summary>
        /// Read-only: candidates still need a separate Execute call, and the notes explain every
        /// entry that was left alone.
        /// </summary>
        internal static RegistryCleanupScan Scan(IEnumerable<MilelixInstallationInfo> entries,
            bool allVersions = false)
        {
            MaintenanceSecurity.RequireAdministrator();
            var scan = new RegistryCleanupScan();
            foreach (var item in entries)
            {
                if (!IsEligibleTarget(item, allVersions))
                    scan.Notes.Add("Preserved (out of scope / incomplete identity): " + item.DisplayText
                        + "; " + item.RegistrySource);
                else
                {
                    string msiDetail;
                    if (ConfirmMsiAbsent(item, out msiDetail)) scan.Candidates.Add(item);
                    else scan.Notes.Add("Preserved (MSI absence not confirmed): " + item.DisplayText
                        + "; " + msiDetail);
                }
            }
            return scan;
        }
        /// <summary>
        /// Each confirmed entry is rechecked, backed up, verified and deleted in order; any failure
        /// stops the loop, and keys already deleted stay deleted, with Removed reporting how many.
        /// </summary>
        internal static MaintenanceResult Execute(IList<MilelixInstallationInfo> confirmedEntries,
            IEnumerable<string> scanNotes = null, bool allVersions = false)
        {
            var result = new MaintenanceResult();
            // Every failure, including the admin check, is turned into a failed result instead of
            // an exception.
            try
            {
            MaintenanceSecurity.RequireAdministrator();
            if (confirmedEntries == null || confirmedEntries.Count == 0)
                throw new InvalidOperationException("ورودی تأییدشده\u200Cای برای پاک\u200Cسازی انتخاب نشده است.");
            // The backups and RESTORE.txt are written into result.Folder.
            result.CreateFolder("RegistryBackups");
            if (scanNotes != null) foreach (var note in scanNotes) result.Log(note);
            File.WriteAllText(Path.Combine(result.Folder, "RESTORE.txt"),
                "These backups restore only Installed Apps registration, not program files.\r\n" +
                "Use an elevated command prompt for HKLM. For HKCU use the original Windows account.\r\n" +
                "Import each backup in the matching registry view, for example:\r\n" +
                "reg.exe import \"Entry-01-Registry64.reg\" /reg:64\r\n" +
                "reg.exe import \"Entry-02-Registry32.reg\" /reg:32\r\n" +
                "Run only the commands that match the actual backup filenames.\r\n" +
                "Do not restore an obsolete entry after a successful reinstall without support advice.\r\n",
                Encoding.UTF8);
            // Counts only entries that reach the backup step, so the files are numbered 01, 02, …
            // without gaps for skipped entries.
            int index = 0;
            foreach (var item in confirmedEntries)
            {
                if (!IsEligibleTarget(item, allVersions))
                    throw new InvalidOperationException("هدف رجیستری خارج از محدوده مجاز است.");
                using (var hiveBase = RegistryKey.OpenBaseKey(item.RegistryHive, item.RegistryView))
                using (var installed = hiveBase.OpenSubKey(UninstallPath, true))
                {
                    if (installed == null) { result.Log("Already absent: " + item.RegistrySource); continue; }
                    string snapshot;
                    using (var candidate = installed.OpenSubKey(item.RegistryKeyName))
                    {
                        if (candidate == null) { result.Log("Already absent: " + item.RegistrySource); continue; }
                        var verified = ReadIdentity(candidate, item);
                        // Rereading the live key catches a name, version or product code that
                        // changed after Scan.
                        if (!IsEligibleTarget(verified, allVersions) || verified.DisplayVersion != item.DisplayVersion
                            || !string.Equals(verified.ProductCode, item.ProductCode, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("ورودی رجیستری پس از بررسی تغییر کرده است؛ دوباره بررسی کنید.");
                        string msiDetail;
                        if (!ConfirmMsiAbsent(verified, out msiDetail))
                            throw new InvalidOperationException("نصب نبودن محصول دیگر تأیید نشد؛ ورودی حفظ شد. " + msiDetail);
                        snapshot = Snapshot(item, candidate, allVersions);
                        result.Log("Confirmed candidate: " + item.RegistrySource + "; " + msiDetail);
                    }
                    // Example: the first backup from the 64-bit view is "Entry-01-Registry64.reg",
                    // matching the RESTORE.txt examples.
                    string backup = Path.Combine(result.Folder, "Entry-" + (++index).ToString("00") + "-" + item.RegistryView + ".reg");
                    // CreateNew throws rather than overwriting an existing backup.
                    using (var stream = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    using (var writer = new StreamWriter(stream, Encoding.Unicode))
                    {
                        writer.Write(snapshot);
                        writer.Flush();
                        // Flush(true) pushes the file to disk before any deletion depends on it.
                        stream.Flush(true);
                    }
                    // Reading the file back proves the backup on disk holds exactly the snapshot
                    // text.
                    if (File.ReadAllText(backup, Encoding.Unicode) != snapshot)
                        throw new IOException("صحت نسخه پشتیبان تأیید نشد؛ کلید حذف نشد.");
                    // A final recheck just before deletion: the key content must still equal the
                    // backup, and MSI must still report the product absent.
                    using (var current = installed.OpenSubKey(item.RegistryKeyName))
                    {
                        if (current == null) { result.Log("Already absent after backup."); continue; }
                        if (Snapshot(item, current, allVersions) != snapshot)
                            throw new InvalidOperationException("محتوای ورودی رجیستری تغییر کرده است؛ حذف متوقف شد.");
                        string finalMsi;
                        if (!ConfirmMsiAbsent(item, out finalMsi))
                            throw new InvalidOperationException("محصول اکنون ثبت\u200Cشده است؛ کلید حذف نشد. " + finalMsi);
                    }
                    result.Log("Delete exact leaf; backup=" + backup + "; target=" + item.RegistrySource);
                    // throwOnMissing is false, so a key removed concurrently does not throw;
                    // subkeys were already rejected in Snapshot.
                    installed.DeleteSubKey(item.RegistryKeyName, false);
                    // The counters are updated before the recheck, so an entry that reappears is
                    // still reported as removed.
                    result.Removed++;
                    result.Changed = true;
                    using (var verify = installed.OpenSubKey(item.RegistryKeyName))
                        if (verify != null) throw new IOException("ورودی پس از حذف دوباره ایجاد شد؛ بررسی مجدد لازم است.");
                    result.Log("Removed obsolete Installed Apps entry: " + item.DisplayText);
                }
            }
            result.Success = true;
            result.Message = result.Removed > 0
                ? result.Removed + " ورودی قدیمی از فهرست برنامه\u200Cهای رجیستری پاک شد. فایل\u200Cها، سرویس\u200Cها و نسخه نصب\u200Cشده حذف نشدند. پنجره Installed apps را ببندید و دوباره باز کنید."
                : "ورودی\u200Cهای انتخاب\u200Cشده دیگر وجود ندارند؛ کلید جدیدی حذف نشد.";
            result.Log(result.Message);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "پاک\u200Cسازی کامل نشد: " + ex.GetBaseException().Message
                    + "\r\nتعداد ورودی حذف\u200Cشده: " + result.Removed
                    + ". اگر دسترسی رد شده است، از مدیر سیستم کمک بگیرید؛ محدودیت ویندوز دور زده نمی\u200Cشود.";
                // Logging in the failure path is guarded so a logging error cannot replace the
                // original message.
                try { result.Log(result.Message); } catch { }
            }
            return result;
        }
        /// <summary>
        /// Builds a fresh identity from the live values; the hive, view and key name always come
        /// from origin.
        /// </summary>
        private static MilelixInstallationInfo ReadIdentity(RegistryKey key, MilelixInstallationInfo origin)
        {
            string uninstall = Convert.ToString(key.GetValue("UninstallString", ""),
                System.Globalization.CultureInfo.InvariantCulture);
            Guid product;
            var match = Regex.Match(uninstall, @"\{[0-9A-Fa-f-]{36}\}");
            return new MilelixInstallationInfo
            {
                DisplayName = Convert.ToString(key.GetValue("DisplayName", ""), System.Globalization.CultureInfo.InvariantCulture),
                DisplayVersion = Convert.ToString(key.GetValue("DisplayVersion", ""), System.Globalization.CultureInfo.InvariantCulture),
                ProductCode = Guid.TryParseExact(origin.RegistryKeyName, "B", out product) ? origin.RegistryKeyName : match.Value,
                WindowsInstaller = Convert.ToInt32(key.GetValue("WindowsInstaller", 0),
                    System.Globalization.CultureInfo.InvariantCulture) == 1,
                UninstallString = uninstall,
                QuietUninstallString = Convert.ToString(key.GetValue("QuietUninstallString", ""),
                    System.Globalization.CultureInfo.InvariantCulture),
                RegistryHive = origin.RegistryHive,
                RegistryView = origin.RegistryView,
                RegistryKeyName = origin.RegistryKeyName
            };
        }
        /// <summary>
        /// Returns the exact .reg text for one key, re-verifying identity so that the backup and
        /// the pre-delete comparison describe the same entry.
        /// </summary>
        private static string Snapshot(MilelixInstallationInfo target, RegistryKey key, bool allVersions)
        {
            var id = ReadIdentity(key, target);
            if (!IsEligibleTarget(id, allVersions) || id.DisplayVersion != target.DisplayVersion
                || !string.Equals(id.ProductCode, target.ProductCode, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("هویت ورودی تغییر کرده است؛ حذف متوقف شد.");
            // Only a leaf key with at most 100 values is handled; the deletion then removes
            // exactly what the backup holds.
            if (key.SubKeyCount != 0) throw new InvalidOperationException("ورودی دارای زیرکلید است؛ پاک\u200Cسازی محدود برای آن انجام نمی\u200Cشود.");
            if (key.ValueCount > 100) throw new InvalidOperationException("ساختار ورودی رجیستری غیرمنتظره است.");
            var values = new List<RegistryValueBackup>();
            // Ordinal sorting makes two snapshots of unchanged contents identical strings, which
            // Execute relies on.
            foreach (var name in key.GetValueNames().OrderBy(n => n, StringComparer.Ordinal))
                values.Add(new RegistryValueBackup
                {
                    Name = name,
                    Kind = key.GetValueKind(name),
                    Value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)
                });
            string output = Serialize(target, values, allVersions);
            // Caps the snapshot at 1,048,576 characters.
            if (output.Length > 1024 * 1024)
                throw new InvalidOperationException("اندازه ورودی برای پاک\u200Cسازی محدود بیش از حد است.");
            return output;
        }
        /// <summary>
        /// Emits one key block; eligibility is checked again because the hive and key name go
        /// straight into the header.
        /// </summary>
        internal static string Serialize(MilelixInstallationInfo target, IEnumerable<RegistryValueBackup> values,
            bool allVersions = false)
        {
            if (!IsEligibleTarget(target, allVersions)) throw new InvalidOperationException("Invalid registry target.");
            // Eligibility allows only the two hives, so anything other than LocalMachine is HKCU
            // here.
            string hive = target.RegistryHive == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
            var output = new System.Text.StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");
            output.Append('[').Append(hive).Append('\\').Append(UninstallPath).Append('\\')
                .Append(target.RegistryKeyName).Append("]\r\n");
            foreach (var value in values)
            {
                if (value.Name.Any(char.IsControl))
                    throw new InvalidOperationException("Unsupported registry value name.");
                // An empty name is the default value "@"; backslashes and quotes are escaped, e.g.
                // a"b becomes "a\"b".
                output.Append(value.Name.Length == 0 ? "@" : "\"" + value.Name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")
                    .Append('=');
                string prefix;
                byte[] bytes;
                switch (value.Kind)
                {
                    case RegistryValueKind.DWord:
                        // The int is reinterpreted as unsigned, so -1 becomes dword:ffffffff.
                        output.Append("dword:").Append(((uint)(int)value.Value).ToString("x8", System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                        continue;
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                        prefix = value.Kind == RegistryValueKind.String ? "hex(1):" : "hex(2):";
                        // Strings are stored as UTF-16 with a terminator, e.g. "A" becomes
                        // hex(1):41,00,00,00.
                        bytes = Encoding.Unicode.GetBytes((string)value.Value + "\0");
                        break;
                    case RegistryValueKind.MultiString:
                        prefix = "hex(7):";
                        // Example: {"a","b"} becomes "a\0b\0\0" before encoding.
                        bytes = Encoding.Unicode.GetBytes(string.Join("\0", (string[])value.Value) + "\0\0");
                        break;
                    case RegistryValueKind.QWord:
                        prefix = "hex(b):";
                        bytes = BitConverter.GetBytes((long)value.Value);
                        // .reg hex data is little-endian, so the bytes are reversed on big-endian
                        // hosts.
                        if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
                        break;
                    case RegistryValueKind.Binary:
                        prefix = "hex:";
                        bytes = (byte[])value.Value;
                        break;
                    case RegistryValueKind.None:
                        prefix = "hex(0):";
                        bytes = (byte[])value.Value;
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported registry value kind.");
                }
                output.Append(prefix);
                for (int i = 0; i < bytes.Length; i++)
                {
                    // A line continuation follows every 24 bytes, e.g. byte 24 starts a new
                    // indented line after ",\".
                    if (i > 0) output.Append(i % 24 == 0 ? ",\\\r\n  " : ",");
                    output.Append(bytes[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                }
                output.Append("\r\n");
            }
            // The trailing blank line ends the key block.
            return output.Append("\r\n").ToString();
        }
        private static readonly Version SupportedVersion = new Version(10, 8, 5, 0);
    }

    internal static class MilelixReinstallCleanup
    {
        /// <summary>
        /// Throws unless the installer was validated, a scan exists, every candidate is eligible
        /// and listed in installed, and confirm approves; with no candidates it returns a copy
        /// without asking or cleaning.
        /// </summary>
        internal static List<MilelixInstallationInfo> Complete(IList<MilelixInstallationInfo> installed,
            RegistryCleanupScan scan, bool installerValidated, Func<RegistryCleanupScan, bool> confirm,
            Func<IList<MilelixInstallationInfo>, IEnumerable<string>, MaintenanceResult> clean,
            MilelixUpdateResult update)
        {
            if (!installerValidated)
                throw new InvalidOperationException("اعتبار نصب\u200Cکننده تأیید نشده است؛ پاک\u200Cسازی شروع نشد.");
            if (scan == null)
                throw new InvalidOperationException("بررسی رجیستری کامل نشده است.");
            if (scan.Candidates.Count == 0) return installed.ToList();
            foreach (var item in scan.Candidates)
                if (!MilelixRegistryCleanup.IsEligibleTarget(item)
                    || !installed.Any(i => Identity(i) == Identity(item)))
                    throw new InvalidOperationException("هدف پاک\u200Cسازی در فهرست نسخه\u200Cهای تأییدشده نیست؛ عملیات متوقف شد.");
            if (confirm == null || !confirm(scan))
                throw new OperationCanceledException("پاک\u200Cسازی ورودی قدیمی تأیید نشد؛ حذف و نصب ادامه پیدا نکرد.");
            // The clean callback's result is copied into update before any failure is rethrown, so
            // the logs and backup folder stay reachable.
            var result = clean(scan.Candidates, scan.Notes);
            update.RegistryEntriesRemoved = result.Removed;
            update.RegistryBackupDirectory = result.Folder;
            update.RegistryCleanupLogPath = result.LogPath;
            update.LogLines.AddRange(result.Lines);
            update.LogLines.Add("RegistryCleanup: " + result.Message);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            // All scan candidates are dropped from the returned list, including any that clean
            // found already absent.
            var removed = new HashSet<string>(scan.Candidates.Select(Identity), StringComparer.Ordinal);
            return installed.Where(item => !removed.Contains(Identity(item))).ToList();
        }
        /// <summary>
        /// Case-insensitive key: hive|view|KEYNAME|PRODUCTCODE, e.g.
        /// "LocalMachine|Registry64|{ABC…}|{ABC…}".
        /// </summary>
        private static string Identity(MilelixInstallationInfo item)
        { return item.RegistryHive + "|" + item.RegistryView + "|" + (item.RegistryKeyName ?? "").ToUpperInvariant()
            + "|" + (item.ProductCode ?? "").ToUpperInvariant(); }
    }

    /// <summary>
    /// Pairs a repair decision flag with a reason string; both start as false and null.
    /// </summary>
    internal sealed class TimeRepairAssessment
    {
        internal bool CanRepair;
        internal string Reason;
    }
}
