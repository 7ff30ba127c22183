/*
 * Install-time contracts: the user's install choice, closing running processes and MSI
 * registration cleanup. Closing allows a polite request, a timed wait and a forced close. Registry
 * keys can be exported to a file before deletion.
 */
using System.Collections.Generic;

namespace PrilaVia {
    /// <summary>
    /// Install is zero, so the default choice installs.
    /// </summary>
    enum InstallChoice { Install = 0, CheckOnly, NoUser }
    interface ICloseProcessOperations { List<RunningMilelixProcess> Discover(); void RequestClose(RunningMilelixProcess item); bool WaitForExit(RunningMilelixProcess item,int milliseconds); void ForceClose(RunningMilelixProcess item); }
    interface IMsiRegistrationOps { bool KeyExists(string path); List<string> SubKeys(string path); List<string> ValueNames(string path); string ValueText(string path,string name); bool Export(string path,string file); void DeleteKeyTree(string path); void DeleteValue(string path,string name); void Log(string text); }
}
