/*
 * Lists a data root's session folders, or returns an empty result when config\sessions does not
 * exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// Session folders of version 10.9.1 and later: config\sessions\wsess_&lt;hex&gt; under a data root.
    /// </summary>
    internal static class MilelixSessionPaths
    {
        /// <summary>
        /// \A and \z anchor the whole name, so "wsess_" alone or a name with a suffix fails.
        /// </summary>
        private static readonly Regex SessionName = new Regex(@"\Awsess_[a-fA-F0-9]{1,64}\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        internal static IEnumerable<string> Find(string dataRootPath)
        {
            string sessions = Path.Combine(dataRootPath, "config", "sessions");
            if (!Directory.Exists(sessions)) return new string[0];
            // Sorting gives a stable order, and ToList takes the folder listing at once rather
            // than later.
            return Directory.GetDirectories(sessions).Where(path => SessionName.IsMatch(Path.GetFileName(path))).OrderBy(path => path, System.StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
