/*
 * Detects and turns off the voice-call echo-suppression option in the app's configuration files.
 * Detect and Fix both skip versions below MinimumApp, read every copy through IEchoOps with the
 * machine key, and leave things alone when any readable copy says Y. Fix, when elevated, first
 * asks the program to write N via --option, retrying as SYSTEM through a one-off scheduled task
 * when privileges are required, then polls the files; copies still without an explicit value are
 * backed up and rewritten with N. NativeEchoOps supplies the real file, process and identity
 * operations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Diagnostics;

namespace PrilaVia
{
    static class MilelixEchoOption
    {
        internal static readonly Version MinimumApp = new Version(10, 9, 9, 204);
        internal const string Stage = "کاهش پژواک صدا";
        internal const string Option = "voice-call-echo-suppression";
        internal const string FixedMessage = "کاهش پژواک صدا خاموش شد؛ کیفیت صدای تماس بهتر می‌شود.";
        /// <summary>
        /// Produces "--option voice-call-echo-suppression N", used for both the elevated and the
        /// SYSTEM run.
        /// </summary>
        internal static string WriteArguments { get { return "--option " + Option + " N"; } }

        internal static bool Off(string value)
        {
            // Only an explicit N means off; the shipped default is "on".
            return string.Equals((value ?? "").Trim(), "N", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Only an explicit Y means on; an absent or other value counts as neither on nor off, and
        /// those are the copies Fix rewrites.
        /// </summary>
        internal static bool On(string value)
        {
            return string.Equals((value ?? "").Trim(), "Y", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A null or timed-out result counts as refused; otherwise a nonzero exit or any of three
        /// phrases in the lowercased output does.
        /// </summary>
        internal static bool Refused(CommandResult r)
        {
            if (r == null || r.TimedOut) return true;
            string o = (r.Output ?? "").ToLowerInvariant();
            return r.ExitCode != 0 || o.Contains("privileges required") || o.Contains("did not receive") || o.Contains("settings are disabled");
        }
        /// <summary>
        /// Only the privileges phrase triggers the SYSTEM retry; a null result never does.
        /// </summary>
        internal static bool NeedsSystem(CommandResult r)
        {
            return r != null && (r.Output ?? "").IndexOf("privileges required", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Decoded state of one config file; Error marks it unreadable and Encrypted keeps its
        /// format so a rewrite encodes the same way.
        /// </summary>
        internal sealed class Copy
        {
            internal AppConfigLocation Location;
            internal string Text;
            internal string Value;    // null = key absent
            internal string Error;
            internal bool Encrypted;
            internal bool Readable { get { return Error == null; } }
        }

        /// <summary>
        /// Returns one Copy per location in order; a missing key or any read, decode or lookup
        /// failure is stored in Error instead of thrown, so one bad file does not stop the rest. A
        /// null location list gives an empty result.
        /// </summary>
        internal static List<Copy> ReadCopies(IEchoOps ops, byte[] key)
        {
            List<Copy> copies = new List<Copy>();
            foreach (AppConfigLocation location in ops.Locations() ?? new List<AppConfigLocation>())
            {
                Copy copy = new Copy { Location = location };
                try
                {
                    if (key == null) throw new IOException("کلید رمز تنظیمات خوانده نشد.");
                    bool encrypted;
                    copy.Text = MilelixAppConfig.Decode(ops.Read(location.Path), key, out encrypted);
                    copy.Encrypted = encrypted;
                    copy.Value = MilelixAppConfig.GetOption(copy.Text, Option);
                }
                catch (Exception e) { copy.Error = e.GetBaseException().Message; }
                ops.Log("Echo config " + location.Path + " (" + (location.Service ? "service" : "user") + "): " + (copy.Readable ? Option + "=" + (copy.Value ?? "<absent = on>") : "unreadable: " + copy.Error));
                copies.Add(copy);
            }
            return copies;
        }

        /// <summary>
        /// A blank or unparsable version returns false, so the option is skipped rather than
        /// reported.
        /// </summary>
        internal static bool Applies(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return false;
            try { return UnifiedUpdate.ParseVersion(UnifiedUpdate.NormalizeVersion(version)) >= MinimumApp; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns null when the version does not apply; the level is raised to Ok only when at
        /// least one readable service copy exists and every readable copy is N. Example: service N
        /// plus user absent falls through to the "on" message at Info.
        /// </summary>
        internal static string Detect(IEchoOps ops, out DiagnosticLevel level)
        {
            level = DiagnosticLevel.Info;
            string version = ops.AppVersion();
            if (!Applies(version)) return null;
            byte[] key = null;
            // A key failure is only logged; with a null key ReadCopies marks every copy
            // unreadable.
            try { key = ops.Key(); } catch (Exception e) { ops.Log("Echo key: " + e.Message); }
            List<Copy> copies = ReadCopies(ops, key).Where(c => c.Readable).ToList();
            // One explicit Y outweighs any number of N copies.
            if (copies.Any(c => On(c.Value)))
                return "کاهش پژواک صدا به انتخاب کاربر روشن است و تغییر داده نمی‌شود (با بلندگو بهتر است روشن بماند؛ با هدفون خاموشش کنید).";
            List<Copy> service = copies.Where(c => c.Location.Service).ToList();
            if (service.Count > 0 && copies.All(c => Off(c.Value)))
            {
                level = DiagnosticLevel.Ok;
                return "کاهش پژواک صدا خاموش است؛ صدای تماس کامل و پیوسته فرستاده می‌شود.";
            }
            return "کاهش پژواک صدا روشن است (پیش‌فرض برنامه)؛ صدای تماس وقتی هم‌زمان حرف می‌زنید بریده‌بریده می‌رسد. " +
                   "ابزار یکپارچه آن را خاموش می‌کند.";
        }

        internal static ExtraOutcome Fix(IEchoOps ops)
        {
            ExtraOutcome outcome = new ExtraOutcome();
            string version = ops.AppVersion();
            if (!Applies(version)) { outcome.State = ExtraState.Info; outcome.Message = string.IsNullOrEmpty(version) ? "نسخهٔ درسان‌دسک خوانده نشد؛ گزینهٔ کاهش پژواک بررسی نشد." : "نسخهٔ نصب‌شده (" + version + ") گزینهٔ کاهش پژواک صدا را ندارد."; return outcome; }
            byte[] key = null;
            try { key = ops.Key(); } catch (Exception e) { ops.Log("Echo key: " + e.Message); }
            List<Copy> copies = ReadCopies(ops, key);
            List<Copy> readable = copies.Where(c => c.Readable).ToList();
            if (readable.Any(c => On(c.Value))) { outcome.State = ExtraState.Info; outcome.Message = "کاهش پژواک صدا به انتخاب کاربر روشن است و تغییر داده نشد."; return outcome; }
            if (readable.Any(c => c.Location.Service) && readable.All(c => Off(c.Value)))
            { outcome.State = ExtraState.Healthy; outcome.Message = "کاهش پژواک صدا از قبل خاموش است."; return outcome; }
            // Without administrator rights nothing is written; the user is told how to switch it
            // off by hand.
            if (!ops.Administrator)
            {
                outcome.State = ExtraState.Attention;
                outcome.Message = "کاهش پژواک صدا روشن است؛ برای خاموش کردن خودکار ابزار را با دسترسی مدیر اجرا کنید یا در پنجرهٔ تماس، دکمهٔ «کاهش پژواک» را خاموش کنید.";
                return outcome;
            }
            List<string> detail = new List<string>();
            string executable = ops.Executable();
            // With no executable found, the command step is skipped and the file rewrite below
            // still runs.
            if (!string.IsNullOrEmpty(executable))
            {
                CommandResult r = ops.RunOption(executable, WriteArguments);
                ops.Log("Echo --option (elevated): exit=" + (r == null ? "-" : r.ExitCode.ToString(CultureInfo.InvariantCulture)) + "; output=" + (r == null ? "" : (r.Output ?? "").Trim()));
                if (NeedsSystem(r))
                {
                    r = ops.RunOptionAsSystem(executable, WriteArguments);
                    ops.Log("Echo --option (SYSTEM): exit=" + (r == null ? "-" : r.ExitCode.ToString(CultureInfo.InvariantCulture)) + "; output=" + (r == null ? "" : (r.Output ?? "").Trim()));
                }
                // A refusal is only recorded; polling and the direct file rewrite still follow.
                if (Refused(r)) detail.Add("فرمان --option پذیرفته نشد");
            }
            List<Copy> observed = null;
            // Polls up to six times, one second apart, until every readable service copy reads N;
            // at least one pass runs, so observed is set.
            for (int i = 0; i < 6; i++)
            {
                observed = ReadCopies(ops, key);
                if (observed.Any(c => c.Location.Service && c.Readable) && observed.Where(c => c.Location.Service && c.Readable).All(c => Off(c.Value))) break;
                ops.Wait(1000);
            }
            // Copies with Y are left as they are and unreadable ones lack Text, so only readable
            // copies with an absent or other value are rewritten.
            List<Copy> remaining = observed.Where(c => c.Readable && !Off(c.Value) && !On(c.Value)).ToList();
            string backup = null;
            if (remaining.Count > 0)
            {
                try { backup = ops.Backup(remaining.Select(c => c.Location).ToList()); }
                catch (Exception e) { detail.Add("پشتیبان تنظیمات ساخته نشد: " + e.GetBaseException().Message); remaining = new List<Copy>(); }
                foreach (Copy copy in remaining)
                {
                    try
                    {
                        bool changed;
                        string text = MilelixAppConfig.SetOption(copy.Text, Option, "N", out changed);
                        if (!changed) continue;
                        byte[] bytes = MilelixAppConfig.Encode(text, copy.Encrypted, key);
                        // The encoded bytes are decoded again and must read N before anything
                        // touches the disk.
                        if (!Off(MilelixAppConfig.GetOption(MilelixAppConfig.Decode(bytes, key, out bool unused), Option))) throw new InvalidDataException("بررسی فایل پیش از نوشتن ناموفق بود.");
                        ops.Write(copy.Location.Path, bytes);
                        ops.Log("Echo: wrote N into " + copy.Location.Path);
                    }
                    catch (Exception e) { detail.Add(copy.Location.Label + ": " + e.GetBaseException().Message); }
                }
                // Re-reads so the verdict reflects what is on disk.
                observed = ReadCopies(ops, key);
            }
            List<Copy> verified = observed.Where(c => c.Readable).ToList();
            bool serviceOff = verified.Any(c => c.Location.Service) && verified.Where(c => c.Location.Service).All(c => Off(c.Value));
            // Every readable copy must be explicit; example: service N and user absent gives
            // allOff false and an Attention result.
            bool allOff = verified.Count > 0 && verified.All(c => Off(c.Value) || On(c.Value));
            if (serviceOff && allOff) { outcome.State = ExtraState.Fixed; outcome.Message = FixedMessage + (backup == null ? "" : " (پشتیبان تنظیمات: " + backup + ")"); return outcome; }
            outcome.State = ExtraState.Attention;
            outcome.Message = "خاموش کردن کاهش پژواک صدا تأیید نشد" + (detail.Count > 0 ? " (" + string.Join("؛ ", detail.ToArray()) + ")" : "") + "؛ در پنجرهٔ تماس درسان‌دسک دکمهٔ «کاهش پژواک» را خاموش کنید.";
            return outcome;
        }
    }

    sealed class NativeEchoOps : IEchoOps
    {
        readonly Action<string> log;
        InstalledState state;
        /// <summary>
        /// Detection runs once with a silent log and is cached, though a null result is not cached
        /// and is retried.
        /// </summary>
        InstalledState State { get { return state ?? (state = UnifiedInstalled.DetectNative(delegate(string t) { })); } }

        internal NativeEchoOps(Action<string> log) { this.log = log ?? delegate(string t) { }; }

        public string AppVersion() { return State == null ? null : State.Version; }
        public string Executable()
        {
            // Prefers the path found by the service setup; an exception or empty result falls back
            // to the detected installation.
            try { string executable = new NativeMilelixServiceSetup(delegate(string t) { }).FindExecutable(false); if (!string.IsNullOrEmpty(executable)) return executable; } catch (Exception) { }
            return State == null ? null : State.Executable;
        }
        public List<AppConfigLocation> Locations() { return MilelixAppConfig.SystemLocations(); }
        public byte[] Key() { return MilelixAppConfig.MachineKey(); }
        public byte[] Read(string path) { return File.ReadAllBytes(path); }
        public void Write(string path, byte[] data)
        {
            // The path is checked before opening; FileMode.Create truncates, and Flush(true)
            // pushes the data to disk before returning.
            MilelixDataFiles.RequirePlainPath(path);
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            { stream.Write(data, 0, data.Length); stream.Flush(true); }
        }
        public string Backup(IList<AppConfigLocation> files)
        {
            string folder = MilelixDataFiles.NewPrivateFolder("EchoOption", null);
            StringBuilder list = new StringBuilder();
            int i = 0;
            // Files are named "01-service-…", "02-user-…" in order and never overwrite; Files.txt
            // maps each name to its source path, tab-separated.
            foreach (AppConfigLocation file in files) { string name = (++i).ToString("00", CultureInfo.InvariantCulture) + "-" + (file.Service ? "service" : "user") + "-" + MilelixAppConfig.FileName; File.Copy(file.Path, Path.Combine(folder, name), false); list.AppendLine(name + "\t" + file.Path); }
            File.WriteAllText(Path.Combine(folder, "Files.txt"), list.ToString(), new UTF8Encoding(false));
            return folder;
        }
        public CommandResult RunOption(string executable, string arguments)
        {
            // Non-product files are not run; exit -1 makes Refused treat the attempt as refused.
            if (!NativeMilelixServiceSetup.ProductFile(executable)) return new CommandResult { ExitCode = -1, Output = "not a MilelixDesk program file" };
            return DiagnosticEngine.RunCommand(executable, arguments, 20000);
        }
        public CommandResult RunOptionAsSystem(string executable, string arguments)
        {
            if (!NativeMilelixServiceSetup.ProductFile(executable)) return new CommandResult { ExitCode = -1, Output = "not a MilelixDesk program file" };
            return SystemTask.Run(executable, arguments, 30000, log);
        }
        public bool Administrator
        {
            // Any failure to read the identity counts as not administrator.
            get { try { using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } catch (Exception) { return false; } }
        }
        public void Wait(int milliseconds) { System.Threading.Thread.Sleep(milliseconds); }
        public void Log(string text) { log(text); }
    }

    // Runs one command line under SYSTEM through a short-lived highest-privilege
    // scheduled task created from this already-elevated process; the task and its
    // working folder are removed in every path.
    static class SystemTask
    {
        /// <summary>
        /// Requires administrator rights; run.cmd sends the program's output to output.txt and then
        /// its ERRORLEVEL to done.txt, whose appearance marks completion.
        /// </summary>
        internal static CommandResult Run(string executable, string arguments, int timeoutMs, Action<string> log)
        {
            MaintenanceSecurity.RequireAdministrator();
            string folder = MilelixDataFiles.NewPrivateFolder("SystemTask", null);
            string script = Path.Combine(folder, "run.cmd");
            string output = Path.Combine(folder, "output.txt");
            string done = Path.Combine(folder, "done.txt");
            File.WriteAllText(script, "@echo off\r\n\"" + executable + "\" " + arguments + " > \"" + output + "\" 2>&1\r\necho %ERRORLEVEL% > \"" + done + "\"\r\n", Encoding.Default);
            // A random suffix keeps concurrent runs from sharing a task name.
            string task = "MilelixUnified-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string schtasks = NativeServerReach.System32("schtasks.exe");
            try
            {
                // The once-at-00:00 schedule only registers the task, which is started explicitly
                // with /run; /f replaces a task of the same name, and the escaped quotes keep a
                // script path with spaces intact.
                CommandResult create = DiagnosticEngine.RunCommand(schtasks, "/create /tn \"" + task + "\" /ru SYSTEM /rl HIGHEST /sc once /st 00:00 /f /tr \"\\\"" + script + "\\\"\"", 15000);
                log("SYSTEM task create: exit=" + create.ExitCode);
                if (create.TimedOut || create.ExitCode != 0) return new CommandResult { ExitCode = -1, Output = "schtasks /create failed: " + (create.Output ?? "").Trim() };
                // The run exit code is only logged; a task that never starts shows up as the wait
                // below timing out.
                CommandResult run = DiagnosticEngine.RunCommand(schtasks, "/run /tn \"" + task + "\"", 15000);
                log("SYSTEM task run: exit=" + run.ExitCode);
                Stopwatch watch = Stopwatch.StartNew();
                while (!File.Exists(done) && watch.ElapsedMilliseconds < timeoutMs) System.Threading.Thread.Sleep(300);
                if (!File.Exists(done)) return new CommandResult { ExitCode = -1, TimedOut = true, Output = "SYSTEM task did not finish" };
                // Gives the script a moment to finish writing done.txt before it is read.
                System.Threading.Thread.Sleep(200);
                int code;
                // If the text does not parse, TryParse leaves code at 0.
                int.TryParse(File.ReadAllText(done).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
                return new CommandResult { ExitCode = code, Output = File.Exists(output) ? File.ReadAllText(output) : "" };
            }
            finally
            {
                // Runs on every return, including the early failure ones; cleanup errors are
                // ignored.
                try { DiagnosticEngine.RunCommand(schtasks, "/delete /tn \"" + task + "\" /f", 15000); } catch (Exception) { }
                try { Directory.Delete(folder, true); } catch (Exception) { }
            }
        }
    }
}
