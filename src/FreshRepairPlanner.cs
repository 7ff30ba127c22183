/*
 * Turns diagnostic results into repair offers, shows them to the user, runs them, and checks which
 * problems remain afterwards. Build groups error and warning results into one offer per action
 * kind. Select narrows those offers to the scope the user chose. ChoiceDialog summarizes the
 * automatic offers, with counts written in Persian digits. FreshRepairQueue.Run then executes them
 * one at a time and collects the manual ones, and StillPresent compares a later diagnostic run
 * against what was done. Describe supplies the label and question for every action kind.
 * MilelixFullRemovalFlow fixes the order of the four removal steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrilaVia {
    internal static class FreshRepairPlanner {
        /// <summary>
        /// Used when diagnostics found nothing to fix. It takes the standard service-repair offer,
        /// replaces its question with one that admits no problem was found, and attaches a single
        /// Info-level finding so the offer still has something to list.
        /// </summary>
        internal static FreshRepairOffer OptionalService() {
            var service = Describe(DiagnosticActionKind.RepairService);
            service.Question = "مشکلی پیدا نشد. اگر هنوز وصل نمی‌شوید، سرویس درسان‌دسک دوباره راه‌اندازی شود؟";
            service.Findings.Add(new DiagnosticResult { ActionKind = DiagnosticActionKind.RepairService, Level = DiagnosticLevel.Info, Title = "راه‌اندازی دوباره سرویس (اختیاری)", Finding = "سرویس دوباره اجرا و در صورت نیاز ترمیم می‌شود." });
            return service;
        }

        internal static List<FreshRepairOffer> Build(IEnumerable<DiagnosticResult> results) {
            var offers = new List<FreshRepairOffer>();
            // Nulls and Info-level results are dropped. Service repair sorts ahead of everything
            // else, and within each group errors come before warnings; ties keep their input
            // order. For example, a DNS warning, a service warning and a time error come out as
            // service warning, time error, DNS warning.
            foreach (var result in from x in results where x != null && (x.Level == DiagnosticLevel.Error || x.Level == DiagnosticLevel.Warning) orderby x.ActionKind == DiagnosticActionKind.RepairService ? 0 : 1, x.Level == DiagnosticLevel.Error ? 0 : 1 select x) {
                // A fresh offer is described for every result, even when it is only needed to read
                // its normalized Action and is then discarded.
                var offer = Describe(result.ActionKind);
                // Offers whose action is None are never merged, so each unrecognized or
                // manual-only finding becomes its own offer. All other kinds collect their
                // findings under the first offer created for that kind.
                var existing = offer.Action == DiagnosticActionKind.None ? null : offers.FirstOrDefault(x => x.Action == offer.Action);
                if (existing != null) existing.Findings.Add(result);
                else { offer.Findings.Add(result); offers.Add(offer); }
            }
            return offers;
        }

        internal static List<FreshRepairOffer> Select(IEnumerable<FreshRepairOffer> offers, FreshRepairScope scope) {
            // Any scope other than All or ErrorsOnly yields an empty list, which means nothing is
            // run.
            if (scope == FreshRepairScope.All) return offers.ToList();
            if (scope == FreshRepairScope.ErrorsOnly) return offers.Where(o => o.IsError).ToList();
            return new List<FreshRepairOffer>();
        }

        internal static MilelixDialogModel ChoiceDialog(IList<FreshRepairOffer> all) {
            // Only automatic offers are counted as fixable. The manual count is only reported in
            // the notice.
            var automatic = all.Where(o => o.Automatic).ToList();
            var manual = all.Count - automatic.Count;
            var errors = automatic.Count(o => o.IsError);
            var warnings = automatic.Count - errors;
            var dialog = new MilelixDialogModel {
                Title = "نتیجه بررسی",
                Confirmation = true,
                RepairOffer = true,
                Tone = DialogTone.Warning,
                Summary = errors > 0 && warnings > 0
                    ? Persian(automatic.Count) + " مشکل قابل رفع خودکار پیدا شد: " + Persian(errors) + " ایراد و " + Persian(warnings) + " هشدار."
                    : errors > 0 ? Persian(errors) + " ایراد قابل رفع خودکار پیدا شد." : Persian(warnings) + " هشدار قابل رفع خودکار پیدا شد.",
                PrimaryText = "رفع همه موارد پیشنهادی",
                SecondaryText = errors > 0 && warnings > 0 ? "فقط رفع ایرادها (" + Persian(errors) + ")" : null,
                CancelText = "فعلاً نه"
            };
            foreach (var offer in automatic) dialog.Facts.Add(new DialogFact(offer.Label + (offer.IsError ? " (ایراد)" : " (هشدار)"), offer.Title, false));
            var notes = new List<string>();
            // Notes are added in a fixed order and joined with spaces into one notice: dropped
            // connections for a service repair, reinstall with settings backup for cleanup or
            // update, that all items run without further questions, and how many items are manual.
            if (automatic.Any(o => o.Action == DiagnosticActionKind.RepairService)) notes.Add("اتصال‌های فعال قطع می‌شوند.");
            if (automatic.Any(o => o.Action == DiagnosticActionKind.CleanupRegistry || o.Action == DiagnosticActionKind.UpdateMilelixDesk)) notes.Add("درسان‌دسک دوباره نصب می‌شود؛ تنظیمات قبل از آن بک‌آپ و بعد از نصب برگردانده می‌شود.");
            notes.Add("همهٔ موارد بدون سؤال دیگری پشت سر هم انجام می‌شوند.");
            if (manual > 0) notes.Add(Persian(manual) + " مورد دیگر راه‌حل خودکار ندارد؛ راهنمای آن در پایان نمایش داده می‌شود.");
            dialog.Notice = string.Join(" ", notes.ToArray());
            return dialog;
        }

        /// <summary>
        /// An offer counts as still present if any remaining error or warning has the same action
        /// kind, or if its title exactly matches (ordinal comparison) the title of one of the
        /// offer's findings. Because of the action-kind match, one remaining None-kind result marks
        /// every None offer as still present.
        /// </summary>
        internal static List<FreshRepairOffer> StillPresent(IEnumerable<FreshRepairOffer> done, IEnumerable<DiagnosticResult> after) {
            var problems = after.Where(x => x != null && (x.Level == DiagnosticLevel.Error || x.Level == DiagnosticLevel.Warning)).ToList();
            return done.Where(o => problems.Any(p => p.ActionKind == o.Action || o.Findings.Any(f => f != null && string.Equals(f.Title, p.Title, StringComparison.Ordinal)))).ToList();
        }

        /// <summary>
        /// Each digit of the invariant-culture text is shifted by 1776 to the Extended Arabic-Indic
        /// digit block, so 12 becomes U+06F1 U+06F2. This expects non-negative values, whose text
        /// contains only ASCII digits.
        /// </summary>
        internal static string Persian(int value) { return new string(value.ToString(CultureInfo.InvariantCulture).Select(c => (char)(1776 + (c - '0'))).ToArray()); }

        private static FreshRepairOffer Describe(DiagnosticActionKind action) {
            var offer = new FreshRepairOffer { Action = action };
            switch (action) {
                case DiagnosticActionKind.RepairService: offer.Label = "راه‌اندازی و ترمیم سرویس"; offer.Question = "سرویس درسان‌دسک اجرا نیست. راه‌اندازی و ترمیم شود؟"; break;
                case DiagnosticActionKind.RepairTime: offer.Label = "اصلاح ساعت ویندوز"; offer.Question = "ساعت ویندوز درست نیست. اصلاح شود؟"; break;
                case DiagnosticActionKind.CheckDns: offer.Label = "بررسی و اصلاح DNS"; offer.Question = "مشکل DNS پیدا شد. بررسی و اصلاح شود؟"; break;
                // Offers with ExternalSettings set are the ones that only open a guide or a
                // Windows page instead of repairing something directly.
                case DiagnosticActionKind.CodecGuide: offer.Label = "دستی: بررسی کدک و اینترنت (دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.CodecGuide) + ")"; offer.Question = "مشکل کیفیت تصویر پیدا شد. کدک و اینترنت بررسی شود؟"; offer.ExternalSettings = true; break;
                case DiagnosticActionKind.CleanupRegistry: offer.Label = "حذف همهٔ نسخه‌ها و نصب دوبارهٔ نسخهٔ جدید"; offer.Question = "چند نسخهٔ درسان‌دسک نصب است. همه حذف و نسخهٔ جدید نصب شود؟"; break;
                case DiagnosticActionKind.UpdateMilelixDesk: offer.Label = "نصب نسخهٔ جدید"; offer.Question = "نسخهٔ درسان‌دسک قدیمی است. نسخهٔ جدید نصب شود؟"; break;
                case DiagnosticActionKind.RecheckTime: offer.Label = "بررسی دوبارهٔ دقت ساعت"; offer.Question = "دقت ساعت دوباره بررسی شود؟"; break;
                case DiagnosticActionKind.NetworkSettings: offer.Label = "دستی: تنظیمات شبکهٔ ویندوز"; offer.Question = "تنظیمات شبکهٔ ویندوز باز شود؟"; offer.ExternalSettings = true; break;
                case DiagnosticActionKind.ProxySettings: offer.Label = "دستی: تنظیمات پروکسی ویندوز"; offer.Question = "تنظیمات پروکسی ویندوز باز شود؟"; offer.ExternalSettings = true; break;
                case DiagnosticActionKind.DateTimeSettings: offer.Label = "دستی: تنظیمات تاریخ و ساعت"; offer.Question = "تنظیمات تاریخ و ساعت ویندوز باز شود؟"; offer.ExternalSettings = true; break;
                case DiagnosticActionKind.GraphicsDeviceManager: offer.Label = "دستی: درایور کارت گرافیک"; offer.Question = "«مدیریت دستگاه‌ها» برای بررسی درایور گرافیک باز شود؟"; offer.ExternalSettings = true; break;
                case DiagnosticActionKind.FirewallSettings: offer.Label = "دستی: تنظیمات فایروال"; offer.Question = "تنظیمات فایروال ویندوز باز شود؟"; offer.ExternalSettings = true; break;
                case DiagnosticActionKind.InstalledApps: offer.Label = "دستی: برنامه‌های نصب‌شده"; offer.Question = "فهرست برنامه‌های نصب‌شدهٔ ویندوز باز شود؟"; offer.ExternalSettings = true; break;
                case DiagnosticActionKind.DownloadMilelixDeskInstaller: offer.Label = "دستی: دریافت درسان‌دسک"; offer.Question = "صفحهٔ دریافت درسان‌دسک باز شود؟"; offer.ExternalSettings = true; break;
                // Unknown kinds are normalized to None here, which keeps Build from grouping them
                // together.
                default: offer.Action = DiagnosticActionKind.None; offer.Label = "دستی: طبق راهنما"; offer.Question = "راه‌حل این مشکل نمایش داده شود؟"; break;
            }
            return offer;
        }
    }

    internal static class FreshRepairQueue {
        /// <summary>
        /// Offers run strictly in sequence. Before each one, current is checked, and when it
        /// returns false the loop stops and returns only the manual offers seen so far. A failing
        /// offer is reported to failed and the loop moves on to the next one.
        /// </summary>
        internal static async System.Threading.Tasks.Task<List<FreshRepairOffer>> Run(IList<FreshRepairOffer> offers, Func<bool> current, Func<FreshRepairOffer, System.Threading.Tasks.Task> execute, Action<FreshRepairOffer, Exception> failed) {
            var manual = new List<FreshRepairOffer>();
            foreach (var offer in offers) {
                if (!current()) break;
                // Manual offers are never executed here; the caller gets them back to show their
                // guidance.
                if (!offer.Automatic) { manual.Add(offer); continue; }
                try { await execute(offer); }
                catch (Exception ex) { failed(offer, ex); }
            }
            return manual;
        }
    }

    internal static class MilelixFullRemovalFlow {
        /// <summary>
        /// The steps run in this fixed order, and an exception from any step skips all the steps
        /// after it.
        /// </summary>
        internal static void Run(IMilelixFullRemoval operations) {
            operations.PrepareAndBackup();
            operations.RemoveInstallations();
            operations.RemoveRemainders();
            operations.VerifyAbsent();
        }
    }
}
