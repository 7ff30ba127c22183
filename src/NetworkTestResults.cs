/*
 * Reads the Windows Firewall state for the Domain, Private and Public profiles from the
 * local-machine registry, and holds small result records for TCP, UDP and ping probes.
 * ReadRegistry opens both the local firewall keys and the group-policy keys for each profile. It
 * passes the raw values to FromValues, where a policy value takes precedence over the local one.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PrilaVia {
 internal sealed class FirewallProfileState{
  const string LocalRoot=@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
  const string PolicyRoot=@"SOFTWARE\Policies\Microsoft\WindowsFirewall\";
  public string Name{get;set;}public bool Enabled{get;set;}public bool OutboundBlock{get;set;}public string LogFile{get;set;}
  /// <summary>
  /// A non-null policy value always wins. Enabled is false only when the value is the integer 0, so
  /// a missing or non-integer value counts as enabled. OutboundBlock is true only for the integer
  /// 1, and a non-string log value gives a null LogFile.
  /// </summary>
  internal static FirewallProfileState FromValues(string name,object policyEnabled,object localEnabled,object policyOutbound,object localOutbound,object policyLog,object localLog){object e=policyEnabled??localEnabled,o=policyOutbound??localOutbound,l=policyLog??localLog;return new FirewallProfileState{Name=name,Enabled=!(e is int)||(int)e!=0,OutboundBlock=o is int&&(int)o==1,LogFile=l as string};}
  internal static System.Collections.Generic.List<FirewallProfileState> ReadRegistry(){
   var values=new System.Collections.Generic.List<FirewallProfileState>();
   // On a 64-bit system, the 64-bit view is requested explicitly so that a 32-bit process does not
   // read the redirected keys.
   var view=Environment.Is64BitOperatingSystem?Microsoft.Win32.RegistryView.Registry64:Microsoft.Win32.RegistryView.Default;
   using(var local=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,view)){
   // Each pair is a display name and a registry subkey name; note that Private maps to
   // StandardProfile.
   foreach(var profile in new[]{new[]{"Domain","DomainProfile"},new[]{"Private","StandardProfile"},new[]{"Public","PublicProfile"}}){
    using(Microsoft.Win32.RegistryKey localProfile=local.OpenSubKey(LocalRoot+profile[1]),policyProfile=local.OpenSubKey(PolicyRoot+profile[1]))
    using(Microsoft.Win32.RegistryKey localLogging=local.OpenSubKey(LocalRoot+profile[1]+@"\Logging"),policyLogging=local.OpenSubKey(PolicyRoot+profile[1]+@"\Logging")){
    // A profile is skipped only when both of its keys are missing. Missing Logging keys just leave
    // LogFile null.
    if(localProfile==null&&policyProfile==null)continue;
    values.Add(FromValues(profile[0],policyProfile==null?null:policyProfile.GetValue("EnableFirewall"),localProfile==null?null:localProfile.GetValue("EnableFirewall"),policyProfile==null?null:policyProfile.GetValue("DefaultOutboundAction"),localProfile==null?null:localProfile.GetValue("DefaultOutboundAction"),policyLogging==null?null:policyLogging.GetValue("LogFilePath"),localLogging==null?null:localLogging.GetValue("LogFilePath")));
    }
   }
   }
   return values;}
 }

 internal sealed class TcpTestResult{public bool Success{get;set;}public string Detail{get;set;}public bool SourceUnusable{get;set;}}

 /// <summary>
 /// SentBytes and ReceivedBytes sit beside the probe state, so a result can report partial traffic.
 /// </summary>
 internal sealed class UdpTestResult{public UdpProbeState State{get;set;}public string Detail{get;set;}public int SentBytes{get;set;}public int ReceivedBytes{get;set;}}

 internal sealed class PingTestResult{public bool Success{get;set;}public string Detail{get;set;}}
}
