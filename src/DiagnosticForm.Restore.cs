using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PrilaVia {
    sealed partial class DiagnosticForm : Form {
        /// <summary>
        /// Restores a confirmed backup with the product closed. The current files are kept first in
        /// Before-Restore.zip of a private folder outside every data root, and a failed write puts
        /// back what was already replaced.
        /// </summary>
        internal static MaintenanceResult ExecuteRestore(MilelixRestorePlan plan, IList<MilelixDataRoot> roots) {
            var r = new MaintenanceResult(); string before = null;
            try {
                r.CreateFolder("RestoreLogs");
                before = MilelixDataFiles.NewPrivateFolder("BeforeRestore");
                MilelixDataServicePause pause = MilelixDataMaintenance.Close(roots, r);
                int restored;
                try { restored = MilelixDataRestore.Restore(plan, roots, before, r.Log); }
                finally { MilelixDataMaintenance.Reopen(pause, r); }
                r.DataBackupFolder = before; r.DataBackupVerified = true; r.Changed = restored > 0; r.Success = true;
                r.Message = restored + " فایل اتصالات و تنظیمات بازگردانده و کنترل شد.\r\nوضعیت پیش از بازیابی نگه داشته شد:\r\n" + before;
            } catch (Exception ex) {
                r.Success = false;
                r.Message = "بازیابی پشتیبان کامل نشد: " + ex.Message + (before == null ? "" : "\r\nپوشهٔ وضعیت پیش از بازیابی:\r\n" + before);
            }
            try { r.Log(r.Message); } catch (Exception) { }
            return r;
        }
    }
}
