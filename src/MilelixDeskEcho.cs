/*
 * Contracts for firewall rule handling, for probing installed executables and versions, and for
 * echo repairs on encrypted app configuration. IEchoOps supplies a key and raw byte reads and
 * writes, backs up locations before writing, and runs the executable either normally or as SYSTEM.
 * ExtraState is zero at Healthy, so an unset state reads as healthy.
 */
using System.Collections.Generic;

namespace PrilaVia {
    interface IFirewallOps {
        string Executable();
        List<FirewallRuleInfo> Rules();
        void Disable(FirewallRuleInfo rule); void Enable(FirewallRuleInfo rule); void AddAllow(string name,string exe,bool inbound);
    }
    interface IInstalledProbe {
        string RegisteredExecutable();
        IEnumerable<string> CandidateExecutables();
        IEnumerable<MilelixInstallationInfo> Entries();
        bool ProgramFile(string path);
        string FileVersion(string path);
    }
    interface IEchoOps {
        /// <summary>
        /// Key is a byte array used with Read and Write, which move raw bytes.
        /// </summary>
        string AppVersion(); string Executable(); List<AppConfigLocation> Locations(); byte[] Key();
        byte[] Read(string path); void Write(string path,byte[] data); string Backup(IList<AppConfigLocation> files);
        CommandResult RunOption(string executable,string arguments); CommandResult RunOptionAsSystem(string executable,string arguments);
        bool Administrator { get; }
        void Wait(int milliseconds); void Log(string text);
    }
    enum ExtraState { Healthy = 0, Fixed, Attention, Info }
}
