using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// The troubleshooter's clock repair (MilelixDialogs.TimeRepair): Tehran time zone with the
    /// automatic zone off, W32Time on time.windows.com with its fallbacks, a resync, then the
    /// accuracy measured again. Organizational settings are never changed. Recheck only measures.
    /// </summary>
    internal static class MilelixTimeRepair
    {
        internal const string Zone = "Iran Standard Time";
        internal const string PolicyKey = @"SOFTWARE\Policies\Microsoft\W32Time";
        /// <summary>The primary answers first; the 0xa peers are used only when it does not.</summary>
        internal const string Peers = "time.windows.com,0x8 ntp.time.ir,0xa 0.asia.pool.ntp.org,0xa time.cloudflare.com,0xa";

        internal static TimeRepairAssessment Assess()
        {
            if (Path.DirectorySeparatorChar != '\\') return Assess(false, false, null, false);
            bool admin;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            string type = null; bool policy = false;
            try
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey parameters = hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W32Time\Parameters"))
                        if (parameters != null) type = Convert.ToString(parameters.GetValue("Type"));
                    using (RegistryKey key = hive.OpenSubKey(PolicyKey))
                        policy = key != null && (key.ValueCount > 0 || key.GetSubKeyNames().Any(name => { using (RegistryKey sub = key.OpenSubKey(name)) return sub != null && sub.ValueCount > 0; }));
                }
            }
            // Settings that cannot be read are taken as managed, so nothing is changed blindly.
            catch (Exception) { policy = true; }
            return Assess(true, admin, type, policy);
        }

        /// <summary>
        /// The tool touches W32Time only on Windows, with administrator rights, when no time policy
        /// is set and the clock does not follow the domain hierarchy (Type NT5DS or AllSync).
        /// </summary>
        internal static TimeRepairAssessment Assess(bool windows, bool administrator, string timeType, bool policy)
        {
            string reason = null;
            if (!windows) reason = "اصلاح ساعت فقط در ویندوز انجام می\u200Cشود.";
            else if (policy) reason = "ساعت این رایانه با سیاست سازمانی (Group Policy) تنظیم می\u200Cشود؛ تنظیمات سازمانی تغییر داده نمی\u200Cشود. از مدیر شبکه کمک بگیرید.";
            else if (string.Equals(timeType, "NT5DS", StringComparison.OrdinalIgnoreCase) || string.Equals(timeType, "AllSync", StringComparison.OrdinalIgnoreCase))
                reason = "ساعت این رایانه از دامنهٔ سازمان همگام می\u200Cشود؛ منبع زمان را مدیر شبکه تنظیم می\u200Cکند و ابزار آن را تغییر نمی\u200Cدهد.";
            else if (!administrator) reason = "اصلاح ساعت به دسترسی مدیر سیستم (Administrator) نیاز دارد؛ ابزار را با «Run as administrator» اجرا کنید.";
            return new TimeRepairAssessment { CanRepair = reason == null, Reason = reason };
        }

        private static CommandResult Command(string file, string args, int timeout)
        {
            return DiagnosticEngine.RunCommand(NativeServerReach.System32(file), args, timeout);
        }

        internal static MaintenanceResult Execute()
        {
            return Execute(Command, Assess, () => Thread.Sleep(2000));
        }

        /// <summary>
        /// UnifiedClock.Run with this repair's steps: the settings are written once the log folder
        /// exists, the service is started when it was not running, the resync and the
        /// measurement follow. The clock fields of the result tell the dialog what was done.
        /// </summary>
        internal static MaintenanceResult Execute(Func<string, string, int, CommandResult> run, Func<TimeRepairAssessment> assess, Action wait)
        {
            MaintenanceResult result = new MaintenanceResult { ClockZone = TimeZoneInfo.Local.Id, ClockConfiguredServer = MilelixTimeVerification.PrimaryServer };
            WindowsTimeStatus status = null;
            UnifiedClock.Run(true, result,
                () => status = WindowsTimeStatus.Analyze(run("w32tm.exe", "/query /status /verbose", 5000)),
                assess,
                () => { result.CreateFolder("TimeRepairLogs"); Configure(run, result); },
                () => run("sc.exe", "start W32Time", 15000),
                () =>
                {
                    CommandResult sync = run("w32tm.exe", "/resync /rediscover", 30000);
                    result.ClockResyncSucceeded = !sync.TimedOut && sync.ExitCode == 0;
                    return sync;
                },
                () => MilelixTimeVerification.Verify((args, timeout) => run("w32tm.exe", args, timeout), text => result.Log(text), wait, true));
            result.Changed |= result.ClockSettingsApplied;
            // After a change the status is read again, so the dialog shows what Windows reports now.
            if (result.ClockSettingsApplied || result.ClockResyncSucceeded) status = WindowsTimeStatus.Analyze(run("w32tm.exe", "/query /status /verbose", 5000));
            result.ClockWindowsStatus = status;
            if (status != null && (result.ClockVerification != null || status.NeedsRepair)) result.ClockGuidance = status.Guidance(result.ClockVerification);
            return result;
        }

        /// <summary>
        /// Tehran time zone, automatic zone off, the service on automatic start and the peer list.
        /// The settings count as applied when the zone and the peers were both written.
        /// </summary>
        private static void Configure(Func<string, string, int, CommandResult> run, MaintenanceResult result)
        {
            CommandResult zone = run("tzutil.exe", "/s \"" + Zone + "\"", 10000);
            result.Log("Time zone: exit=" + zone.ExitCode + "; " + zone.Output);
            bool zoneSet = !zone.TimedOut && zone.ExitCode == 0;
            if (zoneSet) result.ClockZone = Zone;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\tzautoupdate", true))
                    if (key != null) key.SetValue("Start", 4, RegistryValueKind.DWord);
                result.Log("Automatic time zone: off");
            }
            catch (Exception ex) { result.Log("Automatic time zone: " + ex.Message); }
            CommandResult service = run("sc.exe", "config W32Time start= auto", 10000);
            result.Log("Time service start mode: exit=" + service.ExitCode);
            CommandResult peers = run("w32tm.exe", "/config /manualpeerlist:\"" + Peers + "\" /syncfromflags:manual /update", 15000);
            result.Log("Peers: exit=" + peers.ExitCode + "; " + peers.Output);
            result.ClockSettingsApplied = zoneSet && !peers.TimedOut && peers.ExitCode == 0;
        }

        internal static MaintenanceResult Recheck()
        {
            return Recheck(Command, () => Thread.Sleep(2000));
        }

        /// <summary>
        /// Read-only: Windows' sync status and one accuracy measurement, with the fallback servers.
        /// Success only for a verified measured pair; no pair leaves the result inconclusive.
        /// </summary>
        internal static MaintenanceResult Recheck(Func<string, string, int, CommandResult> run, Action wait)
        {
            MaintenanceResult result = new MaintenanceResult { ClockZone = TimeZoneInfo.Local.Id };
            WindowsTimeStatus status = WindowsTimeStatus.Analyze(run("w32tm.exe", "/query /status /verbose", 5000));
            TimeVerificationResult verification = MilelixTimeVerification.Verify((args, timeout) => run("w32tm.exe", args, timeout),
                text => result.Lines.Add(DateTime.Now.ToString("o") + " | " + text), wait, true);
            result.ClockWindowsStatus = status;
            result.ClockVerification = verification;
            result.ClockConfiguredServer = verification.Server;
            result.Success = verification.State == TimeVerificationState.Verified;
            result.VerificationInconclusive = !verification.HasMeasuredPair;
            result.Message = verification.Finding;
            result.ClockGuidance = status.Guidance(verification);
            return result;
        }
    }
}
