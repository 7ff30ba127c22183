/*
 * Two independent helpers for a remote-desktop product. MilelixQualityAdvice turns codec and
 * hardware evidence plus a speed test into a suggested bitrate percentage and frame rate for each
 * direction, then phrases it as one user-facing sentence. MilelixRemovalRemainders finds firewall
 * rules, shortcuts and registry entries that point at the product's installed executable and
 * either counts them or deletes them. Run chains all three scans; with remove false it acts as a
 * check that throws while anything is left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Reflection;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace PrilaVia {
internal static class MilelixQualityAdvice {
    /// <summary>
    /// Returns null when no rule fires; otherwise bitrate is 15, 20 or 30 and fps is 10 or 15. For
    /// example, 0.8 Mbps gives limited and capped, so 15% and 10 fps; 1.5 Mbps gives only capped,
    /// so 20% and 15 fps unless memory is under 1.5 GB.
    /// </summary>
    internal static MilelixQualityTrial Recommend(AutoCodecEvidence evidence, SpeedResult speed, bool sending) {
        // The measured throughput in Mbps for the chosen direction; null means unmeasured and
        // disables every bandwidth rule.
        double? throughput = sending ? speed.UploadMbps : speed.DownloadMbps;
        string candidate = AutoCodecAdvice.Candidate(evidence, speed, sending);
        // Hardware weakness is only considered when the candidate codec is absent from the
        // machine's encode or decode list for this direction.
        bool codecAlreadyCompatible = (sending ? evidence.Encode : evidence.Decode).Contains(candidate);
        // Version 6.2 is the cutoff, so any Windows version below it counts as old.
        bool oldWindows = evidence.WindowsVersion != null && evidence.WindowsVersion < new Version(6, 2);
        bool lowMemory = evidence.MemoryGb != null && evidence.MemoryGb <= 2.5;
        bool weakCpu = evidence.LogicalProcessors != null && evidence.LogicalProcessors <= 2;
        bool limitedMemory = evidence.MemoryGb != null && evidence.MemoryGb <= 4.5;
        bool modestCpu = evidence.LogicalProcessors != null && evidence.LogicalProcessors <= 4;
        // Null evidence fields make their flags false, so missing data never causes a
        // recommendation by itself.
        bool hardwareWeakness = !codecAlreadyCompatible && (weakCpu || (limitedMemory && (oldWindows ||
            (evidence.Windows64Bit == false && modestCpu))));
        bool limited = throughput != null && throughput < 1;
        bool capped = throughput != null && throughput < 2;
        // && binds tighter than ||, so each latency, jitter or Wi-Fi clause is a separate
        // alternative. On the Wi-Fi label the jitter threshold drops from 60 to 40 ms, and two or
        // more failed pings also count as unstable.
        bool unstable = speed.LatencyMs != null && speed.LatencyMs > 200 ||
            speed.JitterMs != null && speed.JitterMs > 60 || speed.PingFailed >= 2 ||
            evidence.LocalConnection == "وای\u200Cفای" && speed.JitterMs != null && speed.JitterMs > 40;
        // Instability only matters below 5 Mbps; faster links are never throttled for jitter
        // alone.
        bool weak = throughput != null && throughput < 5 && unstable;
        if (!capped && !weak && !lowMemory && !hardwareWeakness) {
            return null;
        }
        List<string> reasons = new List<string>();
        // Capped and weak are mutually exclusive as reasons, because weak is only reported when
        // the throughput is at least 2 Mbps.
        if (capped) reasons.Add("سرعت محدود این مسیر");
        else if (weak) reasons.Add("سرعت محدود همراه با نوسان یا تأخیر");
        if (lowMemory) reasons.Add("حافظهٔ کم");
        if (hardwareWeakness) {
            reasons.Add(oldWindows ? "منابع محدود روی ویندوز قدیمی و نبود شتاب‌دهی ثبت‌شده برای کدک"
                                   : "پردازش محدود و نبود شتاب‌دهی ثبت‌شده برای کدک");
        }
        bool extremeMemory = evidence.MemoryGb != null && evidence.MemoryGb < 1.5;
        return new MilelixQualityTrial {
            BitratePercent = limited ? 15 : (capped || weak ? 20 : 30),
            Fps = limited || extremeMemory || oldWindows && lowMemory && weakCpu && !codecAlreadyCompatible ? 10 : 15,
            Reason = string.Join("، ", reasons)
        };
    }

    /// <summary>
    /// Evaluates both directions with the same evidence and returns null only when neither needs a
    /// change.
    /// </summary>
    internal static string Action(AutoCodecEvidence evidence, SpeedResult speed) {
        MilelixQualityTrial send = Recommend(evidence, speed, true);
        MilelixQualityTrial receive = Recommend(evidence, speed, false);
        if (send == null && receive == null) return null;
        // Identical trials collapse into one "both directions" sentence; otherwise each non-null
        // direction gets its own clause.
        if (send != null && receive != null && send.BitratePercent == receive.BitratePercent && send.Fps == receive.Fps) {
            return "برای هر دو جهت، " + Setting(send) + " را امتحان کنید.";
        }
        // The " | " separator appears only when both clauses are present.
        return (send == null ? "" : "برای ارسال، " + Setting(send))
             + (send != null && receive != null ? " | " : "")
             + (receive == null ? "" : "برای دریافت، " + Setting(receive)) + " را امتحان کنید.";
    }

    private static string Setting(MilelixQualityTrial trial) {
        return "«کیفیت تصویر دلخواه»: میزان بیت " + trial.BitratePercent.ToString(CultureInfo.InvariantCulture) +
               "٪، FPS " + trial.Fps.ToString(CultureInfo.InvariantCulture);
    }
}

internal static class MilelixRemovalRemainders {
    /// <summary>
    /// Surrounding whitespace and quotes are stripped and environment variables are expanded first.
    /// A path then matches only if it is rooted, its file name passes IsMilelixName and it lies
    /// inside an Install-kind root.
    /// </summary>
    internal static bool OwnExecutable(string executable,IList<MilelixDataRoot> roots){
        if(string.IsNullOrWhiteSpace(executable))return false;
        executable=Environment.ExpandEnvironmentVariables(executable.Trim().Trim('"'));
        return Path.IsPathRooted(executable)&&MilelixProcessCloser.IsMilelixName(Path.GetFileNameWithoutExtension(executable))&&
            roots.Any(r=>r.Kind==MilelixDataKind.Install&&MilelixDataFiles.Inside(executable,r.Path));
    }
    /// <summary>
    /// Late-bound COM access through reflection, so no interop assembly is needed for the firewall
    /// or shell objects.
    /// </summary>
    private static object Get(object item,string property){return item.GetType().InvokeMember(property,System.Reflection.BindingFlags.GetProperty,null,item,null);}
    private static object Call(object item,string method,params object[] args){return item.GetType().InvokeMember(method,System.Reflection.BindingFlags.InvokeMethod,null,item,args);}
    /// <summary>
    /// FinalReleaseComObject drops every runtime reference to the COM object, so it must not be
    /// used again afterwards.
    /// </summary>
    private static void Release(object item){if(item!=null&&Marshal.IsComObject(item))Marshal.FinalReleaseComObject(item);}
    /// <summary>
    /// Returns the number of matching rules, counted whether or not removal happens.
    /// </summary>
    internal static int Firewall(IList<MilelixDataRoot> roots,bool remove,Action<string> log){
        object policy=null,rules=null;
        try{
            policy=Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2",true));
            rules=Get(policy,"Rules");
            // Rules are grouped by name, one flag per rule, because removal goes through
            // Remove(name) rather than a rule object.
            var names=new Dictionary<string,List<bool>>(StringComparer.OrdinalIgnoreCase);
            foreach(object rule in((System.Collections.IEnumerable)rules))try{
                string name=Convert.ToString(Get(rule,"Name"));
                if(!names.ContainsKey(name))names.Add(name,new List<bool>());
                names[name].Add(OwnExecutable(Convert.ToString(Get(rule,"ApplicationName")),roots));
            }finally{Release(rule);}
            int matches=0;
            foreach(var entry in names.Where(g=>g.Value.Any(v=>v))){
                matches+=entry.Value.Count(v=>v);
                if(!remove)continue;
                // A name shared with a rule for another program aborts the whole pass, so no
                // foreign rule is removed by name.
                if(entry.Value.Any(v=>!v))throw new IOException("نام قانون فایروال با برنامه دیگری مشترک است؛ حذف خودکار متوقف شد: "+entry.Key);
                log("Remove verified MilelixDesk firewall rule: "+entry.Key);
                // Remove is called once for each rule counted under the name.
                for(int i=0;i<entry.Value.Count;i++)Call(rules,"Remove",entry.Key);
            }
            return matches;
        }finally{Release(rules);Release(policy);}
    }
    internal static int Shortcuts(IList<MilelixDataRoot> roots,bool remove,Action<string> log){
        object shell=null;
        int n=0;
        try{
            shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));
            var special=new[]{Environment.SpecialFolder.DesktopDirectory,Environment.SpecialFolder.CommonDesktopDirectory,
                Environment.SpecialFolder.StartMenu,Environment.SpecialFolder.CommonStartMenu};
            // The HashSet removes duplicate folder paths and folders that resolve to empty.
            var shortcutRoots=new HashSet<string>(special.Select(Environment.GetFolderPath).Where(p=>!string.IsNullOrEmpty(p)),StringComparer.OrdinalIgnoreCase);
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(string root in shortcutRoots){
                // An explicit stack walks the tree depth-first without recursion.
                if(!Directory.Exists(root))continue;var pending=new Stack<string>();pending.Push(root);
                while(pending.Count>0){
                    string directory=pending.Pop();
                    // The seen set prevents revisiting a directory. More than 10000 directories
                    // across all roots throws instead of continuing.
                    if(!seen.Add(directory))continue;MilelixDataFiles.RequirePlainPath(directory);
                    if(seen.Count>10000)throw new IOException("تعداد پوشه‌های میان‌بر غیرمنتظره است.");
                    // Desktop roots are scanned only at their top level; Start Menu trees are
                    // walked fully, skipping reparse-point subfolders.
                    bool desktopRoot=root==Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)||
                        root==Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                    foreach(string child in desktopRoot?new string[0]:Directory.EnumerateDirectories(directory))
                        if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)pending.Push(child);
                    foreach(string link in Directory.EnumerateFiles(directory,"*.lnk")){
                        MilelixDataFiles.RequirePlainPath(link);object shortcut=null;
                        try{
                            // CreateShortcut on an existing .lnk loads it, so TargetPath reflects
                            // the file on disk.
                            shortcut=Call(shell,"CreateShortcut",link);
                            if(!OwnExecutable(Convert.ToString(Get(shortcut,"TargetPath")),roots))continue;
                            n++;
                            if(remove){log("Remove product shortcut: "+link);File.Delete(link);}
                        }finally{Release(shortcut);}
                    }
                }
            }
            return n;
        }finally{Release(shell);}
    }
    /// <summary>
    /// Counts exact product settings keys that exist and Run or RunOnce values whose command
    /// resolves to the product's executable.
    /// </summary>
    internal static int Registry(IList<MilelixDataRoot> roots,bool remove,Action<string> log){
        int n=0;var hives=new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine};
        // On a 64-bit OS both registry views are checked, because 32-bit and 64-bit writers can
        // store entries in different places.
        foreach(var hive in hives)foreach(var view in Environment.Is64BitOperatingSystem?new[]{RegistryView.Registry32,RegistryView.Registry64}:new[]{RegistryView.Registry32}){
            using(var baseKey=RegistryKey.OpenBaseKey(hive,view)){
                foreach(string path in new[]{"Software\\MilelixDesk","Software\\Milelix\\MilelixDesk"}){
                    // The key is opened only to test that it exists and is disposed before
                    // DeleteSubKeyTree runs on the base key.
                    bool exists;using(var key=baseKey.OpenSubKey(path))exists=key!=null;
                    if(!exists)continue;n++;
                    if(remove){log("Remove exact product settings key: "+hive+"/"+view+"/"+path);baseKey.DeleteSubKeyTree(path,false);}
                }
                foreach(string path in new[]{"Software\\Microsoft\\Windows\\CurrentVersion\\Run","Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce"})
                using(var key=baseKey.OpenSubKey(path,remove)){
                    if(key==null)continue;
                    foreach(string value in key.GetValueNames()){
                        string command=key.GetValue(value) as string;
                        // The command line is reduced to an executable path before it is matched
                        // against the install roots.
                        if(!OwnExecutable(MilelixDataServicePause.ServiceExecutable(command),roots))continue;
                        n++;
                        if(remove){log("Remove product autostart: "+hive+"/"+view+"/"+path+"/"+value);key.DeleteValue(value,false);}
                    }
                }
            }
        }
        return n;
    }
    /// <summary>
    /// With remove true, any count is ignored. With remove false, a nonzero total means leftovers
    /// were found, and an IOException is thrown.
    /// </summary>
    internal static void Run(IList<MilelixDataRoot> roots,bool remove,Action<string> log){
        int total=Firewall(roots,remove,log)+Shortcuts(roots,remove,log)+Registry(roots,remove,log);
        if(!remove&&total!=0)throw new IOException("بخشی از میان‌برها، قوانین فایروال یا تنظیمات ثبت‌شده باقی مانده است.");
    }
}
}
