using System;
using System.Globalization;

namespace PrilaVia
{
    // What the installer package says about itself: product, version and signature.
    internal sealed class MilelixPackageInfo
    {
        internal Version Version;
        internal string VersionText, ProductName, SignatureStatus, Signer, PackageLine;

        // The one-line summary of the checks the package passed.
        internal string Checks(long length, string sha256)
        {
            return "bytes=" + length.ToString(CultureInfo.InvariantCulture) + "; sha256=" + sha256 + "; version=" + VersionText + "; signature=" + SignatureStatus + "; signer=" + Signer;
        }
    }
}
