using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PrilaVia
{
    // A numbering for the tools + the one place they are worded.
    // Each number is Persian (the interface is Persian) and tied to its enum
    // value, so the label, prompt and confirmation always name the right button.
    internal static class MilelixButtonNumbers
    {
        internal static string Number(MilelixButtonId action)
        {
            // Maps each ASCII digit to the Extended Arabic-Indic digit block starting at U+06F0,
            // so 12 becomes ۱۲. Invariant formatting keeps the input to '0'..'9' and a possible
            // '-'.
            return new string(((int)action).ToString(CultureInfo.InvariantCulture)
                .Select(c => (char)(0x06F0 + c - '0')).ToArray());
        }

        // Number and plain name, as a numbered button shows them; Bind uses it with an empty name.
        internal static string Caption(int number, string text)
        {
            string persian = new string(number.ToString(CultureInfo.InvariantCulture)
                .Select(c => (char)(0x06F0 + c - '0')).ToArray());
            return persian + " ـ " + text;
        }

        internal static bool IsTool(MilelixButtonId action)
        {
            // Tools are the contiguous enum range from CheckDns to NetworkTargets, so a new
            // tool must be declared inside that range to be numbered and detected.
            return action >= MilelixButtonId.CheckDns
                && action <= MilelixButtonId.NetworkTargets;
        }

        static readonly Dictionary<MilelixButtonId, string> Labels = new Dictionary<MilelixButtonId, string>
        {
            { MilelixButtonId.Run, "بررسی و رفع مشکل" },
            { MilelixButtonId.Reinstall, "دریافت و نصب نسخه جدید" },
            { MilelixButtonId.FullUninstall, "حذف کامل همراه بک\u200Cآپ" },
            { MilelixButtonId.SaveSupport, "ذخیره بسته پشتیبانی" },
            { MilelixButtonId.CheckDns, "بررسی و اصلاح DNS" },
            { MilelixButtonId.RepairClock, "اصلاح ساعت و تنظیم تهران" },
            { MilelixButtonId.ResetId, "رفع شناسه تصادفی" },
            { MilelixButtonId.ClearCache, "پاک\u200Cسازی کش برنامه" },
            { MilelixButtonId.CodecGuide, "بررسی خودکار کدک سخت\u200Cافزاری و اینترنت" },
            { MilelixButtonId.Backup, "پشتیبان اتصالات و رمزها" },
            { MilelixButtonId.Restore, "بازیابی پشتیبان" },
            { MilelixButtonId.NetworkTargets, "تنظیم آی\u200Cپی و پورت" },
            { MilelixButtonId.InstallerFolder, "محل فایل نصب" }
        };

        internal static bool MentionsTool(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (MilelixButtonId id in Enum.GetValues(typeof(MilelixButtonId)))
                if (IsTool(id) && text.Contains("دکمه " + Number(id) + " «")) return true;
            return false;
        }

        internal static string Label(MilelixButtonId action)
        {
            // Throws KeyNotFoundException for any id without an entry here, including SelectedAction.
            return Labels[action];
        }

        // The sentence the user is shown: the number first, then the button.
        internal static string Ref(MilelixButtonId action)
        {
            // Pointing the user at a tool also reveals the tool area on every open diagnostic form
            // on this thread.
            if (IsTool(action))
                try
                {
                    // Copied to an array first because ShowTools may open or close forms while the
                    // collection is walked.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        DiagnosticForm diag = f as DiagnosticForm;
                        if (diag != null && !diag.IsDisposed && !diag.InvokeRequired) diag.ShowTools();
                    }
                }
                catch (InvalidOperationException) { }
            return "دکمه " + Number(action) + " «" + Label(action) + "»";
        }

        // Puts the number at the front of the button text. The number is put
        // back whenever the button text changes, without ever doubling it.
        internal static void Bind(Button button, int number)
        {
            string prefix = Caption(number, "");
            EventHandler resync = (sender, e) =>
            {
                // The check stops the handler's own assignment, which raises TextChanged again,
                // from adding a second prefix and looping.
                if (!button.Text.StartsWith(prefix, StringComparison.Ordinal))
                    button.Text = prefix + button.Text;
                // Keeps screen readers announcing the same numbered text that is shown.
                button.AccessibleName = button.Text;
            };
            button.TextChanged += resync;
            // Applies the prefix at once, since TextChanged fires only on later changes.
            resync(button, EventArgs.Empty);
        }
    }
}
