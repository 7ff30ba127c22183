/*
 * Repairs and restarts a Windows service through IMilelixServiceRepair, which
 * NativeMilelixServiceRepair implements with WMI Win32_Service calls. The flow methods take a
 * snapshot and validate it. They then back up the config, stop the service, reconfigure it, start
 * it and poll to confirm it stays Running. If a step fails after the flow stopped the service, it
 * tries to start the original service again. The native implementation re-reads the registration
 * before each change and pins the first executable path it saw, so a path change between calls
 * aborts the operation. MilelixInAppService separately clears an in-app option by running the
 * executable with command-line arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia {
  internal static class MilelixServiceRepairFlow {
    /// <summary>
    /// Shared message that points to the Run button, reused by Run and by
    /// NativeMilelixServiceRepair.Start when the service is missing or has the wrong command.
    /// </summary>
    internal static readonly string RepairHint = "سرویس نصب نیست یا ثبت آن صحیح نیست؛ " +
      MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.";
    /// <summary>
    /// An existing service with the correct command and Auto mode only needs a restart, so it goes
    /// through Run with repair false. Otherwise this backs up, calls changing, stops a running
    /// service, re-reads to check that nothing moved, then configures and starts. It returns true
    /// on success, and every failure throws.
    /// </summary>
    internal static bool RunUnified(IMilelixServiceRepair ops, Action changing) {
      var before = ops.Read(); Validate(before);
      if (before.Exists && before.CorrectCommand && before.Mode == "Auto")
        return Run(ops, false, changing);
      ops.Backup(before); changing();
      // Remembers whether this method caused the outage, so the catch tries a restart only in that
      // case; if the service was not running before, the original exception propagates unchanged.
      bool stopped = before.Exists && before.State == "Running";
      if (stopped) ops.Stop(before);
      try {
        var current = ops.Read(); Validate(current);
        // The second snapshot must match the first on every identifying field and, if the service
        // exists, be Stopped; otherwise something changed the service between the stop and the
        // reconfigure. Executable is compared case-insensitively, the other strings ordinally.
        if (current.Exists != before.Exists
            || current.Name != before.Name
            || !string.Equals(current.Executable, before.Executable, StringComparison.OrdinalIgnoreCase)
            || current.Path != before.Path
            || current.Mode != before.Mode
            || current.Account != before.Account
            || (current.Exists && current.State != "Stopped"))
          throw new IOException("سرویس هنگام آماده‌سازی ترمیم تغییر کرده است؛ ادامه متوقف شد.");
        ops.Configure(current); ops.Start(current); ops.VerifyRunning();
        return true;
      } catch (Exception first) {
        if (!stopped) throw;
        // Recovery starts from the original snapshot. Either way an IOException wrapping first is
        // thrown, so a failed repair is never reported as success; the message says whether the
        // restart was confirmed.
        try { ops.Start(before); ops.VerifyRunning(); }
        catch (Exception recovery) {
          throw new IOException(first.Message + "\r\nبازگرداندن اجرای سرویس تأیید نشد: " + recovery.Message, first);
        }
        throw new IOException(first.Message + "\r\nترمیم انجام نشد؛ سرویس دوباره اجرا شد.", first);
      }
    }
    /// <summary>
    /// Rejects a snapshot with no executable, an existing service whose account is not LocalSystem
    /// (case-insensitive), or an existing service in any state other than Running or Stopped. A
    /// non-existent service skips the account and state checks.
    /// </summary>
    internal static void Validate(MilelixServiceRecord s) {
      if (string.IsNullOrWhiteSpace(s.Executable))
        throw new IOException("فایل نصب‌شده پیدا نشد؛ از دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.Reinstall) + " استفاده کنید.");
      if (s.Exists && !string.Equals(s.Account, "LocalSystem", StringComparison.OrdinalIgnoreCase))
        throw new IOException("حساب سرویس سفارشی است؛ برای حفظ تنظیمات سازمانی، عملیات متوقف شد.");
      if (s.Exists && s.State != "Running" && s.State != "Stopped")
        throw new IOException("سرویس در حال تغییر وضعیت است؛ پس از پایان آن دوباره تلاش کنید.");
    }
    /// <summary>
    /// With repair false, restarts an existing, correctly registered, non-disabled service; with
    /// repair true, registers or reconfigures it and then starts it. Returns false only when a
    /// repair finds everything already correct and running.
    /// </summary>
    internal static bool Run(IMilelixServiceRepair ops, bool repair, Action changing) {
      var before = ops.Read(); Validate(before);
      if (!repair) {
        if (!before.Exists || !before.CorrectCommand || before.Mode == "Disabled")
          throw new IOException(RepairHint);
        changing();
        try {
          // Stops first only if the service is running, so a Stopped service is just started. On
          // failure the catch tries one start and always rethrows.
          if (before.State == "Running") ops.Stop(before);
          ops.Start(before); ops.VerifyRunning();
        } catch (Exception fail) {
          try { ops.Start(before); ops.VerifyRunning(); }
          catch (Exception rec) { throw new IOException(fail.Message + "\r\nبازگرداندن اجرا تأیید نشد: " + rec.Message + "\r\n" + RepairHint, fail); }
          throw new IOException(fail.Message + "\r\nاجرای سرویس در تلاش بازیابی تأیید شد.", fail);
        }
        return true;
      }
      // Already healthy: only confirms it stays running, with no backup or change, and returns
      // false.
      if (before.Exists && before.CorrectCommand && before.Mode == "Auto" && before.State == "Running") { ops.VerifyRunning(); return false; }
      // A running service registered with a different command is left untouched, because
      // reconfiguring it would mean stopping it.
      if (before.Exists && !before.CorrectCommand && before.State == "Running")
        throw new IOException("سرویس فعال با فرمان متفاوت ثبت شده است؛ برای جلوگیری از قطع ناخواسته، تغییر انجام نشد.");
      ops.Backup(before); changing();
      // Configure is skipped when the registration is already correct and Auto; for example, a
      // Stopped, correct, Auto service only gets Start here.
      bool configured = before.Exists && before.CorrectCommand && before.Mode == "Auto";
      if (!configured) ops.Configure(before);
      ops.Start(before); ops.VerifyRunning();
      return true;
    }
  }

  internal static class MilelixInAppService {
    /// <summary>
    /// ReadArguments queries the option; EnableArguments passes an empty quoted value to clear it.
    /// </summary>
    internal const string ReadArguments = "--option stop-service";
    internal const string EnableArguments = "--option stop-service \"\"";
    /// <summary>
    /// Runs the executable three times, each with a 15000 ms limit: read, clear, read again,
    /// logging each result. Success needs the clear to finish without timeout and with exit code 0,
    /// and the final read not to report Y. A blank or missing path returns false without running
    /// anything.
    /// </summary>
    internal static bool Enable(string executable, Action<string> log) {
      if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable)) {
        log("In-app service: MilelixDesk executable not found; option not changed."); return false;
      }
      var before = DiagnosticEngine.RunCommand(executable, ReadArguments, 15000);
      log("In-app service option before: exit=" + before.ExitCode + "; value=" + (before.Output ?? "").Trim());
      var enable = DiagnosticEngine.RunCommand(executable, EnableArguments, 15000);
      log("In-app service enabled (stop-service cleared): exit=" + enable.ExitCode + "; timedOut=" + enable.TimedOut);
      var after = DiagnosticEngine.RunCommand(executable, ReadArguments, 15000);
      log("In-app service option after: exit=" + after.ExitCode + "; value=" + (after.Output ?? "").Trim());
      return !enable.TimedOut && enable.ExitCode == 0 && !IsStopped(after.Output);
    }
    /// <summary>
    /// True when any non-empty output line, trimmed, equals Y in either case; null or empty output
    /// gives false. For example, "x\r\n y " gives true.
    /// </summary>
    internal static bool IsStopped(string output) {
      return (output ?? "").Split(new[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries)
        .Any(line => string.Equals(line.Trim(), "Y", StringComparison.OrdinalIgnoreCase));
    }
  }
  /// <summary>
  /// Every public method starts from a fresh Read, and expectedExe pins the executable for the
  /// lifetime of the instance.
  /// </summary>
  internal sealed class NativeMilelixServiceRepair : IMilelixServiceRepair {
    readonly MaintenanceResult result; string expectedExe;
    internal NativeMilelixServiceRepair(MaintenanceResult result){ this.result=result; }
    /// <summary>
    /// More than one registered service throws; zero or one record is returned.
    /// </summary>
    internal static List<MilelixServiceRecord> Registered() {
      var records=NativeMilelixServiceSetup.Services();
      if (records.Count>1) throw new IOException("بیش از یک سرویس درسان ثبت شده است؛ پشتیبانی باید مسیر صحیح را مشخص کند.");
      return records;
    }
    public MilelixServiceRecord Read() {
      // With no registered service, the snapshot is built from the single installed file with only
      // Executable set; zero or several installed files throw.
      var found=Registered(); MilelixServiceRecord r;
      if (found.Count==1) r=found[0];
      else {
        var files=NativeMilelixServiceSetup.InstalledFiles();
        if (files.Length!=1) throw new IOException(files.Length==0 ? "فایل نصب‌شده پیدا نشد؛ از دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.Reinstall) + " استفاده کنید." : "چند نسخهٔ نصب‌شده پیدا شد؛ انتخاب خودکار مسیر امن نیست.");
        r=new MilelixServiceRecord{Executable=files[0]};
      }
      if (!NativeMilelixServiceSetup.ProductFile(r.Executable)) throw new IOException("هویت یا مسیر فایل سرویس تأیید نشد.");
      if (expectedExe!=null && !string.Equals(expectedExe,r.Executable,StringComparison.OrdinalIgnoreCase)) throw new IOException("مسیر سرویس حین عملیات تغییر کرده است.");
      expectedExe=r.Executable;
      result.Log("Service snapshot: name="+r.Name+"; state="+r.State+"; mode="+r.Mode+"; account="+r.Account+"; command="+r.Path);
      return r;
    }
    /// <summary>
    /// Re-reads and compares existence and name case-insensitively; with command true it also
    /// compares path ordinally, plus mode and account. Returns the fresh snapshot.
    /// </summary>
    MilelixServiceRecord RequireSame(MilelixServiceRecord before,bool command) {
      var now=Read();
      if (now.Exists!=before.Exists || !string.Equals(now.Name,before.Name,StringComparison.OrdinalIgnoreCase) ||
          (command && (!string.Equals(now.Path,before.Path,StringComparison.Ordinal)||now.Mode!=before.Mode||now.Account!=before.Account)))
        throw new IOException("ثبت سرویس حین عملیات تغییر کرده است؛ ادامه متوقف شد.");
      return now;
    }
    /// <summary>
    /// Copies the MilelixDesk folder under roaming application data into result.Folder and verifies
    /// the copy. It then marks the result as backed up and writes the before snapshot to
    /// Service-Before.txt in UTF-8.
    /// </summary>
    public void Backup(MilelixServiceRecord before) {
      RequireSame(before,true);
      var source=new MilelixDataRoot{Path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MilelixDesk")};
      var backup=new MilelixConfigBackup(source); backup.Capture(result.Folder); backup.Verify();
      result.DataBackupFolder=result.Folder; result.DataBackupVerified=true;
      File.WriteAllText(Path.Combine(result.Folder,"Service-Before.txt"),
        "Exists="+before.Exists+"\r\nName="+before.Name+"\r\nPath="+before.Path+"\r\nMode="+before.Mode+"\r\nAccount="+before.Account+"\r\nState="+before.State,System.Text.Encoding.UTF8);
      result.Log("Verified config backup: " + backup.Receipt.Path);
    }
    System.Management.ManagementObject Open(string name) {
      // Escapes backslashes before single quotes, so the backslashes added for quotes are not
      // doubled again and the name stays inside the quoted key.
      return new System.Management.ManagementObject("Win32_Service.Name='" + name.Replace("\\","\\\\").Replace("'","\\'") + "'");
    }
    void Call(string name,string method) {
      MaintenanceSecurity.RequireAdministrator(); using(var sv=Open(name)) using(var r=sv.InvokeMethod(method,null,null)) {
        uint code=Convert.ToUInt32(r["ReturnValue"]); result.Log(method+": "+name+"; code="+code);
        // Besides 0, code 10 from StartService and code 6 from StopService are tolerated; any
        // other code throws with the code in the message.
        if (code!=0 && !(method=="StartService" && code==10) && !(method=="StopService" && code==6))
          throw new IOException("فرمان سرویس " + method + " پذیرفته نشد؛ کد ویندوز: " + code);
      }
    }
    /// <summary>
    /// Needs admin rights and an unchanged registration. A service running with the correct command
    /// may be changed in place; any other non-Stopped state is refused. An existing service is
    /// changed with Change, while a missing one is created on the Win32_Service class with a fixed
    /// name, display name, LocalSystem account and no desktop interaction.
    /// </summary>
    public void Configure(MilelixServiceRecord before) {
      MaintenanceSecurity.RequireAdministrator();
      var now=RequireSame(before,true);
      if (now.Exists && now.State!="Stopped" && !(now.CorrectCommand && now.State=="Running"))
        throw new IOException("سرویس در حال تغییر وضعیت است؛ ثبت آن تغییر نکرد.");
      // Exactly one of sv and cls is non-null; using accepts the null one.
      using(var sv=before.Exists?Open(before.Name):null)
      using(var cls=before.Exists?null:new System.Management.ManagementClass("Win32_Service"))
      using(var p=before.Exists?sv.GetMethodParameters("Change"):cls.GetMethodParameters("Create")) {
        p["PathName"]=before.ExpectedPath; p["StartMode"]="Automatic";
        if (!before.Exists){p["Name"]="MilelixDesk";p["DisplayName"]="MilelixDesk Service";p["ServiceType"]=16;p["ErrorControl"]=1;p["StartName"]="LocalSystem";p["DesktopInteract"]=false;}
        using(var r=before.Exists?sv.InvokeMethod("Change",p,null):cls.InvokeMethod("Create",p,null)) {
          uint code=Convert.ToUInt32(r["ReturnValue"]); result.Log("Service "+(before.Exists?"Change":"Create")+"; code="+code);
          if(code!=0)throw new IOException("ثبت سرویس کامل نشد؛ کد ویندوز: "+code);
        }
      }
    }
    /// <summary>
    /// Polls State every 250 ms for about 30 seconds. While waiting for Running, a drop to Stopped
    /// throws at once with the exit codes instead of waiting out the timeout.
    /// </summary>
    void Wait(string name,string state) {
      var sw=System.Diagnostics.Stopwatch.StartNew();
      do{using(var sv=Open(name)){sv.Get();var now=Convert.ToString(sv["State"]);if(now==state)return;if(state=="Running"&&now=="Stopped")throw new IOException("سرویس متوقف شد؛ ExitCode=" + Convert.ToString(sv["ExitCode"]) + "; ServiceSpecificExitCode=" + Convert.ToString(sv["ServiceSpecificExitCode"]));}System.Threading.Thread.Sleep(250);}while(sw.ElapsedMilliseconds<30000);
      throw new IOException("مهلت تأیید وضعیت سرویس پایان یافت: "+state);
    }
    /// <summary>
    /// Already Stopped returns without any WMI call.
    /// </summary>
    public void Stop(MilelixServiceRecord before) { var now=RequireSame(before,true); if(now.State=="Stopped")return; Call(now.Name,"StopService"); Wait(now.Name,"Stopped"); }
    public void Start(MilelixServiceRecord before) {
      // Refuses a missing service, a wrong command, or a name that differs from an existing
      // before. It starts the service only if it is not running, but always waits for Running.
      var now=Read(); MilelixServiceRepairFlow.Validate(now);
      if(!now.Exists || !now.CorrectCommand || (before.Exists && now.Name!=before.Name)) throw new IOException(MilelixServiceRepairFlow.RepairHint);
      if(now.State!="Running") Call(now.Name,"StartService"); Wait(now.Name,"Running");
    }
    public void VerifyRunning() {
      // Four reads one second apart, about three seconds in total, must each show the service
      // existing, with the correct command, and Running; this catches a service that starts and
      // then exits shortly after.
      for(int i=0;i<4;i++){
        var now=Read();
        if(!now.Exists || !now.CorrectCommand || now.State!="Running") throw new IOException("اجرای پایدار سرویس تأیید نشد؛ گزارش را بررسی کنید.");
        if(i<3)System.Threading.Thread.Sleep(1000);
      }
      result.Log("Service remained Running; executable="+expectedExe);
    }
  }
}
