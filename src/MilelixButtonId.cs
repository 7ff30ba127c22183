/*
 * Button identifiers. Run starts at 1, so the default zero matches no button.
 */
using System.Windows.Forms;

namespace PrilaVia {
    enum MilelixButtonId { Run = 1, Reinstall, FullUninstall, SaveSupport, CheckDns, RepairClock, ResetId, ClearCache, CodecGuide, Backup, Restore, NetworkTargets, InstallerFolder, SelectedAction }

}
