using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // What a reinstall, update or ID reset is to do. OldInstallations can be removed safely;
    // UnresolvedInstallations cannot, but still count as a previous install.
    internal sealed class MilelixUpdatePlan
    {
        internal Version MinimumVersion;
        internal string DetectedVersion, InstallerUrl, ArchitectureLabel, InstallerFileName;
        internal bool RequireAuthenticodeSignature, ManualReinstall, ResetRandomId, AllowInstallWithoutUninstall, SiteRelease;
        internal readonly List<MilelixInstallationInfo> OldInstallations = new List<MilelixInstallationInfo>();
        internal readonly List<MilelixInstallationInfo> UnresolvedInstallations = new List<MilelixInstallationInfo>();
    }
}
