/*
 * Replaces a prior MilelixDesk installation while keeping its Roaming config folder.
 * MilelixCleanInstall gathers the roots to remove: the standard data roots, four service-profile
 * folders and custom install folders. It then drives three steps in order. Prepare runs
 * MilelixConfigBackup.Capture to zip the config folder, then MilelixOwnedTree.Snapshot, then
 * checks the config again. Apply takes a fresh snapshot and deletes files and then the emptied
 * folders. Restore unpacks the zip and rehashes every restored file. The shared state is the
 * backup Receipt and ConfigExisted flag, plus the tree's file and folder lists, which Delete
 * refuses to run without. MilelixCodecAdvice separately formats codec advice text from its fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PrilaVia
{
    // Preserves the config folder while removing prior MilelixDesk app data.
    internal sealed class MilelixConfigBackup
    {
        /// <summary>
        /// A copy of the given roaming root with its path cleaned and its key fixed to "Roaming-0".
        /// The "Data/Roaming-0/" prefix on directory entries, and the prefix stripping in Restore,
        /// both depend on this key.
        /// </summary>
        internal readonly MilelixDataRoot Root;
        internal readonly string ConfigPath;
        /// <summary>
        /// Set by Capture. Until then Verify throws, so every later step needs Capture to have run
        /// first.
        /// </summary>
        internal MilelixBackupReceipt Receipt;
        internal bool ConfigExisted;
        internal bool Restored;
        /// <summary>
        /// A non-null Skip puts the backup in tolerant mode: scans report unreadable items through
        /// Skipping instead of aborting, and RequireUnchangedConfig skips its rescan.
        /// </summary>
        internal Action<string> Skip;
        internal int Skipped;
        void Skipping(string text) { Skipped++; if (Skip != null) Skip(text); }
        /// <summary>
        /// Passes Skipping rather than Skip itself, so each reported item is counted in Skipped
        /// before it is forwarded. With Skip null it yields null, which keeps the helpers strict.
        /// </summary>
        Action<string> Tolerance { get { return Skip == null ? null : Skipping; } }
        internal MilelixConfigBackup(MilelixDataRoot roamingRoot)
        {
            Root = new MilelixDataRoot { Key = "Roaming-0", Kind = MilelixDataKind.Roaming, Path = MilelixDataFiles.CleanPath(roamingRoot.Path) };
            ConfigPath = Path.Combine(Root.Path, "config");
        }
        internal void Capture(string folder)
        {
            MilelixDataFiles.RequirePlainPath(ConfigPath);
            // A plain file named "config" aborts the backup instead of being treated as a missing
            // folder.
            if (File.Exists(ConfigPath)) throw new IOException("مسیر config پوشه نیست؛ بک‌آپ و حذف متوقف شد.");
            // Recorded so Restore knows whether there was anything to put back, and so
            // RequireUnchangedConfig can detect the folder appearing or vanishing.
            ConfigExisted = Directory.Exists(ConfigPath);
            var configRoot = new MilelixDataRoot { Key = "Config", Kind = MilelixDataKind.Roaming, Path = ConfigPath };
            var files = MilelixDataFiles.Scan(new[] { configRoot }, MilelixDataSelection.All, DateTime.UtcNow, Tolerance);
            // Rebases each scanned file from the private "Config" root onto Root. For example, a
            // relative path "sub\a.ini" becomes "config/sub/a.ini" with forward slashes.
            foreach (MilelixDataFile file in files) { file.Root = Root; file.Relative = "config/" + file.Relative.Replace('\\', '/'); }
            // Maps each folder to an archive entry name. ConfigPath itself becomes
            // "Data/Roaming-0/config/" and ConfigPath\x\y becomes "Data/Roaming-0/config/x/y/".
            // The +1 skips the separator after ConfigPath.
            var directories = MilelixOwnedTree.Directories(new[] { configRoot }, Tolerance)
                .Select(p => "Data/Roaming-0/config/" + (p.Length == ConfigPath.Length ? "" : p.Substring(ConfigPath.Length + 1).Replace('\\', '/') + "/")).ToList();
            Receipt = MilelixDataFiles.Backup(files, Path.Combine(folder, "MilelixDesk-Config-Backup.zip"), new[] { Root }, directories, Tolerance);
            // Confirms the folder did not change while the zip was being written.
            RequireUnchangedConfig();
        }
        internal void Verify()
        {
            if (Receipt == null || !Receipt.Verified) throw new IOException("بک‌آپ config تأیید نشده است؛ حذف متوقف شد.");
            MilelixDataFiles.RequirePlainPath(Receipt.Path);
            // Checks the zip again against the recorded file list and directory entries, so a zip
            // altered after Capture is caught before any deletion or restore.
            MilelixDataFiles.VerifyBackup(Receipt.Path, Receipt.Files, Receipt.DirectoryEntries);
        }
        internal void RequireUnchangedConfig()
        {
            Verify();
            // Tolerant mode stops after the archive check, because a rescan that skipped
            // unreadable items could not match the receipt.
            if (Skip != null) return;
            MilelixDataFiles.RequirePlainPath(ConfigPath);
            var configRoot = new MilelixDataRoot { Key = "Config", Path = ConfigPath, Kind = MilelixDataKind.Roaming };
            var current = MilelixDataFiles.Scan(new[] { configRoot }, MilelixDataSelection.All, DateTime.UtcNow);
            // Builds the directory entries exactly as Capture did, so that an unchanged folder
            // gives the same list to compare.
            var directories = MilelixOwnedTree.Directories(new[] { configRoot }).Select(p => "Data/Roaming-0/config/" + (p.Length == ConfigPath.Length ? "" : p.Substring(ConfigPath.Length + 1).Replace('\\', '/') + "/")).ToList();
            // Aborts if the folder's existence flipped, or if the file paths compared as
            // case-insensitive sorted sets differ, or if the directory entry list differs in
            // content or order.
            if (Directory.Exists(ConfigPath) != ConfigExisted
                || !current.Select(f => f.Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(Receipt.Files.Select(f => f.Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
                || !directories.SequenceEqual(Receipt.DirectoryEntries, StringComparer.OrdinalIgnoreCase))
                throw new IOException("پوشه config پس از بک‌آپ تغییر کرده است؛ حذف متوقف شد.");
            // Each recorded file is also checked against its snapshot, so a file whose content
            // changed under the same path still stops the run.
            foreach (MilelixDataFile file in Receipt.Files) MilelixDataFiles.RequireSnapshot(file, true);
        }
        internal void Restore(string folder, Action<string> log)
        {
            Verify();
            // With no original config there is nothing to restore, and whatever defaults the new
            // install created are left in place.
            if (!ConfigExisted) { Restored = true; log("Original config absent; new defaults retained."); return; }
            var plan = new MilelixRestorePlan { Archive = Receipt.Path };
            // The archive hash is taken here, just before restoring, and stored in the plan.
            using (var input = File.OpenRead(Receipt.Path)) plan.ArchiveHash = MilelixDataFiles.Hash(input);
            foreach (MilelixDataFile item in Receipt.Files)
            {
                // Every destination must lie inside ConfigPath; one entry outside aborts the whole
                // restore before anything is written.
                if (!MilelixDataFiles.Inside(item.Path, ConfigPath)) throw new IOException("بازیابی خارج از config متوقف شد.");
                plan.Items.Add(new MilelixRestoreItem { Entry = item.EntryName, Destination = item.Path, Relative = item.Relative, Root = Root, Length = item.Length, Hash = item.Hash });
            }
            // Files are restored first; empty folders recorded in the receipt are recreated
            // afterwards.
            MilelixDataRestore.Restore(plan, new[] { Root }, folder, log, null, true);
            foreach (string entry in Receipt.DirectoryEntries)
            {
                // Strips the fixed prefix, for example "Data/Roaming-0/config/x/" becomes
                // "config/x", which is then joined under Root.Path.
                string relative = entry.Substring("Data/Roaming-0/".Length).TrimEnd('/');
                string directory = Path.Combine(Root.Path, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!string.Equals(directory, ConfigPath, StringComparison.OrdinalIgnoreCase) && !MilelixDataFiles.Inside(directory, ConfigPath)) throw new IOException("مسیر پوشه بازیابی خارج از config است.");
                // In tolerant mode an IO or access error on one folder is counted and reported and
                // the loop moves on; any other exception type still propagates.
                if (Skip != null) { try { MilelixDataFiles.RequirePlainPath(directory); Directory.CreateDirectory(directory); }
                    catch (Exception ex) { if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw; Skipping("Folder not restored: " + directory + " | " + ex.Message); } continue; }
                MilelixDataFiles.RequirePlainPath(directory);
                Directory.CreateDirectory(directory);
            }
            // Rehashes every restored file against the receipt; one mismatch throws and leaves
            // Restored false.
            foreach (MilelixDataFile item in Receipt.Files)
                using (FileStream input = File.OpenRead(item.Path)) if (MilelixDataFiles.Hash(input) != item.Hash) throw new IOException("بازیابی config تأیید نشد.");
            Restored = true;
            log("Original config restored and verified; files=" + Receipt.Files.Count);
        }
    }

    // A deletion snapshot of the prior MilelixDesk-owned folders.
    internal sealed class MilelixOwnedTree
    {
        readonly List<MilelixDataRoot> roots;
        /// <summary>
        /// Cleaned root paths captured at construction. RequireRoots compares each root's current
        /// path against these to catch a root being altered later.
        /// </summary>
        readonly List<string> expected;
        /// <summary>
        /// Filled by Snapshot. Delete compares fresh scans against these and throws if they are
        /// still null.
        /// </summary>
        List<MilelixDataFile> files;
        List<string> directories;
        internal bool Changed;
        internal int RemovedFiles, RemovedFolders;
        internal MilelixOwnedTree(IEnumerable<MilelixDataRoot> targets)
        {
            roots = targets.ToList();
            expected = roots.Select(r => MilelixDataFiles.CleanPath(r.Path)).ToList();
            RequireRoots();
        }
        void RequireRoots()
        {
            for (int i = 0; i < roots.Count; i++)
            {
                // Rejects a root whose cleaned path no longer matches the captured one, or one
                // that equals its volume root with trailing separators trimmed.
                if (!string.Equals(MilelixDataFiles.CleanPath(roots[i].Path), expected[i], StringComparison.OrdinalIgnoreCase)
                    || string.Equals(expected[i], Path.GetPathRoot(expected[i]).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("هدف حذف پس از تأیید تغییر کرده است.");
                MilelixDataFiles.RequirePlainPath(expected[i]);
                if (File.Exists(expected[i])) throw new IOException("هدف حذف پوشه نیست: " + expected[i]);
                // Refuses to run when the executing assembly lies under a root that is about to be
                // deleted.
                if (MilelixDataFiles.Inside(System.Reflection.Assembly.GetExecutingAssembly().Location, expected[i]))
                    throw new IOException("عیب‌یاب را بیرون از پوشه درسان‌دسک اجرا کنید.");
            }
            // Rejects duplicate roots and any root nested inside another, compared
            // case-insensitively.
            if (expected.Distinct(StringComparer.OrdinalIgnoreCase).Count() != expected.Count
                || expected.Any(p => expected.Any(q => !string.Equals(p, q, StringComparison.OrdinalIgnoreCase) && MilelixDataFiles.Inside(p, q))))
                throw new IOException("پوشه‌های حذف هم‌پوشانی دارند.");
        }
        internal static List<string> Directories(IEnumerable<MilelixDataRoot> targets) { return Directories(targets, null); }
        internal static List<string> Directories(IEnumerable<MilelixDataRoot> targets, Action<string> skip)
        {
            // With a skip callback the tolerant walk is used; otherwise any error, or a folder
            // escaping its root, throws.
            if (skip != null) return TolerantDirectories(targets, skip);
            var directories = new List<string>();
            foreach (MilelixDataRoot target in targets)
            {
                MilelixDataFiles.RequirePlainPath(target.Path);
                if (!Directory.Exists(target.Path)) continue;
                // Iterative depth-first walk using an explicit stack; each visited folder is
                // path-checked and must be the root or inside it.
                var pending = new Stack<string>(); pending.Push(target.Path);
                while (pending.Count > 0)
                {
                    string directory = pending.Pop();
                    MilelixDataFiles.RequirePlainPath(directory);
                    if (!string.Equals(directory, target.Path, StringComparison.OrdinalIgnoreCase) && !MilelixDataFiles.Inside(directory, target.Path)) throw new IOException("پوشه خارج از محدوده حذف است.");
                    directories.Add(directory);
                    // More than 100000 folders aborts the strict walk.
                    if (directories.Count > 100000) throw new IOException("تعداد پوشه‌ها بیش از ظرفیت عملیات است.");
                    foreach (string child in Directory.EnumerateDirectories(directory)) pending.Push(child);
                }
            }
            // Sorted case-insensitively so that snapshots taken at different times compare with
            // SequenceEqual.
            return directories.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
        // In tolerant mode a locked or protected entry is REPORTED instead of aborting
        // the whole scan. Linked folders are still never followed.
        static List<string> TolerantDirectories(IEnumerable<MilelixDataRoot> targets, Action<string> skip)
        {
            var directories = new List<string>();
            foreach (MilelixDataRoot target in targets)
            {
                MilelixDataFiles.RequirePlainPath(target.Path);
                if (!Directory.Exists(target.Path)) continue;
                var pending = new Stack<string>(); pending.Push(target.Path);
                // Unlike the strict walk, reaching 100000 folders here just stops the walk without
                // an error.
                while (pending.Count > 0 && directories.Count < 100000)
                {
                    string directory = pending.Pop();
                    directories.Add(directory);
                    string[] children;
                    try { children = Directory.EnumerateDirectories(directory).ToArray(); }
                    catch (Exception ex) { if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw; skip("Folder skipped (cannot be listed): " + directory + " | " + ex.Message); continue; }
                    foreach (string child in children)
                    {
                        // Children that are not inside the root are dropped silently rather than
                        // throwing.
                        if (!MilelixDataFiles.Inside(child, target.Path)) continue;
                        bool link;
                        try { link = MilelixDataFiles.IsLink(child); }
                        catch (Exception ex) { if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw; skip("Folder skipped: " + child + " | " + ex.Message); continue; }
                        if (link) { skip("Linked folder skipped (not followed): " + child); continue; }
                        pending.Push(child);
                    }
                }
            }
            return directories.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
        internal void Snapshot()
        {
            RequireRoots();
            // Always strict: Snapshot passes no skip callback, so any unreadable entry aborts the
            // snapshot.
            directories = Directories(roots);
            files = MilelixDataFiles.Scan(roots, MilelixDataSelection.All, DateTime.UtcNow);
            foreach (MilelixDataFile file in files)
            { using (var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read)) file.Hash = MilelixDataFiles.Hash(stream); MilelixDataFiles.RequireSnapshot(file, true); }
        }
        internal void Delete(MilelixConfigBackup config, Action<string> log)
        {
            RequireRoots(); config.Verify();
            // The config zip must not be inside any folder being deleted, or the deletion would
            // destroy the only copy.
            if (roots.Any(r => MilelixDataFiles.Inside(config.Receipt.Path, r.Path))) throw new IOException("بک‌آپ config داخل یکی از پوشه‌های حذف است؛ عملیات متوقف شد.");
            if (files == null || directories == null) throw new IOException("پوشه‌ها برای حذف بررسی نشده‌اند.");
            var current = MilelixDataFiles.Scan(roots, MilelixDataSelection.All, DateTime.UtcNow);
            // Both the file and folder listings must match the snapshot exactly; any new, missing
            // or reordered entry stops the run before anything is deleted.
            if (!current.Select(f => f.Path).SequenceEqual(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase)
                || !Directories(roots).SequenceEqual(directories, StringComparer.OrdinalIgnoreCase))
                throw new IOException("پوشه‌ها پس از بررسی تغییر کرده‌اند؛ پاک‌سازی متوقف شد.");
            foreach (MilelixDataFile file in files) MilelixDataFiles.RequireSnapshot(file, true);
            // Roots and each file's snapshot are rechecked right before that file is deleted. The
            // read-only attribute is cleared so File.Delete can remove it.
            foreach (MilelixDataFile file in files)
            {
                RequireRoots(); MilelixDataFiles.RequireSnapshot(file, true);
                log("Delete approved previous MilelixDesk data (config-only backup): " + file.Path);
                FileAttributes attributes = File.GetAttributes(file.Path);
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(file.Path, attributes & ~FileAttributes.ReadOnly);
                File.Delete(file.Path);
                Changed = true; RemovedFiles++; log("Deleted: " + file.Path);
            }
            // Longest paths go first so children are removed before their parents, for example
            // "A\B\C" before "A\B". The delete is non-recursive, and a folder that has gained any
            // entry aborts the run.
            foreach (string directory in directories.OrderByDescending(p => p.Length))
            {
                RequireRoots(); MilelixDataFiles.RequirePlainPath(directory);
                if (Directory.EnumerateFileSystemEntries(directory).Any()) throw new IOException("داده تازه در پوشه ایجاد شده است؛ حذف متوقف شد: " + directory);
                log("Delete approved empty MilelixDesk folder: " + directory);
                FileAttributes attributes = File.GetAttributes(directory);
                if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(directory, attributes & ~FileAttributes.ReadOnly);
                Directory.Delete(directory, false);
                Changed = true; RemovedFolders++; log("Deleted directory: " + directory);
            }
            // A final check that no root folder survived the deletion.
            RequireAbsent();
        }
        internal void RequireAbsent()
        { RequireRoots(); if (roots.Any(r => Directory.Exists(r.Path))) throw new IOException("بخشی از پوشه‌های نسخه قبلی باقی مانده است؛ نصب شروع نمی‌شود."); }
    }

    // Orchestrates the retained config, scanned roots, and deletion snapshot.
    internal sealed class MilelixCleanInstall
    {
        internal readonly List<MilelixDataRoot> Roots;
        internal readonly string Folder;
        internal readonly MilelixConfigBackup Config;
        internal MilelixOwnedTree Tree;
        readonly Action<string> log;
        /// <summary>
        /// True once the tree has deleted at least one file or folder.
        /// </summary>
        internal bool Changed { get { return Tree != null && Tree.Changed; } }
        internal MilelixCleanInstall(IList<MilelixInstallationInfo> installed, Action<string> log)
        {
            Roots = RemovalRoots(installed);
            // Single throws unless exactly one root has the key "Roaming-0".
            Config = new MilelixConfigBackup(Roots.Single(r => r.Key == "Roaming-0"));
            Folder = MilelixDataFiles.NewPrivateFolder("CleanInstallConfig", null);
            this.log = log;
            // The tree constructor validates the roots at once, so overlapping roots or a root
            // that is a plain file stop construction.
            Tree = new MilelixOwnedTree(Roots);
        }
        // Clean install is an authorized version replacement. Remove only prior
        // MilelixDesk-owned installation, user, system, and program-profile roots.
        internal static List<MilelixDataRoot> RemovalRoots(IList<MilelixInstallationInfo> installed)
        {
            List<MilelixDataRoot> roots = MilelixDataFiles.Roots();
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The four service-profile MilelixDesk folders are added only when the Windows folder
            // path is known; they are keyed ServiceProfile-0 to ServiceProfile-3.
            if (!string.IsNullOrWhiteSpace(windows))
            {
                string[] serviceProfiles = new[] {
				Path.Combine(windows, "ServiceProfiles", "LocalService", "AppData", "Roaming"),
				Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Roaming"),
				Path.Combine(windows, "System32", "config", "systemprofile", "AppData", "Roaming"),
				Path.Combine(windows, "SysWOW64", "config", "systemprofile", "AppData", "Roaming") };
                for (int index = 0; index < serviceProfiles.Length; index++)
                    roots.Add(new MilelixDataRoot { Key = "ServiceProfile-" + index, Kind = MilelixDataKind.Shared, Path = Path.Combine(serviceProfiles[index], "MilelixDesk") });
            }
            foreach (MilelixInstallationInfo item in installed)
            {
                if (string.IsNullOrWhiteSpace(item.InstallLocation)) continue;
                // Environment variables are expanded and the path cleaned; a location already
                // present, compared case-insensitively, is skipped.
                string path = MilelixDataFiles.CleanPath(Environment.ExpandEnvironmentVariables(item.InstallLocation));
                // Key case-insensitively: the filesystem is case-insensitive, so a
                // differently-cased custom InstallLocation must not be added twice.
                if (roots.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
                // A custom install folder is accepted only if its own name matches the product
                // name, optionally followed by a version such as "MilelixDesk 1.2". Any other
                // name stops the run.
                if (!IsProductName(Path.GetFileName(path))) throw new IOException("مسیر نصب اختصاصی درسان‌دسک قابل تأیید نیست: " + path);
                MilelixDataFiles.RequirePlainPath(path);
                // The key number is the root count at the time of adding, so keys stay unique
                // within this list.
                roots.Add(new MilelixDataRoot { Key = "CustomInstall-" + roots.Count, Path = path, Kind = MilelixDataKind.Install });
            }
            return roots;
        }
        internal static bool IsProductName(string name)
        {
            // Matches the whole name: the product name in either script, with optional spaces,
            // underscores or hyphens between its parts (or a zero-width non-joiner in the Persian
            // form). An optional version may follow: whitespace, an optional "version", then
            // digits and dots. "MilelixDesk 1.2" and "milelix_desk version 2" match;
            // "MilelixDesk-old" does not. Null is treated as an empty name, which does not match.
            return System.Text.RegularExpressions.Regex.IsMatch(name ?? "", @"\A(?:milelix[\s_-]*desk|درسان[\u200C\s_-]*دسک)(?:\s+(?:version\s+)?[0-9.]+)?\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        internal void Prepare()
        {
            MilelixDataServicePause.RequireNoRunningMilelix();
            // The config is checked once more after the tree snapshot, because that snapshot reads
            // and hashes config files too.
            Config.Capture(Folder); Tree.Snapshot(); Config.RequireUnchangedConfig();
            log("Config-only backup verified before uninstall: " + Config.Receipt.Path + "; ConfigExisted=" + Config.ConfigExisted);
            foreach (MilelixDataRoot root in Roots) log("Confirmed previous-version removal root: " + root.Path);
        }
        internal void Apply()
        { MilelixDataServicePause.RequireNoRunningMilelix(); Config.Verify(); Tree.Snapshot(); Tree.Delete(Config, log); }
        internal void Restore()
        { MilelixDataServicePause.RequireNoRunningMilelix(); Config.Restore(Folder, log); }
    }

    // Provider-free codec guidance based on the endpoint answers.
    internal sealed class MilelixCodecAdvice
    {
        /// <summary>
        /// Plain fields set by the caller; Text only formats them.
        /// </summary>
        internal string Codec, Reason, Alternative, Quality, Extra;
        internal int Fps;
        internal string Text()
        {
            // One quality value is replaced by a longer label before the menu lookup; any other
            // value is passed through unchanged.
            string quality = Quality == "متعادل" ? "کیفیت تصویر متعادل" : Quality;
            // The hardware-codec instruction is added only when Codec is "H264" or "H265"; the
            // remaining lines are fixed text around the menu paths and the guide button reference.
            return "پیشنهاد اولیه: " + Codec + "\r\n" + Reason + "\r\n\r\nمسیر تنظیم: " + MilelixDeskMenus.Codec(Codec) +
                   "\r\nتنظیم شروع آزمایش: " + MilelixDeskMenus.Quality(quality) + "، FPS " + Fps + ".\r\nگزینهٔ جایگزین: " + Alternative + "\r\n\r\n" + Extra + "\r\n\r\n" +
                   (Codec == "H264" || Codec == "H265" ? "تنظیمات ← «عمومی» ← «کدک سخت‌افزاری» ← «فعال‌سازی کدک سخت‌افزاری» روشن باشد؛ در رایانهٔ طرف مقابل هم.\r\n" : "") +
                   MilelixDeskMenus.Monitor(Codec) + "\r\n" +
                   "«رنگ واقعی (4:4:4)» را خاموش نگه دارید؛ فقط برای کار دقیق با متن و اینترنت خوب روشن کنید، چون مصرف اینترنت و پردازنده را زیاد می‌کند.\r\n" +
                   "اگر تصویر سیاه است یا پرش دارد، اول در رایانهٔ میزبان «تصویربرداری از صفحه نمایش با استفاده از DirectX» و در رایانهٔ شما «شتاب‌دهی گرافیکی تصویر» را خاموش و آزمایش کنید.\r\n" +
                   "کدک‌های VP9 و AV1 پردازنده را زیاد درگیر می‌کنند؛ فقط وقتی پردازندهٔ هر دو طرف قوی است امتحان کنید.\r\n\r\n" +
                   "هر بار فقط یک تنظیم را عوض کنید و حدود یک دقیقه مقایسه کنید؛ اگر بهتر نشد، تنظیم قبلی را برگردانید. این پیشنهاد بر اساس پاسخ‌های شماست؛ سرعت اینترنت یا پشتیبانی واقعی کدک اندازه‌گیری نشده است. برای اندازه‌گیری خودکار، " + MilelixButtonNumbers.Ref(MilelixButtonId.CodecGuide) + " را بزنید.";
        }
    }
}
