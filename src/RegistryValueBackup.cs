/*
 * One registry value as read: its name, kind and data.
 */
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed class RegistryValueBackup
    {
        internal string Name;
        internal RegistryValueKind Kind;
        internal object Value;
    }
}
