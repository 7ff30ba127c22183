namespace PrilaVia
{
    // The release the product's site publishes: the version read from the package's file name
    // and the address the published link leads to.
    internal sealed class SiteRelease
    {
        internal string Version, Url;
    }
}
