/*
 * Builds, shows and turns into text the program's styled dialogs. Factory methods fill a
 * MilelixDialogModel from an operation's result or from fixed wording. Show then passes the model
 * through MilelixGuidance.Prepare before a MilelixDialog is built and shown modally. TechnicalText
 * and CopyText derive plain text from the same model, run through NormalizeText so every line
 * break is CRLF. Button and Table return layout controls styled from the shared theme colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrilaVia {
    static class MilelixDialogs {
        /// <summary>
        /// Colour is a struct, so these fields hold copies taken once when the class is first
        /// initialized, and Button reads these copies.
        /// </summary>
        internal static readonly Color Brand = MilelixTheme.Accent;
        internal static readonly Color Ink = MilelixTheme.Ink;
        internal static readonly Color Muted = MilelixTheme.Muted;
        internal static readonly Color Background = MilelixTheme.Page;

        /// <summary>
        /// Prepare runs before the dialog is constructed, so the dialog sees the prepared model.
        /// The using block disposes the form once the modal loop returns. A null owner shows the
        /// dialog without a parent window.
        /// </summary>
        internal static DialogResult Show(IWin32Window owner, MilelixDialogModel model) {
            MilelixGuidance.Prepare(model);
            using (var dialog = new MilelixDialog(model))
                return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        }

        internal static string NormalizeText(string value) {
            // Brings CRLF and LF to CRLF and drops a lone CR: CRLF first becomes LF, stray CR is
            // dropped, then every LF is widened. Null gives an empty string. Example:
            // "a\r\nb\rc\n" becomes "a\r\nbc".
            return (value ?? "").Replace("\r\n", "\n").Replace("\r", "").Replace("\n", "\r\n").Trim();
        }

        /// <summary>
        /// Removes a repeat of the summary from the details. For example, summary "Done" with
        /// details "Done\r\nstep1" gives "step1", and details equal to the summary give an empty
        /// string. The log path is then appended under its own heading unless some line already
        /// matches it after trimming.
        /// </summary>
        internal static string TechnicalText(MilelixDialogModel model) {
            string text = NormalizeText(model.Details);
            string summary = NormalizeText(model.Summary);
            if (!string.IsNullOrEmpty(summary)) {
                if (text == summary) text = "";
                else if (text.StartsWith(summary + "\r\n", StringComparison.Ordinal)) text = text.Substring(summary.Length).Trim();
            }
            // The check compares trimmed lines with the trimmed path, but the untrimmed LogPath is
            // the text that gets appended.
            if (!string.IsNullOrWhiteSpace(model.LogPath) && !text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Any(line => line.Trim() == model.LogPath.Trim())) {
                text += (text.Length > 0 ? "\r\n\r\n" : "") + "گزارش اجرا:\r\n" + model.LogPath;
            }
            return text;
        }

        /// <summary>
        /// Builds the clipboard text in this order: title, summary, facts as "Caption: Value",
        /// steps as a title line plus body, notice, then technical text. Blank parts are dropped,
        /// each remaining part is normalized, and the parts are joined with a blank line between
        /// them.
        /// </summary>
        internal static string CopyText(MilelixDialogModel model) {
            List<string> parts = new List<string> { model.Title, model.Summary };
            parts.AddRange(model.Facts.Select(f => f.Caption + ": " + f.Value));
            parts.AddRange(model.Steps.Select(s => s.Title + ":\r\n" + s.Body));
            if (!string.IsNullOrWhiteSpace(model.Notice)) parts.Add(model.Notice);
            string technical = TechnicalText(model);
            if (!string.IsNullOrWhiteSpace(technical)) parts.Add(technical);
            return string.Join("\r\n\r\n", parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(NormalizeText).ToArray());
        }

        /// <summary>
        /// The tone is Success on success. Otherwise it is Information when verification was
        /// inconclusive and Warning in all other cases. Detail lines ending in " | " plus the
        /// message are left out so the summary is not repeated, and an empty message keeps every
        /// line.
        /// </summary>
        internal static MilelixDialogModel Maintenance(string title, MaintenanceResult result, string reportError) {
            MilelixDialogModel model = new MilelixDialogModel {
                Title = title,
                Summary = result.Message,
                Tone = result.Success ? DialogTone.Success : result.VerificationInconclusive ? DialogTone.Information : DialogTone.Warning,
                LogPath = result.LogPath,
                Details = string.Join("\r\n", result.Lines.Where(line => string.IsNullOrEmpty(result.Message) || !line.EndsWith(" | " + result.Message, StringComparison.Ordinal)).ToArray())
            };
            // A clock check replaces the generic title and summary. A Windows sync status that
            // needs repair takes precedence in the title, over success or inconclusive.
            if (result.ClockVerification != null) {
                bool adminRequired = result.ClockWindowsStatus != null && result.ClockWindowsStatus.NeedsRepair;
                model.Title = adminRequired ? "همگام\u200Cسازی ساعت ویندوز انجام نشده" : result.Success ? "دقت ساعت تأیید شد" : result.VerificationInconclusive ? "دقت ساعت هنوز تأیید نشده" : "نتیجه بررسی ساعت";
                model.Summary = result.ClockSettingsApplied ? "تنظیمات ساعت اعمال شد." : "ساعت بررسی شد؛ تنظیمی تغییر نکرد.";
                model.Facts.Add(new DialogFact("منطقه زمانی", result.ClockZone, false));
                if (result.ClockWindowsStatus != null) model.Facts.Add(new DialogFact("همگام\u200Cسازی ویندوز", result.ClockWindowsStatus.Finding, false));
                model.Facts.Add(new DialogFact("دقت ساعت", result.ClockVerification.Finding, false));
                if (result.ClockSettingsApplied) model.Details += "\r\nResync=" + (result.ClockResyncSucceeded ? "OK" : "FAILED") + "; Server=" + result.ClockConfiguredServer;
                if (!string.IsNullOrWhiteSpace(result.ClockGuidance)) model.Steps.Add(new DialogStep("قدم بعدی", result.ClockGuidance));
                // A failed check makes Retry the primary result, so the caller can tell a request
                // to check again from a plain close.
                if (!result.Success) {
                    model.ShowSecondary = true;
                    model.CancelText = "بستن";
                    model.PrimaryText = "بررسی دوباره ساعت";
                    model.PrimaryResult = DialogResult.Retry;
                }
                // This block must stay after the failure block. It turns Retry back into a single
                // OK button and points to the repair button instead.
                if (adminRequired) {
                    model.Notice = "ساعت ویندوز همگام نیست. در صفحه اصلی " + MilelixButtonNumbers.Ref(MilelixButtonId.RepairClock) + " را بزنید.";
                    model.ShowSecondary = false;
                    model.PrimaryText = "متوجه شدم";
                    model.PrimaryResult = DialogResult.OK;
                }
            } else if (result.Changed) {
                // Only a non-clock result that changed something gets a step pointing to the Run
                // button.
                model.Steps.Add(new DialogStep("قدم بعدی", "برای دیدن وضعیت جدید، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید."));
            }
            // Plain assignment here replaces any notice set above, including the clock repair
            // notice, whenever a backup folder is reported.
            if (!string.IsNullOrEmpty(result.DataBackupFolder)) model.Notice = result.DataBackupVerified ? "فایل پشتیبان ذخیره شد. ممکن است رمزها را داشته باشد؛ آن را جای امن نگه دارید." : "ساخت فایل پشتیبان تأیید نشد.";
            // Appended with += so the report error keeps whatever notice is already set; with no
            // notice it starts from empty and reads as just the newline and error text.
            if (!string.IsNullOrWhiteSpace(reportError)) model.Notice += "\r\nگزارش اصلی به\u200Cروز نشد: " + reportError;
            return model;
        }

        /// <summary>
        /// A one-call wrapper for a plain information dialog. The DialogResult from Show is
        /// discarded.
        /// </summary>
        internal static void Notice(IWin32Window owner, string title, string summary, DialogTone tone = DialogTone.Information, string details = null, string logPath = null) {
            Show(owner, new MilelixDialogModel { Title = title, Summary = summary, Tone = tone, Details = details, LogPath = logPath });
        }

        /// <summary>
        /// Mirrors a MessageBox-style signature. Exclamation (the same enum value as Warning) maps
        /// to Warning, Hand (the same value as Error and Stop) maps to Error, and every other icon
        /// maps to Information. YesNo becomes a confirmation. Form.ActiveForm is null when no form
        /// of the app is active, so the dialog is then shown without an owner.
        /// </summary>
        internal static DialogResult Message(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options) {
            Form owner = Form.ActiveForm;
            MilelixDialogModel model = new MilelixDialogModel {
                Title = title,
                Summary = text,
                Tone = icon == MessageBoxIcon.Exclamation ? DialogTone.Warning : icon == MessageBoxIcon.Hand ? DialogTone.Error : DialogTone.Information,
                Confirmation = buttons == MessageBoxButtons.YesNo,
                PrimaryText = buttons == MessageBoxButtons.YesNo ? "باز کردن تنظیمات برنامه\u200Cها" : "متوجه شدم"
            };
            return Show(owner, model);
        }

        /// <summary>
        /// Old installation versions are de-duplicated and joined. With none, the fact reads as not
        /// installed and its third argument is false. The details list the tool version, installer
        /// URL, minimum version, the config folder under roaming AppData, and each old
        /// installation's text and registry source.
        /// </summary>
        internal static MilelixDialogModel Reinstall(MilelixUpdatePlan plan, bool manual) {
            MilelixDialogModel model = new MilelixDialogModel {
                Title = "نصب نسخه جدید",
                Summary = "نسخهٔ جدید دانلود می\u200Cشود، درسان\u200Cدسک بسته و نسخهٔ فعلی حذف می\u200Cشود، سپس نسخهٔ جدید نصب می\u200Cشود. تنظیمات شما قبل از حذف بک\u200Cآپ و بعد از نصب برگردانده می\u200Cشود.",
                Confirmation = true,
                PrimaryText = "شروع نصب",
                Tone = DialogTone.Information,
                Notice = "درسان\u200Cدسک در حین نصب بسته می\u200Cشود و اتصال\u200Cهای فعال قطع می\u200Cشوند."
            };
            string oldVersions = string.Join("  /  ", plan.OldInstallations.Select(i => i.DisplayVersion).Distinct().ToArray());
            model.Facts.Add(new DialogFact("نسخه فعلی", string.IsNullOrWhiteSpace(oldVersions) ? "نصب نیست" : oldVersions, !string.IsNullOrWhiteSpace(oldVersions)));
            model.Facts.Add(new DialogFact("سیستم", plan.ArchitectureLabel, false));
            model.Details = "Tool version: " + DiagnosticEngine.CurrentVersion + "\r\nInstaller: " + plan.InstallerUrl + "\r\nMinimum version: " + plan.MinimumVersion + "\r\nConfig backup: " + System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "config") + "\r\n\r\n" + string.Join("\r\n", plan.OldInstallations.Select(i => i.DisplayText + "\r\n" + i.RegistrySource).ToArray());
            // Resetting the random ID overrides the title, button text, summary and notice. It
            // also adds a follow-up step and lists each data root so the user can see exactly
            // which paths are affected.
            if (plan.ResetRandomId) {
                model.Title = "رفع شناسه تصادفی";
                model.PrimaryText = "بک\u200Cآپ و تغییر شناسه";
                model.Summary = "درسان\u200Cدسک حذف و دوباره نصب می\u200Cشود و فایل\u200Cهای شناسه پاک می\u200Cشوند تا شناسهٔ جدید ساخته شود. قبل از حذف، از همه\u200Cچیز بک\u200Cآپ گرفته می\u200Cشود.";
                model.Notice = "شناسه و تنظیمات این رایانه عوض می\u200Cشوند و اتصال\u200Cهای فعال قطع می\u200Cشوند. فقط روی رایانه\u200Cای اجرا کنید که شناسه\u200Cاش باید تغییر کند.";
                model.Steps.Add(new DialogStep("بعد از پایان", "درسان\u200Cدسک را باز کنید و شناسهٔ جدید را ببینید."));
                model.Details += "\r\n\r\nمسیرهای دقیق این حساب:\r\n" + string.Join("\r\n", MilelixDataFiles.Roots().Select(root => root.Kind + ": " + root.Path).ToArray());
            }
            return model;
        }

        /// <summary>
        /// Each leftover uninstall entry becomes one fact whose caption is its display text and
        /// whose value is its registry source. continueInstall changes only the summary ending and
        /// the button text.
        /// </summary>
        internal static MilelixDialogModel Registry(RegistryCleanupScan scan, bool continueInstall) {
            MilelixDialogModel model = new MilelixDialogModel {
                Title = "پاک\u200Cسازی ورودی\u200Cهای قدیمی",
                Summary = "این موارد در فهرست برنامه\u200Cهای ویندوز مانده\u200Cاند ولی دیگر نصب نیستند. ورودی آن\u200Cها با بک\u200Cآپ پاک می\u200Cشود" + (continueInstall ? " و بعد نصب ادامه پیدا می\u200Cکند." : "."),
                PrimaryText = continueInstall ? "پاک\u200Cسازی و ادامه نصب" : "پاک\u200Cسازی",
                Confirmation = true,
                Tone = DialogTone.Warning
            };
            foreach (MilelixInstallationInfo info in scan.Candidates) model.Facts.Add(new DialogFact(info.DisplayText, info.RegistrySource, true));
            return model;
        }

        /// <summary>
        /// A fixed confirmation with no inputs. The details text describes the time zone and the
        /// NTP servers used.
        /// </summary>
        internal static MilelixDialogModel TimeRepair() {
            return new MilelixDialogModel {
                Title = "اصلاح ساعت",
                Confirmation = true,
                PrimaryText = "اصلاح ساعت",
                Tone = DialogTone.Warning,
                Summary = "منطقهٔ زمانی ویندوز روی تهران تنظیم و ساعت با سرور زمان همگام می\u200Cشود.",
                Notice = "اگر خارج از ایران هستید، انصراف را بزنید.",
                Details = "Time zone: Iran Standard Time (UTC+03:30), automatic time zone off.\r\nNTP: time.windows.com; fallback ntp.time.ir, asia.pool.ntp.org, time.cloudflare.com when the primary does not answer.\r\nAccuracy is measured again after synchronization."
            };
        }

        /// <summary>
        /// The primary button is filled with Brand and uses bold white text with no border. The
        /// secondary button is white with Ink text and a one-pixel theme border. Dock Fill with a
        /// 38-pixel minimum height lets the button fill its table cell, and right-to-left layout
        /// suits the Persian captions.
        /// </summary>
        internal static Button Button(string text, bool primary) {
            Button button = new Button {
                Text = text,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(0, 38),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = primary ? Brand : Color.White,
                ForeColor = primary ? Color.White : Ink,
                Font = MilelixTheme.UiFont(9.5f, primary ? FontStyle.Bold : FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                UseCompatibleTextRendering = true,
                Cursor = Cursors.Hand,
                Margin = new Padding(5, 3, 5, 3)
            };
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = MilelixTheme.Border;
            return button;
        }

        /// <summary>
        /// A single row takes 100% of the height. FixedSize stops the panel from adding cells once
        /// its columns are full. No ColumnStyles are added here, so callers set the column widths.
        /// </summary>
        internal static TableLayoutPanel Table(int columns) {
            TableLayoutPanel table = new TableLayoutPanel {
                ColumnCount = columns,
                RowCount = 1,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            return table;
        }
    }
}
