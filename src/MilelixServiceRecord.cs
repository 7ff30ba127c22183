using System;

namespace PrilaVia
{
    // The product's Windows service as registered, or only the executable it should run when no
    // service is registered (Name is null then).
    internal sealed class MilelixServiceRecord
    {
        internal string Name, Path, Executable, State, Mode, Account;
        internal bool Exists { get { return Name != null; } }
        // The same binPath form the service is registered with elsewhere: the quoted executable and --service.
        internal string ExpectedPath { get { return "\"" + Executable + "\" --service"; } }
        internal bool CorrectCommand { get { return Exists && string.Equals((Path ?? "").Trim(), ExpectedPath, StringComparison.OrdinalIgnoreCase); } }
    }
}
