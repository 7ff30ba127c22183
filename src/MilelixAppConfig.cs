using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// One copy of the app's MilelixDesk2.toml: the user's own, or one in a service profile.
    /// </summary>
    internal sealed class AppConfigLocation
    {
        internal string Path;
        internal string Label;
        internal bool Service;
    }

    // Reads and edits the app's config file. The file is UTF-8 TOML; the options the app's
    // "--option" command sets live in its [options] table as string values. An edit touches only
    // the one value (or adds one line), so every other byte is written back as it was read.
    internal static partial class MilelixAppConfig
    {
        internal const string FileName = "MilelixDesk2.toml";
        internal const string Table = "options";

        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly Regex BareKey = new Regex(@"\A[A-Za-z0-9_\-]+\z", RegexOptions.CultureInvariant);
        private static readonly Regex KeyStart = new Regex(@"\G[ \t]*(""(?:[^""\\\r\n]|\\.)*""|'[^'\r\n]*'|[A-Za-z0-9_\-]+)[ \t]*=[ \t]*", RegexOptions.CultureInvariant);

        // Plain UTF-8 text (a byte-order mark stays in the text, so it is written back too).
        // Anything else is a protected or damaged copy, which this tool does not read.
        internal static string Decode(byte[] data, byte[] key, out bool encrypted)
        {
            if (data == null) throw new ArgumentNullException("data");
            string text = null;
            try { text = Utf8.GetString(data); } catch (DecoderFallbackException) { }
            encrypted = text == null || text.IndexOf('\0') >= 0;
            if (encrypted) throw new InvalidDataException("فایل تنظیمات متن ساده نیست (رمزشده یا آسیب‌دیده) و خوانده نمی‌شود.");
            return text;
        }

        internal static byte[] Encode(string text, bool encrypted, byte[] key)
        {
            // Only plain copies are ever decoded, so only plain copies are written back.
            if (encrypted) throw new NotSupportedException("فایل تنظیمات رمزشده بازنویسی نمی‌شود.");
            return Utf8.GetBytes(text ?? "");
        }

        // The option's value, or null when the [options] table does not hold it.
        internal static string GetOption(string toml, string option)
        {
            int start, length, insert; string value;
            return Find(toml ?? "", option, out start, out length, out value, out insert) ? value : null;
        }

        // Sets one option. An equal value leaves the text as it is; a different one replaces only
        // the value; a missing one is added as the last line of [options], or in a new [options]
        // table at the end.
        internal static string SetOption(string toml, string option, string value, out bool changed)
        {
            string text = toml ?? "";
            int start, length, insert; string old;
            bool found = Find(text, option, out start, out length, out old, out insert);
            changed = !found || old != value;
            if (!changed) return text;
            if (found) return text.Substring(0, start) + Quote(value) + text.Substring(start + length);
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            string line = (BareKey.IsMatch(option) ? option : Quote(option)) + " = " + Quote(value) + newline;
            if (insert >= 0)
            {
                // The table's last line may be the file's last one without a line end.
                string before = text.Substring(0, insert);
                if (before.Length > 0 && !before.EndsWith("\n", StringComparison.Ordinal)) line = newline + line;
                return before + line + text.Substring(insert);
            }
            string lead = text.Length == 0 || text.EndsWith("\n", StringComparison.Ordinal) ? "" : newline;
            return text + lead + "[" + Table + "]" + newline + line;
        }

        // Walks the lines; in [options] it finds the key and the span of its value. insert is the
        // end of the table's last key line (or of its header), -1 without the table.
        private static bool Find(string text, string option, out int start, out int length, out string value, out int insert)
        {
            start = length = 0; value = null; insert = -1;
            bool inTable = false;
            for (int at = 0; at < text.Length; )
            {
                int end = text.IndexOf('\n', at);
                int next = end < 0 ? text.Length : end + 1;
                string line = text.Substring(at, next - at).TrimEnd('\n', '\r');
                string trimmed = line.Trim().TrimStart('\uFEFF').TrimStart();
                if (trimmed.StartsWith("[", StringComparison.Ordinal))
                {
                    // [[array]] tables are never the options table.
                    inTable = !trimmed.StartsWith("[[", StringComparison.Ordinal) && Regex.IsMatch(trimmed, @"\A\[[ \t]*(?:options|""options""|'options')[ \t]*\][ \t]*(?:#.*)?\z");
                    if (inTable) insert = next;
                }
                else if (inTable && trimmed.Length > 0 && !trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    insert = next;
                    Match key = KeyStart.Match(text, at);
                    if (key.Success && key.Index == at && Unquote(key.Groups[1].Value) == option)
                    {
                        start = at + key.Length;
                        value = ReadValue(text, start, at + line.Length, out length);
                        return true;
                    }
                }
                at = next;
            }
            return false;
        }

        // A basic "…" or literal '…' string, or a bare value up to a comment.
        private static string ReadValue(string text, int start, int lineEnd, out int length)
        {
            char first = start < lineEnd ? text[start] : '\0';
            if (first == '\'')
            {
                int close = text.IndexOf('\'', start + 1, lineEnd - start - 1);
                if (close < 0) throw new InvalidDataException("مقدار گزینه در فایل تنظیمات بسته نشده است.");
                length = close - start + 1;
                return text.Substring(start + 1, close - start - 1);
            }
            if (first == '"')
            {
                int i = start + 1;
                while (i < lineEnd && text[i] != '"') i += text[i] == '\\' ? 2 : 1;
                if (i >= lineEnd) throw new InvalidDataException("مقدار گزینه در فایل تنظیمات بسته نشده است.");
                length = i - start + 1;
                return Unquote(text.Substring(start, length));
            }
            int hash = text.IndexOf('#', start, lineEnd - start);
            string bare = text.Substring(start, (hash < 0 ? lineEnd : hash) - start);
            length = bare.TrimEnd().Length;
            return bare.Trim();
        }

        private static string Unquote(string token)
        {
            if (token.Length >= 2 && token[0] == '\'') return token.Substring(1, token.Length - 2);
            if (token.Length < 2 || token[0] != '"') return token;
            return Regex.Replace(token.Substring(1, token.Length - 2), @"\\(u[0-9A-Fa-f]{4}|U[0-9A-Fa-f]{8}|.)", m =>
            {
                string e = m.Groups[1].Value;
                switch (e[0])
                {
                    case 'n': return "\n"; case 't': return "\t"; case 'r': return "\r";
                    case 'b': return "\b"; case 'f': return "\f";
                    case 'u': case 'U': return char.ConvertFromUtf32(Convert.ToInt32(e.Substring(1), 16));
                    default: return e;
                }
            });
        }

        // A literal string when the value allows it, else a basic string with escapes.
        private static string Quote(string value)
        {
            value = value ?? "";
            bool plain = value.IndexOf('\'') < 0;
            foreach (char c in value) if (c < ' ' || c == '\u007f') plain = false;
            if (plain) return "'" + value + "'";
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c == '\n') b.Append("\\n");
                else if (c == '\r') b.Append("\\r");
                else if (c == '\t') b.Append("\\t");
                else if (c < ' ' || c == '\u007f') b.Append("\\u").Append(((int)c).ToString("X4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
    }
}
