using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // A data folder of the application, with the key it is stored under.
    internal sealed class MilelixDataRoot
    {
        internal string Key;
        internal string Path;
        internal MilelixDataKind Kind;
    }

    // One file on the disk, headed to the archive under its data folder's key.
    internal sealed class MilelixDataFile
    {
        internal MilelixDataRoot Root;
        internal string Path;
        internal string Relative;
        internal long Length;
        internal DateTime ModifiedUtc;
        internal string Hash;
        internal byte[] Content;

        /// <summary>
        /// Backslashes become forward slashes so archive entry names match across tools, e.g.
        /// Data/key/a/b.txt.
        /// </summary>
        internal string EntryName { get { return "Data/" + Root.Key + "/" + Relative.Replace('\\', '/'); } }
    }

    internal sealed class MilelixBackupReceipt
    {
        internal string Path;
        internal List<MilelixDataFile> Files;
        internal List<string> DirectoryEntries;
        internal bool Verified;
    }
}
