using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrilaVia
{
    // The outcome of one maintenance action, with its own private log folder.
    internal sealed class MaintenanceResult
    {
        internal bool Success, Changed, VerificationInconclusive, DataBackupVerified;
        internal string Message, Folder, LogPath, DataBackupFolder;
        internal int Removed;
        internal readonly List<string> Lines = new List<string>();
        internal TimeVerificationResult ClockVerification;
        internal WindowsTimeStatus ClockWindowsStatus;
        internal bool ClockSettingsApplied, ClockResyncSucceeded;
        internal string ClockZone, ClockConfiguredServer, ClockGuidance;

        // The folder is private because some actions write config backups with passwords into it.
        // Lines logged before it existed are written into the new log first.
        internal void CreateFolder(string name)
        {
            Folder = MilelixDataFiles.NewPrivateFolder(name);
            LogPath = Path.Combine(Folder, "Log.txt");
            File.WriteAllText(LogPath, Lines.Count == 0 ? "" : string.Join("\r\n", Lines.ToArray()) + "\r\n", Encoding.UTF8);
        }

        // The line is kept in Lines first, so it still reaches the dialog when writing the log fails
        // or no folder was created; the throw then tells the caller the log is incomplete.
        internal void Log(string text)
        {
            string line = DateTime.Now.ToString("o") + " | " + text;
            Lines.Add(line);
            if (string.IsNullOrEmpty(LogPath)) throw new InvalidOperationException("پوشه گزارش عملیات ساخته نشده است.");
            File.AppendAllText(LogPath, line + "\r\n", Encoding.UTF8);
        }
    }
}
