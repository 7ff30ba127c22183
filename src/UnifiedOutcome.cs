using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace PrilaVia
{
    sealed class UnifiedOutcome
    {
        internal bool Completed, Blocked, RestartRequired;
        internal string CurrentVersion, AvailableVersion, Error;
        internal DiagnosticRun Scan;

        internal readonly List<string> Warnings = new List<string>();
        internal readonly List<string> Repairs = new List<string>();
        internal readonly List<string> Healthy = new List<string>();
        internal readonly List<string> Notes = new List<string>();
        internal readonly Dictionary<string, string> RepairWarnings = new Dictionary<string, string>();

        // Everything that still needs someone's attention. A repair that failed counts:
        // a panel that ended with a repair the mode could not make is not a green one.
        internal IEnumerable<string> Attention
        {
            get
            {
                // Warnings come first, then failed repairs, then scan warnings and errors, with
                // the overall error last.
                return Warnings.Concat(RepairWarnings.Values)
                    .Concat(Scan == null ? new string[0] : Scan.Results
                        .Where(r => r.Level == DiagnosticLevel.Warning || r.Level == DiagnosticLevel.Error)
                        .Select(r => r.Title + ": " + UnifiedReport.Detail(r)))
                    .Concat(string.IsNullOrEmpty(Error) ? new string[0] : new[] { Error })
                    .Distinct();
            }
        }
    }

}
