using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace PrilaVia {
    /// <summary>
    /// One troubleshooter window per user and session. The owner holds a named mutex and publishes
    /// its process, window and version in a small record beside the temp files; a second copy reads
    /// that record to bring the window forward, or, when the running copy is older, asks it to
    /// close through a named event and takes the lock over. Program.Main only uses it on Windows;
    /// the record and the event work anywhere.
    /// </summary>
    internal sealed class MilelixSingleInstance : IDisposable {
        private const string HandoffPrefix = "--handoff=";
        private static readonly IntPtr Broadcast = new IntPtr(0xFFFF);
        /// <summary>How long a newer copy waits for the older one to close.</summary>
        internal static int ReplaceWaitMilliseconds = 15000;
        /// <summary>How long an elevated copy waits for the copy that started it to exit.</summary>
        internal static int HandoffWaitMilliseconds = 20000;
        private readonly string name;
        private readonly string recordPath;
        private Mutex mutex;
        private EventWaitHandle closeRequest;
        private RegisteredWaitHandle closeWait;
        private IntPtr window;
        internal bool Owns;
        internal string OtherVersion = "";
        internal int ActivateMessage;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        internal MilelixSingleInstance(string name) {
            this.name = name;
            recordPath = Path.Combine(Path.GetTempPath(), new string(name.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray()) + ".owner");
            if (Path.DirectorySeparatorChar == '\\')
                try { ActivateMessage = RegisterWindowMessage(name + ".Activate"); } catch (Exception) { ActivateMessage = 0; }
            mutex = new Mutex(false, name);
            Owns = TryTake(0);
            if (Owns) Publish();
        }

        /// <summary>
        /// Stable across versions, so a new build finds an old one; "Local\" keeps it to this
        /// session and the SID to this user.
        /// </summary>
        internal static string CurrentName() {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return @"Local\MilelixDesk.Diagnostic." + identity.User.Value;
        }

        /// <summary>
        /// Appended straight to an elevated relaunch's arguments, hence the leading space; it does
        /// not end in "-elevated", which Program.Main reads as an elevated start.
        /// </summary>
        internal static string HandoffArgument() {
            using (Process current = Process.GetCurrentProcess())
                return " " + HandoffPrefix + current.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The elevated copy waits, bounded, for the copy that started it to exit and free the
        /// lock. Without the argument, or when that process is gone, it returns at once.
        /// </summary>
        internal static void WaitForHandoff(string[] args) {
            string argument = args == null ? null : args.FirstOrDefault(a => a != null && a.StartsWith(HandoffPrefix, StringComparison.Ordinal));
            int id;
            if (argument == null || !int.TryParse(argument.Substring(HandoffPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out id)) return;
            try {
                using (Process current = Process.GetCurrentProcess()) if (current.Id == id) return;
                using (Process previous = Process.GetProcessById(id)) previous.WaitForExit(HandoffWaitMilliseconds);
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            } catch (System.ComponentModel.Win32Exception) { }
        }

        /// <summary>
        /// Not older: the running copy is this version or newer, or tells no version. Otherwise it
        /// is asked to close; Replaced once the lock is ours, Blocked when it stays open (its
        /// window refuses to close during a repair).
        /// </summary>
        internal MilelixReplaceResult ReplaceOlder(Version current) {
            string[] record = Read();
            Version other;
            if (record == null || !Version.TryParse(record[2], out other)) return MilelixReplaceResult.NotOlder;
            OtherVersion = record[2];
            if (other >= current) return MilelixReplaceResult.NotOlder;
            // A copy that has no window yet, or runs elevated, cannot be asked; the wait then ends
            // Blocked.
            try {
                using (EventWaitHandle request = EventWaitHandle.OpenExisting(name + ".Close")) request.Set();
            } catch (WaitHandleCannotBeOpenedException) {
            } catch (UnauthorizedAccessException) { }
            Owns = TryTake(ReplaceWaitMilliseconds);
            if (!Owns) return MilelixReplaceResult.Blocked;
            Publish();
            return MilelixReplaceResult.Replaced;
        }

        /// <summary>Brings the running copy's window forward; without a known window, any copy's.</summary>
        internal void ActivateExisting() {
            if (ActivateMessage == 0) return;
            string[] record = Read();
            int id;
            if (record != null && int.TryParse(record[0], NumberStyles.None, CultureInfo.InvariantCulture, out id))
                try { AllowSetForegroundWindow(id); } catch (Exception) { }
            IntPtr target = WindowOf(record);
            Post(target == IntPtr.Zero ? Broadcast : target, ActivateMessage);
        }

        /// <summary>
        /// The owner publishes its window, and closes it when a newer copy asks; the window's own
        /// closing rules still apply.
        /// </summary>
        internal void Attach(Form form) {
            if (!Owns || form == null || form.IsDisposed) return;
            window = form.Handle;
            Publish();
            if (closeRequest != null) return;
            closeRequest = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Close");
            closeWait = ThreadPool.RegisterWaitForSingleObject(closeRequest, delegate {
                try { if (!form.IsDisposed) form.BeginInvoke(new Action(form.Close)); } catch (InvalidOperationException) { }
            }, null, Timeout.Infinite, false);
        }

        public void Dispose() {
            if (closeWait != null) { closeWait.Unregister(null); closeWait = null; }
            if (closeRequest != null) { closeRequest.Dispose(); closeRequest = null; }
            if (mutex == null) return;
            if (Owns) {
                try {
                    // The record goes only while it is still this process's.
                    string[] record = Read();
                    if (record != null && record[0] == ProcessId()) File.Delete(recordPath);
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
                try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
                Owns = false;
            }
            mutex.Dispose();
            mutex = null;
        }

        private bool TryTake(int milliseconds) {
            // An abandoned mutex (the owner died) is still handed to this waiter.
            try { return mutex.WaitOne(milliseconds); } catch (AbandonedMutexException) { return true; }
        }

        private void Publish() {
            string version = typeof(MilelixSingleInstance).Assembly.GetName().Version.ToString(3);
            try { File.WriteAllText(recordPath, ProcessId() + "\n" + window.ToInt64().ToString(CultureInfo.InvariantCulture) + "\n" + version); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Process id, window handle and version, or null when there is no whole record.</summary>
        private string[] Read() {
            try {
                string[] lines = File.ReadAllText(recordPath).Split('\n');
                return lines.Length == 3 ? lines : null;
            } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        }

        private static IntPtr WindowOf(string[] record) {
            long handle;
            return record != null && long.TryParse(record[1], NumberStyles.None, CultureInfo.InvariantCulture, out handle) ? new IntPtr(handle) : IntPtr.Zero;
        }

        private static void Post(IntPtr target, int message) {
            if (target == IntPtr.Zero || Path.DirectorySeparatorChar != '\\') return;
            try { PostMessage(target, message, IntPtr.Zero, IntPtr.Zero); } catch (Exception) { }
        }

        private static string ProcessId() {
            using (Process current = Process.GetCurrentProcess()) return current.Id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
