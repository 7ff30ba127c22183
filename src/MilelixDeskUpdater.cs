/*
 * Runs the troubleshooter's reinstall, update and ID reset. Execute refuses a plan that would
 * leave copies it cannot remove; otherwise it wraps NativeInstallSteps in UpdaterSteps, lets
 * UnifiedInstall.Run drive them, and copies into the result what the wrapper recorded: download,
 * config backup, removal and data clearing. InspectPackage reads the product name and version from
 * the package itself (the MSI Property table through msi.dll, or the .exe version resource), then
 * checks its Authenticode signature through WinVerifyTrust. UpdaterSteps reports a stage name
 * before forwarding each step to Inner; for an ID reset, BackupConfig builds the
 * MilelixCleanInstall that Uninstall applies after removal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // The troubleshooter's reinstall, update and ID reset: the single install sequence
    // (UnifiedInstall.Run over NativeInstallSteps), and what only this caller knows around it.
    internal static partial class MilelixDeskUpdater
    {
        internal static MilelixUpdateResult Execute(MilelixUpdatePlan plan, Action<int, string> progress, Func<RegistryCleanupScan, bool> confirmRegistryCleanup, Func<List<RunningMilelixProcess>, bool> confirmClose, Action<string> stage)
        {
            // Entries that cannot be removed safely would stay beside the new version; only a plan
            // made for that (the manual reinstall) may go on with them.
            if (plan.UnresolvedInstallations.Count > 0 && !plan.AllowInstallWithoutUninstall)
            {
                // Nothing has run yet, but the counts and the reset flag are still filled so the
                // caller can report what the plan asked for.
                MilelixUpdateResult refused = new MilelixUpdateResult { ExpectedUninstallCount = plan.OldInstallations.Count, RandomIdResetRequested = plan.ResetRandomId, FailureStage = UnifiedInstall.StageUninstall };
                refused.FailureReason = "این نصب‌ها را نمی‌توان به‌طور امن حذف کرد: " + string.Join("، ", plan.UnresolvedInstallations.Select(i => i.DisplayText).ToArray()) + ". ابتدا آن‌ها را از برنامه‌های ویندوز حذف کنید یا «نصب مجدد» را بزنید.";
                refused.Message = "نصب درسان‌دسک انجام نشد (مرحله: " + refused.FailureStage + ").\r\n" + refused.FailureReason;
                return refused;
            }
            UpdaterSteps steps = new UpdaterSteps(plan, progress, stage);
            // The wrapper, not the sequence, records which stages were reached; those flags are
            // read back below.
            MilelixUpdateResult result = UnifiedInstall.Run(steps);
            InstallerAcquisition acquisition = steps.Inner.Acquisition;
            // One log in time order: the sequence's lines and the steps' own.
            List<string> merged = result.LogLines.Concat(steps.Lines).OrderBy(line => line.Substring(0, Math.Max(0, line.IndexOf(" | ", StringComparison.Ordinal))), StringComparer.Ordinal).ToList();
            // Lines are sorted on the text before the first " | ", the round-trip timestamp Note
            // writes; equal keys keep their order because OrderBy is stable, and a line without "
            // | " gets an empty key and sorts first.
            result.LogLines.Clear(); result.LogLines.AddRange(merged);
            result.ExpectedUninstallCount = plan.OldInstallations.Count;
            result.RandomIdResetRequested = plan.ResetRandomId;
            result.InstallerPath = steps.InstallerPath;
            // The reported log is the MSI log from the sequence, not steps.LogPath.
            result.LogPath = result.MsiLogPath;
            // Without an acquisition record the reuse and cache fields keep their defaults.
            if (acquisition != null && acquisition.Record != null)
            {
                result.InstallerReused = acquisition.Reused;
                result.InstallerCachePath = acquisition.CachePath;
                // Builds "final=<address>; bytes=<length>; sha256=<hash>", with a reuse note
                // appended only when the cached copy was used.
                result.InstallerServerValidation = "final=" + acquisition.Record.FinalAddress + "; bytes=" + acquisition.Record.Length + "; sha256=" + acquisition.Record.Sha256 + (acquisition.Reused ? "; not modified since saved" : "");
            }
            result.UninstallStarted = steps.UninstallStarted;
            result.UninstallPerformed = steps.UninstallPerformed;
            result.ConfigBackupVerified = steps.ConfigBackedUp;
            // True only when both the backup and the restore step completed.
            result.ConfigRestored = steps.ConfigRestored;
            if (steps.Clean != null)
            {
                result.DataBackupDirectory = steps.Clean.Folder;
                // Both flags come from the same Changed value and are set only when an ID reset
                // created Clean.
                result.RandomIdDataChanged = result.PreviousDataRemoved = steps.Clean.Changed;
            }
            // Guidance is looked up from the installer exit code only on failure.
            if (!result.Success) result.FailureGuidance = MilelixMsiLogging.FailureGuidance(result.InstallerExitCode);
            return result;
        }

        // An earlier remove-then-install stopped between the config backup and its restore: the
        // pending handoff for this account is still there. A download that stopped half way leaves
        // nothing to finish on this machine, so it does not count.
        internal static bool HasPendingReinstall(string cacheRoot, bool is64Bit)
        {
            // Any read or parse failure counts as no pending reinstall, so a damaged handoff never
            // blocks the caller.
            try
            {
                if (!File.Exists(MilelixConfigHandoff.PendingPath)) return false;
                // Single throws InvalidOperationException when no root, or more than one, has this
                // key; the catch below turns that into false.
                MilelixDataRoot root = MilelixDataFiles.Roots().Single(r => r.Key == "Roaming-0");
                // The current account's SID is passed, so the handoff is judged for this user
                // only.
                return MilelixConfigHandoff.Load(root, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid()) != null;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Xml.XmlException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Windows Installer exit codes become Persian sentences; any other code, e.g. 1601, falls
        /// to the default sentence that names the code.
        /// </summary>
        internal static string InstallFailedMessage(int exitCode, string installerPath, string logPath)
        {
            string reason;
            switch (exitCode)
            {
                case 1602: reason = "نصب در میانهٔ کار لغو شد."; break;
                case 1603: reason = "نصب‌کننده با خطای عمومی ۱۶۰۳ متوقف شد."; break;
                case 1618: reason = "نصب دیگری در ویندوز در جریان است؛ پس از پایان آن دوباره تلاش کنید."; break;
                case 1619: case 1620: reason = "فایل نصب باز نشد؛ ممکن است ناقص باشد یا برنامهٔ امنیتی جلوی آن را گرفته باشد."; break;
                case 1625: reason = "سیاست‌های ویندوز (Group Policy) اجازهٔ این نصب را نمی‌دهد."; break;
                case 1633: reason = "این فایل نصب برای معماری این ویندوز نیست."; break;
                case 1638: reason = "نسخهٔ دیگری از درسان‌دسک نصب است؛ ابتدا آن را از برنامه‌های ویندوز حذف کنید."; break;
                case 1639: reason = "پارامترهای نصب پذیرفته نشد."; break;
                default: reason = "نصب‌کننده با کد " + exitCode + " پایان یافت."; break;
            }
            // The message ends with the installer path and the log description, so the user can
            // find both files.
            return "نصب نسخهٔ جدید انجام نشد (کد " + exitCode + "): " + reason + "\r\nفایل نصب: " + installerPath + MilelixMsiLogging.LogDescription(logPath);
        }

        // Product name and version from the package itself (the MSI Property table, or the .exe
        // version resource), then its Authenticode signature.
        internal static MilelixPackageInfo InspectPackage(string path, bool exe, Version minimum, bool requireAuthenticode)
        {
            // Checks run in a fixed order (version, product name, minimum version, signature) and
            // each failure throws InvalidDataException.
            MilelixPackageInfo info = new MilelixPackageInfo();
            if (exe)
            {
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                info.ProductName = version.ProductName;
                // ProductVersion is preferred; FileVersion is used only when it is blank.
                info.VersionText = string.IsNullOrWhiteSpace(version.ProductVersion) ? version.FileVersion : version.ProductVersion;
            }
            else
            {
                Dictionary<string, string> properties = MsiProperties(path);
                string value;
                // A missing property stays null, which then fails the version parse below.
                info.ProductName = properties.TryGetValue("ProductName", out value) ? value : null;
                info.VersionText = properties.TryGetValue("ProductVersion", out value) ? value : null;
            }
            Version parsed;
            // The version is parsed before the name is checked, so a package with neither reports
            // the version failure.
            if (!DiagnosticEngine.TryParseMilelixVersion(info.VersionText, out parsed)) throw new InvalidDataException("نسخهٔ فایل نصب خوانده نشد.");
            info.Version = parsed;
            if (!MilelixCleanInstall.IsProductName(info.ProductName)) throw new InvalidDataException("فایل نصب متعلق به درسان‌دسک نیست: " + info.ProductName);
            // A null minimum skips this check; an equal version passes because CompareTo returns
            // 0.
            if (minimum != null && parsed.CompareTo(minimum) < 0) throw new InvalidDataException("نسخهٔ فایل نصب (" + info.VersionText + ") از حداقل نسخهٔ لازم " + minimum + " قدیمی‌تر است.");
            Signature(path, info);
            // Without requireAuthenticode the status is still recorded for display; off Windows it
            // is NotChecked, so a required signature always fails there.
            if (requireAuthenticode && info.SignatureStatus != "Valid") throw new InvalidDataException("امضای دیجیتال فایل نصب معتبر نیست (" + info.SignatureStatus + ").");
            return info;
        }

        private static void Signature(string path, MilelixPackageInfo info)
        {
            // Authenticode is a Windows check; elsewhere the package stays unverified.
            if (Path.DirectorySeparatorChar != '\\') { info.SignatureStatus = "NotChecked"; return; }
            // Verify returns 0 for a trusted signature and an HRESULT otherwise.
            int status = Verify(path);
            // 0x800B0100 is TRUST_E_NOSIGNATURE and 0x80096010 is TRUST_E_BAD_DIGEST; any other
            // code is shown as eight hex digits, negative values in two's complement.
            info.SignatureStatus = status == 0 ? "Valid" : status == unchecked((int)0x800B0100) ? "NotSigned" : status == unchecked((int)0x80096010) ? "HashMismatch" : "NotTrusted (0x" + status.ToString("X8") + ")";
            // A file without a readable signer certificate gives CryptographicException, which
            // leaves Signer empty.
            try
            {
                string subject = X509Certificate.CreateFromSignedFile(path).Subject;
                // Takes the CN value, quoted (commas allowed) or up to the next comma: "CN=Name,
                // O=Org" gives Name; with no CN the whole subject is kept.
                Match name = Regex.Match(subject, @"(?:^|,\s*)CN=(""[^""]*""|[^,]*)");
                info.Signer = name.Success ? name.Groups[1].Value.Trim('"') : subject;
            }
            catch (System.Security.Cryptography.CryptographicException) { info.Signer = ""; }
        }

        private static Dictionary<string, string> MsiProperties(string path)
        {
            // msi.dll is a Windows library; elsewhere the package is refused with a sentence of its own.
            if (Path.DirectorySeparatorChar != '\\') throw new PlatformNotSupportedException("خواندن مشخصات فایل MSI فقط در ویندوز انجام می‌شود.");
            // MSI property names are case-sensitive, hence the ordinal comparer.
            Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.Ordinal);
            IntPtr database, view = IntPtr.Zero;
            // A persist value of zero is MSIDBOPEN_READONLY, so the package is only read.
            uint error = MsiOpenDatabaseW(path, IntPtr.Zero, out database);
            if (error != 0) throw new InvalidDataException("فایل MSI باز نشد (خطای " + error + ").");
            try
            {
                // The first failing call's code is reported; if opening the view fails, view stays
                // zero and the finally block skips it.
                if ((error = MsiDatabaseOpenViewW(database, "SELECT `Property`, `Value` FROM `Property`", out view)) != 0 || (error = MsiViewExecute(view, IntPtr.Zero)) != 0)
                    throw new InvalidDataException("جدول Property فایل MSI خوانده نشد (خطای " + error + ").");
                IntPtr record;
                // The loop ends on any nonzero fetch result, normally ERROR_NO_MORE_ITEMS after
                // the last row.
                while (MsiViewFetch(view, out record) == 0)
                {
                    // A property listed twice keeps its last value.
                    try { properties[RecordString(record, 1)] = RecordString(record, 2); }
                    finally { MsiCloseHandle(record); }
                }
            }
            finally
            {
                // The view handle is closed before the database that owns it.
                if (view != IntPtr.Zero) MsiCloseHandle(view);
                MsiCloseHandle(database);
            }
            return properties;
        }

        private static string RecordString(IntPtr record, uint field)
        {
            uint size = 256;
            StringBuilder value = new StringBuilder((int)size);
            // For a 300-character value the first call returns 234 and sets size to 300; the retry
            // allocates 301 for the terminating null.
            uint error = MsiRecordGetStringW(record, field, value, ref size);
            // 234 (ERROR_MORE_DATA): size now holds the length without the terminating null.
            if (error == 234) { size++; value = new StringBuilder((int)size); error = MsiRecordGetStringW(record, field, value, ref size); }
            if (error != 0) throw new InvalidDataException("مقدار جدول Property فایل MSI خوانده نشد.");
            return value.ToString();
        }

        /// <summary>
        /// INVALID_HANDLE_VALUE as the window and WINTRUST_ACTION_GENERIC_VERIFY_V2 as the action
        /// ask for a plain Authenticode check without a window.
        /// </summary>
        private static int Verify(string path)
        {
            WinTrustFileInfo file = new WinTrustFileInfo { FilePath = path };
            // The file info goes to unmanaged memory because WinTrustData holds only a pointer to
            // it; DestroyStructure frees the marshalled path string before the block itself is
            // freed.
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(file, pointer, false);
                WinTrustData data = new WinTrustData { FileInfo = pointer };
                return WinVerifyTrust(new IntPtr(-1), new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), data);
            }
            finally { Marshal.DestroyStructure(pointer, typeof(WinTrustFileInfo)); Marshal.FreeHGlobal(pointer); }
        }

        /// <summary>
        /// Mirrors WINTRUST_FILE_INFO field for field; the order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class WinTrustFileInfo
        {
            /// <summary>
            /// The API reads cbStruct, so each instance carries its own marshalled size.
            /// </summary>
            public int Size = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string FilePath;
            public IntPtr File = IntPtr.Zero, KnownSubject = IntPtr.Zero;
        }

        // No UI (2), no revocation check (0), a file (1), no state kept (0).
        [StructLayout(LayoutKind.Sequential)]
        private sealed class WinTrustData
        {
            /// <summary>
            /// As in WinTrustFileInfo, cbStruct is the marshalled size of this WINTRUST_DATA
            /// layout.
            /// </summary>
            public int Size = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData = IntPtr.Zero, SipClientData = IntPtr.Zero;
            public int UiChoice = 2, RevocationChecks = 0, UnionChoice = 1;
            public IntPtr FileInfo;
            public int StateAction = 0;
            public IntPtr StateData = IntPtr.Zero, UrlReference = IntPtr.Zero;
            public int ProviderFlags = 0, UiContext = 0;
        }

        /// <summary>
        /// LPStruct passes the action GUID by pointer, as WinVerifyTrust expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WinTrustData data);
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiOpenDatabaseW(string path, IntPtr persist, out IntPtr database);
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiDatabaseOpenViewW(IntPtr database, string query, out IntPtr view);
        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern uint MsiViewExecute(IntPtr view, IntPtr record);
        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiRecordGetStringW(IntPtr record, uint field, StringBuilder value, ref uint size);
        [DllImport("msi.dll", ExactSpelling = true)]
        private static extern uint MsiCloseHandle(IntPtr handle);

        // NativeInstallSteps as the troubleshooter runs it: each step names its stage to the
        // window, the service identity is kept over a normal reinstall, and an ID reset clears the
        // previous data roots (config-only backup first) once the old version is removed.
        private sealed class UpdaterSteps : IInstallSteps
        {
            /// <summary>
            /// Does all the real work; this wrapper only adds stage names and flags.
            /// </summary>
            internal readonly NativeInstallSteps Inner;
            /// <summary>
            /// Null unless BackupConfig ran for an ID reset.
            /// </summary>
            internal MilelixCleanInstall Clean;
            /// <summary>
            /// Set as steps pass, so Execute can report how far the sequence got.
            /// </summary>
            internal bool UninstallStarted, UninstallPerformed, ConfigBackedUp, ConfigRestored;
            private readonly MilelixUpdatePlan plan;
            private readonly Action<string> stage;
            // What the steps themselves log, stamped like the sequence's own lines.
            internal readonly List<string> Lines = new List<string>();

            internal UpdaterSteps(MilelixUpdatePlan plan, Action<int, string> progress, Action<string> stage)
            {
                this.plan = plan;
                this.stage = stage ?? delegate { };
                // Note is handed over as the log callback, so the inner steps' lines also land in
                // Lines.
                Inner = new NativeInstallSteps(plan, progress, Note);
            }

            /// <summary>
            /// The "o" stamp is fixed-width, so sorting it as plain text in Execute gives time
            /// order.
            /// </summary>
            private void Note(string text) { lock (Lines) Lines.Add(DateTime.Now.ToString("o") + " | " + text); }

            /// <summary>
            /// A failing window callback is swallowed so the display never stops an install.
            /// </summary>
            private void Stage(string name) { try { stage(name); } catch (Exception) { } }

            public bool HadPreviousInstall { get { return Inner.HadPreviousInstall; } }
            public bool RemoveBeforeInstall { get { return Inner.RemoveBeforeInstall; } }
            public string InstallerPath { get { return Inner.InstallerPath; } }
            public string LogPath { get { return Inner.LogPath; } }
            /// <summary>
            /// Text given here is dropped; only lines written through Note reach Lines.
            /// </summary>
            public void Log(string text) { }
            public void Progress(int percent, string text) { Inner.Progress(percent, text); }
            public void Pause(int milliseconds) { Inner.Pause(milliseconds); }
            public void Prepare() { Stage("آماده‌سازی نصب"); Inner.Prepare(); }
            public void Acquire() { Stage("دریافت فایل نصب"); Inner.Acquire(); }
            public MilelixPackageInfo Inspect() { Stage("کنترل فایل نصب"); return Inner.Inspect(); }
            public void SaveCache() { Stage(UnifiedInstall.StageCache); Inner.SaveCache(); }
            public void StopRunning() { Stage(UnifiedInstall.StageStop); Inner.StopRunning(); }

            public void BackupConfig()
            {
                Stage(UnifiedInstall.StageBackup);
                Inner.BackupConfig();
                ConfigBackedUp = true;
                // The flag chooses between clearing the old data (a new ID) and carrying the
                // service identity over.
                if (plan.ResetRandomId)
                {
                    // The ID lives in the data roots that are about to be cleared; only the user's
                    // config is kept.
                    Clean = new MilelixCleanInstall(plan.OldInstallations.Concat(plan.UnresolvedInstallations).ToList(), Note);
                    // Unresolved copies are included so their data roots are cleared too; Prepare
                    // makes the config-only backup before anything is removed.
                    Clean.Prepare();
                }
                else
                {
                    // The new version keeps this computer's ID: RestoreConfig puts it back.
                    MilelixServiceIdentity.Capture(MilelixServiceIdentity.ServiceConfigFiles(), MilelixDataFiles.NewPrivateFolder("ServiceIdentity"), MilelixServiceIdentity.PendingMarker, Note);
                }
            }

            public bool Uninstall()
            {
                Stage(UnifiedInstall.StageUninstall);
                // Set before the removal runs, so if Inner.Uninstall throws, Started is true while
                // Performed stays false.
                UninstallStarted = plan.OldInstallations.Count > 0;
                bool restart = Inner.Uninstall();
                // Reached only when Inner.Uninstall returns; with no old installations both flags
                // stay false.
                UninstallPerformed = UninstallStarted;
                // The data roots are cleared only after a complete removal, never under a running copy.
                if (Clean != null) Clean.Apply();
                // The inner restart flag is passed through unchanged.
                return restart;
            }

            public int RunInstaller(int attempt) { Stage("نصب نسخه جدید"); return Inner.RunInstaller(attempt); }
            /// <summary>
            /// If no backup was taken, ConfigRestored stays false even after this step.
            /// </summary>
            public void RestoreConfig() { Stage(UnifiedInstall.StageRestore); Inner.RestoreConfig(); ConfigRestored = ConfigBackedUp; }
            public void EnsureService() { Stage(UnifiedInstall.StageService); Inner.EnsureService(); }
            /// <summary>
            /// Cleanup gets the sequence's own view of whether the installer started and succeeded.
            /// </summary>
            public void Cleanup(bool installStarted, bool succeeded) { Stage(UnifiedInstall.StageCleanup); Inner.Cleanup(installStarted, succeeded); }
        }
    }
}
