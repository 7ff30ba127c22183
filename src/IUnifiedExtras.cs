/*
 * Contracts that keep the MAC-override helper, the three extra repairs and the latest-release
 * lookup swappable. The repairs each report through an ExtraOutcome.
 */
using System.Collections.Generic;

namespace PrilaVia {
    interface ICloneMacOps {
        /// <summary>
        /// Override and RemoveOverride return text, and RemoveOverride takes a folder for backups.
        /// </summary>
        List<MacCard> Cards();string Override(MacCard card);string RemoveOverride(MacCard card,string backupFolder);bool Restart(MacCard card);string VirtualModel();
        void Wait(int milliseconds);void Log(string text);
    }
    interface IUnifiedExtras {
        ExtraOutcome FixOldCopies();
        ExtraOutcome FixServerReach();
        ExtraOutcome FixEcho();
    }
    interface IUnifiedSiteSource {
        SiteRelease SiteLatest();
    }
}
