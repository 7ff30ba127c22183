/*
 * Adds button numbers to Persian guidance text. Names maps each action phrase to a button id, and
 * ActionNames is a regex built from those phrases. Annotate appends " (دکمه N)" after a phrase
 * only when the surrounding text treats it as an instruction. ForResult annotates the text and
 * then adds a closing sentence for the result's action if that button's number is still missing.
 * Prepare runs Annotate over a dialog model's texts in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia {
    internal static class MilelixGuidance {
        /// <summary>
        /// Several phrases can share one button id. Keys must stay unique, because a duplicate
        /// makes the dictionary initializer throw when the type initializes.
        /// </summary>
        private static readonly Dictionary<string, MilelixButtonId> Names = new Dictionary<string, MilelixButtonId> {
            {"بررسی و رفع مشکل", MilelixButtonId.Run}, {"شروع بررسی کامل", MilelixButtonId.Run}, {"بررسی کامل", MilelixButtonId.Run}, {"بررسی مجدد", MilelixButtonId.Run}, {"بررسی حرفه‌ای و اجرا", MilelixButtonId.Run}, {"بررسی تازه", MilelixButtonId.Run}, {"توقف–اجرا", MilelixButtonId.Run}, {"ترمیم سرویس درسان‌دسک", MilelixButtonId.Run}, {"راه‌اندازی و ترمیم سرویس", MilelixButtonId.Run},
            {"دریافت و نصب نسخه جدید", MilelixButtonId.Reinstall}, {"نصب نسخه جدید", MilelixButtonId.Reinstall}, {"پاک‌سازی ورودی قدیمی رجیستری", MilelixButtonId.FullUninstall}, {"حذف کامل همراه بک‌آپ", MilelixButtonId.FullUninstall}, {"ذخیره بسته پشتیبانی", MilelixButtonId.SaveSupport},
            {"بررسی و اصلاح DNS", MilelixButtonId.CheckDns}, {"اصلاح ساعت و تنظیم تهران", MilelixButtonId.RepairClock}, {"اصلاح ساعت", MilelixButtonId.RepairClock}, {"رفع شناسه تصادفی", MilelixButtonId.ResetId}, {"پاک‌سازی کش برنامه", MilelixButtonId.ClearCache}, {"پاک‌سازی کش", MilelixButtonId.ClearCache}, {"پاکسازی کش", MilelixButtonId.ClearCache},
            {"بررسی خودکار کدک سخت‌افزاری و اینترنت", MilelixButtonId.CodecGuide}, {"راهنمای انتخاب کدک", MilelixButtonId.CodecGuide}, {"راهنمای کدک و شتاب‌دهی سخت‌افزاری", MilelixButtonId.CodecGuide}, {"پشتیبان اتصالات و رمزها", MilelixButtonId.Backup}, {"بازیابی پشتیبان", MilelixButtonId.Restore}, {"تنظیم آی‌پی و پورت", MilelixButtonId.NetworkTargets}
        };
        private static readonly Regex ActionNames = new Regex("(?<![\\p{L}\\p{N}\\u200c])(?<open>«)?(?<name>" + string.Join("|", Names.Keys.OrderByDescending(n => n.Length).Select(Regex.Escape)) + ")(?<close>»)?(?![\\p{L}\\p{N}\\u200c])", RegexOptions.CultureInvariant);

        internal static string Annotate(string text) {
            // Null and empty text are returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            string annotated = ActionNames.Replace(text, match => {
                // Both contexts come from the original text, not the partly replaced one. The
                // preceding context is capped at 45 characters: a match at index 10 gives start 0
                // and length 10.
                string before = text.Substring(Math.Max(0, match.Index - 45), Math.Min(45, match.Index)); string after = text.Substring(match.Index + match.Length);
                // Text that already carries a number, either before the phrase or as "(دکمه N)"
                // after it, is left alone.
                if (Regex.IsMatch(before, "(?:دکمه|گزینه)\\s+[0-9۰-۹]+\\s*(?:[ـ\\-]\\s*)?$") || Regex.IsMatch(after, "^\\s*\\(دکمه\\s+[0-9۰-۹]+\\)")) return match.Value;
                // A phrase counts as an instruction if it is quoted, follows a button or option
                // word, or is followed by one of the listed verbs.
                bool isInstruction = match.Groups["open"].Success || Regex.IsMatch(before, "(?:دکمه|گزینه)\\s*$") || Regex.IsMatch(after, "^\\s+(?:را\\s+)?(?:(?:دوباره|مجدداً|مجددا)\\s+)?(?:بزن|انتخاب|اجرا|استفاده|انجام)");
                if (!isInstruction) return match.Value;
                return match.Value + " (دکمه " + MilelixButtonNumbers.Number(Names[match.Groups["name"].Value]) + ")";
            });
            // A second pass covers the clear-cache sentence. It is skipped when a note already
            // follows.
            return Regex.Replace(annotated, "کش(?: برنامه)? را پاک کنید(?!\\s*\\(دکمه)", match => match.Value + " (دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.ClearCache) + ")");
        }

        internal static string ForResult(string text, DiagnosticActionKind action, string label) {
            // With no action or a blank label, only the annotation is applied.
            string result = Annotate(text); if (action == DiagnosticActionKind.None || string.IsNullOrWhiteSpace(label)) return result;
            if (action == DiagnosticActionKind.RepairService) label = MilelixButtonNumbers.Label(MilelixButtonId.Run);
            // Kinds that are not listed fall back to SelectedAction.
            MilelixButtonId button = action == DiagnosticActionKind.RepairService ? MilelixButtonId.Run : action == DiagnosticActionKind.RepairTime ? MilelixButtonId.RepairClock : action == DiagnosticActionKind.CheckDns ? MilelixButtonId.CheckDns : action == DiagnosticActionKind.CleanupRegistry ? MilelixButtonId.FullUninstall : action == DiagnosticActionKind.UpdateMilelixDesk ? MilelixButtonId.Reinstall : MilelixButtonId.SelectedAction;
            // The lookahead stops "دکمه 1" from matching inside "دکمه 12". The `?? ""` guard
            // covers null text. For SelectedAction, the added sentence asks the user to select the
            // row first.
            if (!Regex.IsMatch(result ?? "", "دکمه " + MilelixButtonNumbers.Number(button) + "(?![0-9۰-۹])")) result += "\r\nبرای این اقدام، " + (button == MilelixButtonId.SelectedAction ? "ابتدا همین ردیف را انتخاب کنید و سپس " : "") + "دکمه " + MilelixButtonNumbers.Number(button) + " «" + label + "» را بزنید.";
            return result;
        }
        /// <summary>
        /// Facts marked LeftToRight keep their values unchanged. Steps and Facts must be non-null.
        /// </summary>
        internal static void Prepare(MilelixDialogModel model) { model.Summary = Annotate(model.Summary); model.Notice = Annotate(model.Notice); foreach (var step in model.Steps) step.Body = Annotate(step.Body); foreach (var fact in model.Facts) if (!fact.LeftToRight) fact.Value = Annotate(fact.Value); }
    }
}
