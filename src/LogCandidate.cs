/*
 * Plain record of one candidate log file with its file, name, kind, write time, two flags and a
 * reason string; it carries no behavior.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
namespace PrilaVia
{
    sealed class LogCandidate
    {
        internal FileInfo File;
        internal string Name;
        internal LogKind Kind;
        internal DateTime Written;
        internal bool InWindow;
        internal bool Identity;
        internal string Reason;
    }
}
