using System.Collections.Generic;

namespace PrilaVia
{
    // Stale Installed Apps entries found for removal, with the notes of the scan.
    internal sealed class RegistryCleanupScan
    {
        internal readonly List<MilelixInstallationInfo> Candidates = new List<MilelixInstallationInfo>();
        internal readonly List<string> Notes = new List<string>();
    }
}
