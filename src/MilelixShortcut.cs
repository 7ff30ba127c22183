using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PrilaVia {
    /// <summary>
    /// Puts a shortcut to the troubleshooter on the user's desktop (Windows only; the caller
    /// checks the platform and swallows failures).
    /// </summary>
    internal static class MilelixShortcut {
        internal const string Name = "عیب\u200cیاب درسان\u200cدسک.lnk";

        /// <summary>An existing shortcut of that name is left as it is, wherever it points.</summary>
        internal static void EnsureOnDesktop(string executable) {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desktop) || string.IsNullOrWhiteSpace(executable)) return;
            string path = Path.Combine(desktop, Name);
            if (File.Exists(path)) return;
            object shell = null, link = null;
            try {
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                link = Call(shell, "CreateShortcut", path);
                Set(link, "TargetPath", executable);
                Set(link, "WorkingDirectory", Path.GetDirectoryName(executable) ?? "");
                Set(link, "IconLocation", executable + ",0");
                Set(link, "Description", "عیب\u200cیاب درسان\u200cدسک");
                Call(link, "Save");
            } finally { Release(link); Release(shell); }
        }

        private static object Call(object item, string method, params object[] args) { return item.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, item, args); }
        private static void Set(object item, string property, object value) { item.GetType().InvokeMember(property, BindingFlags.SetProperty, null, item, new[] { value }); }
        private static void Release(object item) { if (item != null && Marshal.IsComObject(item)) Marshal.FinalReleaseComObject(item); }
    }
}
