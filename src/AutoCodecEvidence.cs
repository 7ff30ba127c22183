using System;
using System.Collections.Generic;

namespace PrilaVia
{
    // What the codec probe found on this computer. CacheUtc stays MinValue when no codec record of
    // the product was read.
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
