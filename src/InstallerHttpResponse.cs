using System;
using System.IO;

namespace PrilaVia
{
    // One HTTP answer as the installer download reads it: the status (kept for errors and
    // redirects too), where a redirect points, the address that answered, the validators the
    // cache keeps, and the body.
    internal sealed class InstallerHttpResponse : IDisposable
    {
        internal int Status;
        internal string Location, FinalAddress, ETag;
        // Content-Length; null when the server did not say.
        internal long? Length;
        internal DateTime? LastModifiedUtc;
        // The first byte of a 206 answer (Content-Range), so a resume appends only where it left off.
        internal long? RangeStart;
        internal Stream Body;
        // The connection behind the body, released with it.
        internal IDisposable Source;

        public void Dispose()
        {
            if (Body != null) { Body.Dispose(); Body = null; }
            if (Source != null) { Source.Dispose(); Source = null; }
        }
    }
}
