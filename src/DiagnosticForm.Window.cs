using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticForm : Form
    {
        private readonly bool autoStartReinstall;

        // Layout panels and controls, all made in the constructor except the data buttons, which
        // BuildDataActions makes.
        private TableLayoutPanel mainBody, mainMaintenance, mainRepairs, mainStatus, mainData, footerActionsPanel, resultActionsPanel;
        private Panel mainViewport;
        private ToolTip helpToolTip;
        private Button reinstallButton, fullUninstallButton, repairTimeButton, dnsButton, networkSettingsButton, codecGuideButton, installerFolderButton, moreToolsButton, undoDnsButton;
        private Button randomIdButton, cacheButton, backupConnectionsButton, restoreConnectionsButton;
        private Button runButton, saveButton, actionButton;
        private ProgressBar progressBar;
        private Label progressLabel, summaryLabel, detailsTitle;
        private DataGridView resultsGrid;
        private RichTextBox detailsBox;
        private BackgroundWorker worker;
        private System.Windows.Forms.Timer availabilityTimer;

        // The last completed scan; null while a scan runs.
        private DiagnosticRun latestRun;
        private DiagnosticResult selectedActionResult;
        private bool updateInProgress, toolsOpen, aligningDetails, arrangingAvailableActions, reportActionsCurrent;
        // True from the start, so actions are allowed before the first SetUpdateUiEnabled.
        private bool mainActionsEnabled = true;
        private bool freshOffersRunning, freshOffersRequested, installerLookupRunning, toolUpdateChecked, finishRunning;
        private string presetFixScope, savedInstaller, batchCurrentLabel;
        // The pending-reinstall mark last offered without a saved installer, for every window as
        // CreateArtifactUpdatePlan keeps its offer.
        private static long offeredPendingMark;
        // Not null only while a repair batch collects its outcomes.
        private List<KeyValuePair<string, MaintenanceResult>> batchOutcomes;
        private PendingFixCheck pendingFixCheck;
        private readonly List<TechnicalEntry> maintenanceNotes = new List<TechnicalEntry>();
        private readonly Dictionary<TableLayoutPanel, string> layoutKeys = new Dictionary<TableLayoutPanel, string>();
        // Null until NumberMainButtons runs; the layout and the availability refresh wait for it.
        private Dictionary<MilelixButtonId, Button> numberedButtons;
        private MilelixActionAvailability availableActions = new MilelixActionAvailability();

        private static string ReinstallButtonCaption { get { return MilelixButtonNumbers.Label(MilelixButtonId.Reinstall); } }

        /// <summary>
        /// Makes the four data buttons (reset ID, cache, backup, restore) in a row of their own. The
        /// responsive layout moves them into the tools grid and hides this row.
        /// </summary>
        private Control BuildDataActions()
        {
            randomIdButton = MakeButton(MilelixButtonNumbers.Label(MilelixButtonId.ResetId), 220);
            randomIdButton.Click += RandomIdClick;
            cacheButton = MakeButton(MilelixButtonNumbers.Label(MilelixButtonId.ClearCache), 220);
            cacheButton.Click += CacheClick;
            backupConnectionsButton = MakeButton(MilelixButtonNumbers.Label(MilelixButtonId.Backup), 220);
            backupConnectionsButton.Click += BackupConnectionsClick;
            restoreConnectionsButton = MakeButton(MilelixButtonNumbers.Label(MilelixButtonId.Restore), 220);
            restoreConnectionsButton.Click += RestoreConnectionsClick;
            mainData = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty, RightToLeft = RightToLeft.Yes };
            SetSingleRowLayout(mainData);
            mainData.Controls.AddRange(new Control[] { randomIdButton, cacheButton, backupConnectionsButton, restoreConnectionsButton });
            return mainData;
        }

        // Puts each button's number in front of its text and orders the tab stops by number.
        private void NumberMainButtons()
        {
            numberedButtons = new Dictionary<MilelixButtonId, Button>
            {
                { MilelixButtonId.Run, runButton }, { MilelixButtonId.Reinstall, reinstallButton },
                { MilelixButtonId.FullUninstall, fullUninstallButton }, { MilelixButtonId.SaveSupport, saveButton },
                { MilelixButtonId.CheckDns, dnsButton }, { MilelixButtonId.RepairClock, repairTimeButton },
                { MilelixButtonId.ResetId, randomIdButton }, { MilelixButtonId.ClearCache, cacheButton },
                { MilelixButtonId.CodecGuide, codecGuideButton }, { MilelixButtonId.Backup, backupConnectionsButton },
                { MilelixButtonId.Restore, restoreConnectionsButton }, { MilelixButtonId.NetworkTargets, networkSettingsButton },
                { MilelixButtonId.InstallerFolder, installerFolderButton }, { MilelixButtonId.SelectedAction, actionButton }
            };
            foreach (KeyValuePair<MilelixButtonId, Button> item in numberedButtons)
            {
                MilelixButtonNumbers.Bind(item.Value, (int)item.Key);
                item.Value.TabIndex = (int)item.Key;
            }
        }

        private void CodecGuideClick(object sender, EventArgs e)
        {
            using (MilelixAutoCodecDialog dialog = new MilelixAutoCodecDialog()) dialog.ShowDialog(this);
        }

        private async void CacheClick(object sender, EventArgs e) { await RunMaintenanceAsync(true); }

        private async void BackupConnectionsClick(object sender, EventArgs e) { await RunMaintenanceAsync(false); }

        private async void RepairTimeClick(object sender, EventArgs e) { await TimeRepairAsync(); }

        /// <summary>
        /// Runs one offer of a repair batch through the same method its button uses. Each of them
        /// skips its confirmation while the batch runs and adds its outcome to batchOutcomes.
        /// </summary>
        private async Task ExecuteFreshOfferAsync(FreshRepairOffer offer)
        {
            batchCurrentLabel = offer.Label;
            DiagnosticResult finding = offer.Findings.Count == 0 ? null : offer.Findings[0];
            switch (offer.Action)
            {
                case DiagnosticActionKind.RepairService: await RunServiceMaintenanceAsync(true); break;
                case DiagnosticActionKind.RepairTime: await TimeRepairAsync(); break;
                case DiagnosticActionKind.RecheckTime: await ReadOnlyTimeRecheckAsync(); break;
                case DiagnosticActionKind.CheckDns: await DnsBatchFixAsync(); break;
                // The offer reads "remove every version and install the new one", which is the
                // reinstall: it removes the old versions before installing.
                case DiagnosticActionKind.CleanupRegistry: await ReinstallAsync(); break;
                case DiagnosticActionKind.UpdateMilelixDesk: await RunMilelixUpdateAsync(finding); break;
            }
        }

        // Asked from the removal's worker thread when the app did not close by itself.
        private bool ConfirmDataProcessClose(List<RunningMilelixProcess> processes)
        {
            Func<bool> ask = () => MilelixDialogs.Show(this, new MilelixDialogModel
            {
                Title = "بستن درسان\u200Cدسک",
                Summary = "درسان\u200Cدسک هنوز باز است و خودش بسته نشد. برای ادامه، برنامه بسته شود؟",
                Notice = "اتصال\u200Cهای فعال قطع می\u200Cشوند.",
                Confirmation = true,
                PrimaryText = "بستن برنامه",
                Tone = DialogTone.Warning,
                Details = string.Join("\r\n", processes.Select(p => "PID=" + p.Id + " | " + p.Path).ToArray())
            }) == DialogResult.Yes;
            return InvokeRequired ? (bool)Invoke(ask) : ask();
        }

        private string DownloadToolUpdate(ToolRelease release) { return ToolUpdater.Download(release, null); }

        /// <summary>
        /// A cloned Windows keeps the card address it was cloned with, so the app would derive the
        /// same ID again. With the user's consent the manual address is removed first (a .reg backup
        /// goes into the log folder). False stops the reset.
        /// </summary>
        private async Task<bool> CloneMacFirst()
        {
            MaintenanceResult result = new MaintenanceResult();
            CloneMacState state = await Task.Run(() => MilelixCloneMac.Assess(new NativeCloneMacOps(result.Lines.Add)));
            if (state.Override == null) return true;
            MilelixDialogModel ask = new MilelixDialogModel
            {
                Title = MilelixCloneMac.Stage,
                Summary = "روی کارت شبکهٔ «" + state.Card.Name + "» آدرس دستی گذاشته شده است؛ رایانه\u200Cهای کلون\u200Cشده با آن شناسهٔ یکسان می\u200Cگیرند. آدرس دستی برداشته و کارت شبکه یک بار خاموش و روشن شود؟",
                Notice = "اتصال اینترنت چند ثانیه قطع می\u200Cشود.",
                Confirmation = true,
                PrimaryText = "برداشتن آدرس دستی",
                Tone = DialogTone.Warning
            };
            ask.Facts.Add(new DialogFact("آدرس فعلی", state.Card.MacText, true));
            ask.Facts.Add(new DialogFact("شناسهٔ فعلی", state.Id, true));
            if (MilelixDialogs.Show(this, ask) != DialogResult.Yes) return false;
            SetUpdateUiEnabled(false);
            try
            {
                progressLabel.Text = "در حال برداشتن آدرس دستی کارت شبکه...";
                await Task.Run(() =>
                {
                    result.CreateFolder("CloneMacLogs");
                    CloneMacFix fix = MilelixCloneMac.Fix(new NativeCloneMacOps(result.Log), state, result.Folder);
                    result.Success = fix.Done;
                    result.Changed = fix.Backup != null;
                    result.Removed = result.Changed ? 1 : 0;
                    result.Message = fix.Done ? "کارت شبکه با آدرس " + fix.NewMac + " برگشت؛ شناسهٔ تازه: " + fix.NewId : fix.Error;
                    result.Log(result.Message);
                });
            }
            finally { SetUpdateUiEnabled(true); }
            if (!result.Success) ShowMaintenanceResult(MilelixCloneMac.Stage, result);
            else RecordMaintenanceResult(MilelixCloneMac.Stage, result);
            return result.Success;
        }
    }
}
