/*
 * Installer download transports: conditional fetch, and ranged resume from a byte offset.
 */
using System;
namespace PrilaVia {
    interface IInstallerTransport { InstallerHttpResponse Open(string address,InstallerCacheRecord conditional); }
    interface IInstallerRangeTransport { InstallerHttpResponse OpenRange(string address,long offset,string etag,DateTime? modifiedUtc); }
}
