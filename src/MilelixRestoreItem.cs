namespace PrilaVia
{
    // One archive entry and the destination it is restored to.
    internal sealed class MilelixRestoreItem
    {
        internal string Entry, Relative, Destination, Hash;
        internal MilelixDataRoot Root;
        internal long Length;
    }
}
