/*
 * Checks the Windows clock against time servers, repairs it if needed, and reports through a
 * MaintenanceResult. Ensure connects the real operations (tools under the system directory, the
 * registry and direct clock setting) to RunFast through IClockOps. NativeClockOps writes its log
 * lines into the same result that RunFast fills. RunFast measures first and stops early when
 * nothing is needed. Otherwise it turns automatic sync on if required, resyncs and measures again,
 * and sets the clock by hand only when a large measured offset remains. Run is a separate path
 * driven by delegates: it starts the time service, resyncs and relies on a supplied verification
 * instead of measuring.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace PrilaVia
{
    internal static class UnifiedClock
    {
        /// <summary>
        /// Offset limits in seconds. After a resync, RunFast sets the clock directly only beyond
        /// these limits: the tighter one applies when the measurement is precise, the looser one
        /// otherwise.
        /// </summary>
        internal const double DirectSetSeconds = 30, CoarseDirectSetSeconds = 60;
        /// <summary>
        /// Space-separated peer list that EnableAutoSync passes whole, in quotes, to w32tm /config
        /// /manualpeerlist.
        /// </summary>
        internal const string PeerList = "time.windows.com,0x8 ntp.time.ir,0x8 time.cloudflare.com,0x8";

        /// <summary>
        /// Entry point on the real system. The same result object is given to NativeClockOps, so
        /// its Log calls land in the result returned here.
        /// </summary>
        internal static MaintenanceResult Ensure(bool force)
        {
            MaintenanceResult result = new MaintenanceResult();
            return RunFast(force, result, new NativeClockOps(result));
        }

        /// <summary>
        /// Testable core of Ensure: every Windows effect goes through ops, so a fake IClockOps can
        /// drive each branch. Any exception ends the run with Success false and the innermost
        /// exception's message.
        /// </summary>
        internal static MaintenanceResult RunFast(bool force, MaintenanceResult result, IClockOps ops)
        {
            try
            {
                WindowsTimeStatus status = ops.Status();
                ClockMeasurement before = ops.Measure();
                foreach (string note in before.Notes) ops.Log(note);
                bool accurate = UnifiedFastClock.Accurate(before);
                result.ClockWindowsStatus = status;
                result.ClockVerification = UnifiedFastClock.ToVerification(before);
                // The early exit needs all three conditions: not forced, measured as accurate, and
                // auto sync not needing repair. A forced run always goes on to Assess.
                if (!force && accurate && !status.NeedsRepair)
                {
                    result.Success = true;
                    result.Message = "ساعت دقیق است و همگام‌سازی خودکار ویندوز روشن است (" + before.Source + ").";
                    return result;
                }
                TimeRepairAssessment assessment = ops.Assess();
                if (!assessment.CanRepair)
                {
                    // Without permission to repair, nothing is changed. Success then only reflects
                    // whether the clock was already accurate, and the offset is described only if
                    // it was actually measured.
                    result.Success = accurate;
                    result.Message = accurate ? "ساعت دقیق است. تنظیمات همگام‌سازی تغییر نکرد: " + assessment.Reason : (before.Measured ? "ساعت " + UnifiedFastClock.Describe(before.OffsetSeconds) + ". " : "") + assessment.Reason;
                    return result;
                }
                // The log folder is created only here, so runs that returned earlier do not create
                // it.
                ops.PrepareLog();
                ops.Log("Before UTC=" + DateTime.UtcNow.ToString("o") + "; zone=" + TimeZoneInfo.Local.Id + "; source=" + status.Source);
                bool autoOnNow = false;
                if (status.NeedsRepair)
                {
                    CommandResult enable = ops.EnableAutoSync();
                    ops.Log("Enable auto sync: exit=" + enable.ExitCode + "; timedOut=" + enable.TimedOut + "; " + enable.Output);
                    // This reflects only the outcome of the peer-list step, because EnableAutoSync
                    // returns that step's exit code and timeout. A failed service start does not
                    // clear it.
                    autoOnNow = !enable.TimedOut && enable.ExitCode == 0;
                    result.Changed |= autoOnNow;
                }
                if (accurate)
                {
                    // An accurate clock is never set directly. Only when auto sync was just
                    // switched on is one resync started, and its result is not checked.
                    if (autoOnNow) ops.Resync();
                    result.Success = true;
                    result.Message = autoOnNow
                        ? "همگام‌سازی خودکار ساعت روشن شد (قبلاً «" + (status.Source ?? "نامشخص") + "» بود)؛ ساعت دقیق است و منطقه زمانی تغییر نکرد."
                        : "ساعت دقیق است (" + before.Source + ").";
                    return result;
                }
                CommandResult resync = ops.Resync();
                ops.Log("Resync: exit=" + resync.ExitCode + "; timedOut=" + resync.TimedOut + "; " + resync.Output);
                ClockMeasurement afterSync = ops.Measure();
                foreach (string note in afterSync.Notes) ops.Log(note);
                bool afterAccurate = UnifiedFastClock.Accurate(afterSync);
                // The clock is set directly only when the resync did not fix it and a real
                // measurement still exceeds the limit: 30 s for a precise reading, 60 s for a
                // coarse one. A precise offset of 20 s is therefore left to Windows.
                if (!afterAccurate && afterSync.Measured && Math.Abs(afterSync.OffsetSeconds) > (afterSync.Precise ? DirectSetSeconds : CoarseDirectSetSeconds))
                {
                    // The offset is subtracted from now, so a measured +90 s at 12:00:00 UTC gives
                    // a target of 11:58:30 UTC.
                    DateTime target = DateTime.UtcNow.AddSeconds(-afterSync.OffsetSeconds);
                    string error;
                    if (ops.SetUtc(target, out error))
                    {
                        result.Changed = true;
                        ops.Log("Clock set from " + afterSync.Source + " to " + target.ToString("o"));
                        // Measured again so that Success and the message describe the clock after
                        // it was set.
                        afterSync = ops.Measure();
                        foreach (string note in afterSync.Notes) ops.Log(note);
                    }
                    else ops.Log("SetSystemTime failed: " + error);
                }
                else if (afterAccurate || resync.ExitCode == 0) result.Changed = true;
                // If the last measurement failed, the verification keeps the first measurement
                // rather than an unmeasured one.
                result.ClockVerification = UnifiedFastClock.ToVerification(afterSync.Measured ? afterSync : before);
                // Success always comes from the final measurement, whether or not the clock was
                // set by hand.
                result.Success = UnifiedFastClock.Accurate(afterSync);
                result.VerificationInconclusive = !afterSync.Measured;
                result.Message = result.Success
                    ? "ساعت اصلاح شد و دوباره اندازه‌گیری شد (" + afterSync.Source + ")؛ منطقه زمانی تغییر نکرد." + (before.Measured ? " قبلاً " + UnifiedFastClock.Describe(before.OffsetSeconds) + "." : "")
                    : afterSync.Measured
                        ? "ساعت هنوز " + UnifiedFastClock.Describe(afterSync.OffsetSeconds) + "؛ ویندوز اجازه اصلاح نداد. جزئیات در گزارش است."
                        : "به هیچ سرور زمانی دسترسی نبود؛ همگام‌سازی خودکار " + (autoOnNow ? "روشن شد" : "تنظیم شد") + " ولی دقت ساعت اندازه‌گیری نشد.";
                ops.Log(result.Message);
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.GetBaseException().Message;
                return result;
            }
        }

        /// <summary>
        /// Older flow driven by delegates: read gives the status, assess the permission, start
        /// starts the time service, sync resyncs and verify checks accuracy. It never measures or
        /// sets the clock itself. A failed start or sync is thrown as IOException, and the catch
        /// turns it into a failed result.
        /// </summary>
        internal static MaintenanceResult Run(
            bool force,
            MaintenanceResult result,
            Func<WindowsTimeStatus> read,
            Func<TimeRepairAssessment> assess,
            Action prepareLog,
            Func<CommandResult> start,
            Func<CommandResult> sync,
            Func<TimeVerificationResult> verify)
        {
            try
            {
                WindowsTimeStatus status = read();
                // When no repair is needed and the run is not forced, Success means the status
                // reads Synchronized, and the status finding becomes the message.
                if (!force && !status.NeedsRepair)
                {
                    result.Success = status.State == WindowsTimeSyncState.Synchronized;
                    result.Message = status.Finding;
                    return result;
                }
                TimeRepairAssessment assessment = assess();
                // Success is left as it was in the caller's result.
                if (!assessment.CanRepair) { result.Message = assessment.Reason; return result; }
                prepareLog();
                result.Log("Configured source=" + status.Source);
                if (status.State == WindowsTimeSyncState.ServiceUnavailable)
                {
                    CommandResult service = start();
                    result.Log("Start time service: " + service.Output);
                    // Exit code 1056 is accepted as well as 0, but only 0 marks the result as
                    // changed.
                    if (service.TimedOut || (service.ExitCode != 0 && service.ExitCode != 1056))
                        throw new IOException("سرویس زمان شروع نشد؛ سرویس غیرفعال یا تحت محدودیت ویندوز است. جزئیات در گزارش ذخیره شد.");
                    result.Changed = service.ExitCode == 0;
                }
                CommandResult syncResult = sync();
                result.Log("Resync: " + syncResult.Output);
                if (syncResult.TimedOut || syncResult.ExitCode != 0) throw new IOException("همگام‌سازی با منبع زمان فعلی کامل نشد؛ اتصال به منبع زمان باید بررسی شود.");
                // Changed is set as soon as the resync succeeds, before verification has run.
                result.Changed = true;
                TimeVerificationResult verification = verify();
                result.ClockVerification = verification;
                result.Success = verification.State == TimeVerificationState.Verified;
                result.VerificationInconclusive = !verification.HasMeasuredPair;
                result.Message = result.Success
                    ? "ساعت همگام شد و دقت آن دوباره تأیید شد؛ منطقه زمانی و منبع زمان تغییر نکرد."
                    : "همگام‌سازی درخواست شد ولی دقت ساعت تأیید نشد: " + verification.Finding;
                result.Log(result.Message);
                return result;
            }
            catch (Exception ex) { result.Success = false; result.Message = ex.GetBaseException().Message; }
            return result;
        }

        /// <summary>
        /// Resolves the tool under the system directory instead of searching the path. The timeout
        /// is passed through to DiagnosticEngine.RunCommand.
        /// </summary>
        private static CommandResult Command(string file, string args, int timeout)
        {
            return DiagnosticEngine.RunCommand(Path.Combine(Environment.SystemDirectory, file), args, timeout);
        }

        /// <summary>
        /// Real IClockOps: each call uses a Windows tool, the registry or UnifiedFastClock with a
        /// fixed timeout, and logging goes into the result it was built with.
        /// </summary>
        private sealed class NativeClockOps : IClockOps
        {
            private readonly MaintenanceResult result;
            internal NativeClockOps(MaintenanceResult result) { this.result = result; }
            public WindowsTimeStatus Status() { return WindowsTimeStatus.Analyze(UnifiedClock.Command("w32tm.exe", "/query /status /verbose", 5000)); }
            public ClockMeasurement Measure() { return UnifiedFastClock.Measure(4000); }
            public TimeRepairAssessment Assess() { return MilelixTimeRepair.Assess(); }
            public void PrepareLog() { result.CreateFolder("AutomaticTimeSync"); }

            /// <summary>
            /// Sets the time service to start automatically, enables the NTP client provider in the
            /// registry, starts the service and installs PeerList as manual peers. No step stops
            /// the later ones: a registry error is only noted in the output, and a missing key is
            /// skipped.
            /// </summary>
            public CommandResult EnableAutoSync()
            {
                StringBuilder output = new StringBuilder();
                CommandResult config = UnifiedClock.Command("sc.exe", "config W32Time start= auto", 6000);
                output.Append("config: " + config.ExitCode + "; ");
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W32Time\TimeProviders\NtpClient", true))
                    {
                        if (key != null) key.SetValue("Enabled", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex) { output.Append("NtpClient: " + ex.Message + "; "); }
                CommandResult start = UnifiedClock.Command("sc.exe", "start W32Time", 8000);
                output.Append("start: " + start.ExitCode + "; ");
                CommandResult peers = UnifiedClock.Command("w32tm.exe", "/config /manualpeerlist:\"" + PeerList + "\" /syncfromflags:manual /update", 8000);
                output.Append("peers: " + peers.ExitCode + " " + peers.Output);
                // The exit code and timeout are those of the peer step alone; the codes of the
                // config and start steps are kept only in the output text.
                return new CommandResult { ExitCode = peers.ExitCode, TimedOut = peers.TimedOut, Output = output.ToString() };
            }

            public CommandResult Resync() { return UnifiedClock.Command("w32tm.exe", "/resync /rediscover", 8000); }
            public bool SetUtc(DateTime utc, out string error) { return UnifiedFastClock.SetUtc(utc, out error); }
            /// <summary>
            /// Logging failures are swallowed so they cannot abort a repair; this also covers notes
            /// logged before PrepareLog has run.
            /// </summary>
            public void Log(string text) { try { result.Log(text); } catch { } }
        }
    }
}
