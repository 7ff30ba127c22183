using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // What the codec probe found on this computer. CacheUtc is MinValue when the product's codec
    // record has no time.
    internal sealed class AutoCodecEvidence
    {
        internal readonly HashSet<string> Encode = new HashSet<string>();
        internal readonly HashSet<string> Decode = new HashSet<string>();
        internal Version WindowsVersion;
        internal double? MemoryGb;
        internal int? LogicalProcessors;
        internal bool? Windows64Bit;
        internal string LocalConnection, Hardware = "";
        internal DateTime CacheUtc = DateTime.MinValue;
    }
}
