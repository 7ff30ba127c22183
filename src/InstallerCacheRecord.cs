using System;

namespace PrilaVia
{
    // A downloaded installer as the cache keeps it: where it came from and what it was.
    internal sealed class InstallerCacheRecord
    {
        internal string Url, FinalAddress, Sha256, ETag, FileName;
        internal long Length;
        internal DateTime? LastModifiedUtc;
    }
}
