using System.Collections.Generic;

namespace PrilaVia
{
    // A checked backup archive and the files it will write back.
    internal sealed class MilelixRestorePlan
    {
        internal string Archive, ArchiveHash;
        internal int Skipped;
        internal readonly List<MilelixRestoreItem> Items = new List<MilelixRestoreItem>();
        internal readonly List<string> Sessions = new List<string>();
    }
}
