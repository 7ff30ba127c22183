/*
 * Holds the fields read for one installed copy; DisplayText joins the name and version, trimmed so
 * that a missing part leaves no stray space.
 */
using System;
using Microsoft.Win32;

namespace PrilaVia
{
    // One installed copy: an uninstall-registry entry or a known install folder.
    internal sealed class MilelixInstallationInfo
    {
        internal string DisplayName, DisplayVersion, UninstallString, QuietUninstallString, ProductCode, InstallLocation, RegistrySource, RegistryKeyName;
        internal Version ParsedVersion;
        internal bool WindowsInstaller;
        internal RegistryHive RegistryHive;
        internal RegistryView RegistryView;
        internal string DisplayText { get { return ((DisplayName ?? "") + " " + (DisplayVersion ?? "")).Trim(); } }
    }
}
