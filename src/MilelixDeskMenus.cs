using System.Collections.Generic;

namespace PrilaVia
{
    // Where each codec and quality setting sits in the product's menus, worded for the user.
    internal static class MilelixDeskMenus
    {
        static readonly Dictionary<string, string> Qualities = new Dictionary<string, string>
        {
            { "کیفیت تصویر دلخواه", "تنظیمات ← «نمایش» ← «کیفیت تصویر پیش‌فرض» ← «کیفیت تصویر دلخواه»" },
            { "کیفیت تصویر متعادل", "تنظیمات ← «نمایش» ← «کیفیت تصویر پیش‌فرض» ← «کیفیت تصویر متعادل»" },
            { "کیفیت تصویر عالی", "تنظیمات ← «نمایش» ← «کیفیت تصویر پیش‌فرض» ← «کیفیت تصویر عالی»" }
        };

        // The codec as the product's menu names it; the Auto key already carries both names.
        internal static string CodecName(string codecKey)
        { return "«" + codecKey + "»"; }

        internal static string Codec(string codecKey)
        { return "تنظیمات ← «نمایش» ← «کدک پیش‌فرض» ← " + CodecName(codecKey) + "؛ در پنجرهٔ اتصال هم «نمایش» ← «کدک» همین باشد."; }

        // A label without an entry is still shown, as the last step of the same path.
        internal static string Quality(string qualityLabel)
        {
            string path;
            return Qualities.TryGetValue(qualityLabel ?? "", out path) ? path : "تنظیمات ← «نمایش» ← «کیفیت تصویر پیش‌فرض» ← «" + qualityLabel + "»";
        }

        internal static string Monitor(string codecKey)
        {
            return codecKey != null && codecKey.Contains("Auto")
                ? "در پنجرهٔ اتصال «نمایش» ← «نمایش پایش کیفیت» را روشن کنید تا کدک انتخاب‌شده، FPS و سرعت واقعی را ببینید."
                : "در پنجرهٔ اتصال «نمایش» ← «نمایش پایش کیفیت» را روشن کنید و ببینید کدک " + CodecName(codecKey) + " واقعاً به کار رفته است؛ اگر کدک دیگری نشان داده شد، طرف مقابل آن را پشتیبانی نمی‌کند.";
        }
    }
}
