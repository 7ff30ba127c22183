/*
 * Closes running copies of the desktop application in the current Windows session before an
 * operation continues. EnsureClosed works through ICloseProcessOperations: it discovers processes,
 * asks each to close its main window, waits within a shared budget, force-kills the stragglers
 * only after confirmation, and finally rediscovers and throws if anything is still alive.
 * NativeMilelixProcessOperations carries out those steps with Process. Before each action it
 * reopens the process by PID and compares session, start time and path with the snapshot. StopAll
 * is a separate loop that kills by process name alone, in any session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Management;

namespace PrilaVia {
 // A stable snapshot of a process observed in the current Windows session.
 // The start-time component prevents PID reuse from being mistaken for the
 // process that originally showed the consent prompt.
 sealed class RunningMilelixProcess {
  internal int Id,Session;internal long StartedUtcTicks;internal string Path;
 }
 internal static class MilelixProcessCloser {
  /// <summary>
  /// Throws OperationCanceledException when confirmation is needed but confirm is null or returns
  /// false. Throws InvalidOperationException when a process survives.
  /// </summary>
  internal static void EnsureClosed(ICloseProcessOperations operations,Func<List<RunningMilelixProcess>,bool> confirm,Action<string> log) {
   var targets=operations.Discover();
   foreach(var target in targets)operations.RequestClose(target);
   var clock=Stopwatch.StartNew();
   var unconfirmed=new List<RunningMilelixProcess>();
   foreach(var target in targets){
    // All targets share one 8-second budget. For example, if the first wait used 6500 ms, the next
    // gets 1500, and any after that get 0, which is just a non-blocking check.
    int remaining=Math.Max(0,8000-(int)clock.ElapsedMilliseconds);
    if(operations.WaitForExit(target,remaining))log("MilelixDesk closed normally; PID="+target.Id);
    else unconfirmed.Add(target);
   }
   if(unconfirmed.Count>0){
    log("Waiting for permission to close remaining MilelixDesk processes; PIDs="+string.Join(",",unconfirmed.Select(i=>i.Id.ToString()).ToArray()));
    if(confirm==null||!confirm(unconfirmed))throw new OperationCanceledException("بستن برنامه تأیید نشد؛ عملیات ادامه پیدا نکرد.");
    log("User confirmed targeted MilelixDesk process termination.");
    foreach(var target in unconfirmed){
     // A process may have exited on its own while the user was deciding.
     if(operations.WaitForExit(target,0))continue;
     operations.ForceClose(target);
     if(!operations.WaitForExit(target,5000))throw new InvalidOperationException("بسته شدن کامل درسان‌دسک تأیید نشد. از گزینه «خروج» کنار ساعت استفاده کنید و دوباره تلاش کنید.");
     log("Confirmed MilelixDesk process closed; PID="+target.Id+"; Path="+target.Path);
    }
   }
   // Compare the exact process identity so that an unrelated process
   // reusing an old PID is reported as a new process.
   var finalClock=Stopwatch.StartNew();
   foreach(var final in operations.Discover()){
    // The final check also shares a single budget, of 1 second.
    int finalRemaining=Math.Max(0,1000-(int)finalClock.ElapsedMilliseconds);
    if(operations.WaitForExit(final,finalRemaining)){
     log("Final process check confirmed exit; PID="+final.Id+"; startedUtcTicks="+final.StartedUtcTicks);
     continue;
    }
    // Only the choice of message depends on this; any live process still throws.
    bool original=targets.Any(candidate=>IsSameProcess(candidate,final));
    log("Final process check found a live "+(original?"original":"new")+" process; PID="+final.Id+"; startedUtcTicks="+final.StartedUtcTicks);
    throw new InvalidOperationException(original?"بسته شدن کامل درسان‌دسک تأیید نشد. از آیکون آن کنار ساعت، «خروج» را بزنید و سپس عملیات را تکرار کنید.":"یک فرایند جدید درسان‌دسک اجرا شده است. از آیکون آن کنار ساعت، «خروج» را بزنید و سپس عملیات را تکرار کنید.");
   }
   log("No remaining MilelixDesk application processes in the current session.");
  }
  internal static void StopAll(Action<string> log){
   // The current process's own ID is excluded so the loop never kills itself.
   int ownId=0;using(var current=Process.GetCurrentProcess())ownId=current.Id;
   // Runs at most four passes. Each pass kills every process with a matching name, plus the
   // RuntimeBroker_dorsandesk helper, with no session filter.
   for(int attempt=0;attempt<4;attempt++){
    int found=0;
    foreach(var item in Process.GetProcesses()){
     using(item){
      if(item.Id==ownId||(!IsMilelixName(item.ProcessName)&&!string.Equals(item.ProcessName,"RuntimeBroker_dorsandesk",StringComparison.OrdinalIgnoreCase)))continue;
      found++;
      try{int session=item.SessionId;item.Kill();item.WaitForExit(5000);log("Stopped MilelixDesk process; PID="+item.Id+"; session="+session);}
      catch(Exception ex){log("Stopping MilelixDesk process failed; PID="+item.Id+"; "+ex.Message);}
     }
    }
    // Returns as soon as a pass finds nothing. After the fourth pass, the loop ends quietly even
    // if processes remain.
    if(found==0)return;
    // On the third pass, taskkill /F /T by image name is also run, with a wait of up to 10
    // seconds. The loop then pauses 500 ms before the next pass.
    if(attempt==2){
     using(var killer=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"taskkill.exe"),"/F /T /IM dorsandesk.exe"){UseShellExecute=false,CreateNoWindow=true}))if(killer!=null)killer.WaitForExit(10000);
     log("taskkill fallback used for remaining MilelixDesk processes.");
    }
    Thread.Sleep(500);
   }
  }
  /// <summary>
  /// Compares case-insensitively against three names without an extension, as ProcessName and
  /// GetFileNameWithoutExtension return them.
  /// </summary>
  internal static bool IsMilelixName(string name){return string.Equals(name,"dorsandesk",StringComparison.OrdinalIgnoreCase)||string.Equals(name,"milelix-desk",StringComparison.OrdinalIgnoreCase)||string.Equals(name,"milelix_desk",StringComparison.OrdinalIgnoreCase);}
  /// <summary>
  /// An incomplete expected snapshot never matches: it needs a positive session, positive start
  /// ticks and a non-blank path. Only then are the PID, session, start time and path compared.
  /// </summary>
  internal static bool IsSameProcess(RunningMilelixProcess expected,RunningMilelixProcess current){
   return expected!=null&&current!=null&&expected.Id==current.Id&&expected.Session>0&&expected.Session==current.Session&&expected.StartedUtcTicks>0&&expected.StartedUtcTicks==current.StartedUtcTicks&&!string.IsNullOrWhiteSpace(expected.Path)&&string.Equals(expected.Path,current.Path,StringComparison.OrdinalIgnoreCase);
  }
 }
 sealed class NativeMilelixProcessOperations:ICloseProcessOperations {
  /// <summary>
  /// The session and own ID are captured once, at construction, and every discovery and action is
  /// limited to that session.
  /// </summary>
  readonly List<MilelixInstallationInfo> installations;readonly int session,ownId;readonly Action<string> log;
  internal NativeMilelixProcessOperations(List<MilelixInstallationInfo> installations,Action<string> log){
   this.installations=installations;this.log=log;
   using(var current=Process.GetCurrentProcess()){session=current.SessionId;ownId=current.Id;}
   // Session 0 is the non-interactive services session, so running from there is refused.
   if(session<=0)throw new InvalidOperationException("نصب مجدد را در نشست کاربری ویندوز اجرا کنید.");
  }
  public List<RunningMilelixProcess> Discover(){
   var result=new List<RunningMilelixProcess>();
   foreach(var item in Process.GetProcesses()){
    using(item){
     bool candidate=false;
     try{
      // The candidate flag is set only after the name matches. Access errors on unrelated
      // processes are therefore swallowed, while errors on a matching process are rethrown unless
      // it has exited meanwhile.
      if(item.Id==ownId||!MilelixProcessCloser.IsMilelixName(item.ProcessName))continue;candidate=true;
      if(item.SessionId!=session)continue; // Another user's copy remains untouched.
      if(item.HasExited)continue;
      var snapshot=Snapshot(item);
      // A name match whose file cannot be identified aborts the whole discovery instead of being
      // skipped.
      if(!IsIdentifiedProduct(snapshot.Path))throw new InvalidOperationException("هویت فایل درسان‌دسک در حال اجرا تأیید نشد؛ برنامه را دستی ببندید. مسیر: "+snapshot.Path);
      // Checked again because the process can exit while its snapshot is being read.
      if(item.HasExited)continue;
      result.Add(snapshot);log("Identified interactive MilelixDesk process; PID="+snapshot.Id+"; session="+snapshot.Session+"; startedUtcTicks="+snapshot.StartedUtcTicks+"; path="+snapshot.Path);
     }
     catch(Win32Exception){if(candidate&&!HasExited(item))throw;}
     catch(InvalidOperationException){if(candidate&&!HasExited(item))throw;}
    }
   }
   return result;
  }
  /// <summary>
  /// If the query itself fails, this returns false, so the catch blocks in Discover rethrow.
  /// </summary>
  static bool HasExited(Process process){try{return process.HasExited;}catch{return false;}}
  bool IsIdentifiedProduct(string path){
   if(!MilelixProcessCloser.IsMilelixName(Path.GetFileNameWithoutExtension(path)))return false;
   // The file is accepted if its version-info product name matches, or failing that, if it lies
   // under a known install location.
   var info=FileVersionInfo.GetVersionInfo(path);if(MilelixProcessCloser.IsMilelixName(info.ProductName)||string.Equals(info.ProductName,"Milelix Desk",StringComparison.OrdinalIgnoreCase))return true;
   foreach(var install in installations){
    if(string.IsNullOrWhiteSpace(install.InstallLocation))continue;
    // The trailing separator stops C:\App from matching C:\AppOld\x.exe. The length check rejects
    // a bare drive root such as C:\, which has 3 characters.
    var root=Path.GetFullPath(install.InstallLocation).TrimEnd('\\','/')+Path.DirectorySeparatorChar;
    if(root.Length>4&&path.StartsWith(root,StringComparison.OrdinalIgnoreCase))return true;
   }
   return false;
  }
  static RunningMilelixProcess Snapshot(Process process){
   // Reading MainModule can throw Win32Exception for a process this one cannot inspect; callers
   // catch or propagate it.
   return new RunningMilelixProcess{Id=process.Id,Session=process.SessionId,StartedUtcTicks=process.StartTime.ToUniversalTime().Ticks,Path=Path.GetFullPath(process.MainModule.FileName)};
  }
  Process OpenVerified(RunningMilelixProcess item){
   // GetProcessById throws ArgumentException when no process has that ID, which is reported as
   // null, meaning already gone.
   Process process;try{process=Process.GetProcessById(item.Id);}catch(ArgumentException){return null;}
   try{
    if(process.HasExited){process.Dispose();return null;}
    // Force Process to open and retain its native handle before operating on it.
    var attached=process.Handle;
    // A PID that now belongs to a different process, or a different session, stops the operation
    // instead of acting on it.
    if(item.Session!=session||!MilelixProcessCloser.IsSameProcess(item,Snapshot(process)))throw new InvalidOperationException("فرایند برنامه پس از شناسایی تغییر کرده است؛ برای بررسی دوباره، نصب را تکرار کنید.");
    return process;
   }
   catch{process.Dispose();throw;}
  }
  public void RequestClose(RunningMilelixProcess item){
   using(var process=OpenVerified(item)){
    if(process==null)return;
    if(process.MainWindowHandle!=IntPtr.Zero)log("CloseMainWindow requested; PID="+item.Id+"; accepted="+process.CloseMainWindow());
    else log("MilelixDesk has no visible main window; PID="+item.Id);
   }
  }
  public bool WaitForExit(RunningMilelixProcess item,int milliseconds){
   // A process that is gone or has already exited counts as exited without waiting.
   using(var process=OpenVerified(item))return process==null||process.HasExited||process.WaitForExit(milliseconds);
  }
  public void ForceClose(RunningMilelixProcess item){
   // Does nothing if the process is already gone or has exited; otherwise it is killed without
   // waiting.
   using(var process=OpenVerified(item)){if(process==null||process.HasExited)return;log("Terminating confirmed application process; PID="+item.Id);process.Kill();}
  }
 }
}
