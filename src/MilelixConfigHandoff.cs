/*
 * Writes and reads an XML marker that records a config backup: the archive path and its SHA-256,
 * one entry per file, and the directory entries, all tied to one Windows account SID. Save writes
 * to a temporary file, reads it back with Load, and only then moves it to the marker path. Load
 * checks the root element, the SID, that the archive lies in the marker's folder, the archive
 * hash, and that each entry stays under config. Consume deletes the marker after the same archive
 * has been restored, and Suspend renames it so it is no longer found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PrilaVia
{
    internal static class MilelixConfigHandoff
    {
        internal static string PendingPath { get { return Path.Combine(MilelixDataFiles.DefaultBackupRoot, "PendingConfig.xml"); } }

        internal static void Save(MilelixConfigBackup backup, string marker, string sid)
        {
            // The backup is verified first. A backup where no config existed writes no marker.
            backup.Verify();
            if (!backup.ConfigExisted) return;
            MilelixDataFiles.RequirePlainPath(marker);
            // An existing marker is never overwritten. It is only loaded, which throws if it
            // belongs to another SID or fails its checks.
            if (File.Exists(marker)) { Load(backup.Root, marker, sid); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            // A random GUID suffix puts the temporary file in the marker's own folder, so the
            // later File.Move stays inside one directory.
            string temp = marker + "." + Guid.NewGuid().ToString("N");
            using (XmlWriter w = XmlWriter.Create(temp, new XmlWriterSettings { Indent = true }))
            {
                w.WriteStartElement("Config"); w.WriteAttributeString("sid", sid);
                w.WriteAttributeString("archive", backup.Receipt.Path);
                // The hash is taken from the archive as it is when Save runs, and Load hashes the
                // archive again and compares the two.
                using (FileStream archive = File.OpenRead(backup.Receipt.Path)) w.WriteAttributeString("sha256", MilelixDataFiles.Hash(archive));
                foreach (MilelixDataFile f in backup.Receipt.Files)
                {
                    w.WriteStartElement("File"); w.WriteAttributeString("relative", f.Relative);
                    w.WriteAttributeString("bytes", f.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)); w.WriteAttributeString("sha256", f.Hash);
                    w.WriteEndElement();
                }
                foreach (string d in backup.Receipt.DirectoryEntries) w.WriteElementString("Directory", d);
                w.WriteEndElement();
            }
            // Reading the temporary file back before the move means a marker that fails any Load
            // check never reaches the marker path.
            Load(backup.Root, temp, sid);
            File.Move(temp, marker);
        }

        internal static MilelixConfigBackup Load(MilelixDataRoot root, string marker, string sid)
        {
            MilelixDataFiles.RequirePlainPath(marker);
            if (!File.Exists(marker)) return null;
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            // DTDs are prohibited, no resolver is set, and input is capped at 16,777,216
            // characters (16 × 1024 × 1024).
            using (XmlReader r = XmlReader.Create(marker, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16777216L })) doc.Load(r);
            XmlElement receiptElement = doc.DocumentElement;
            if (receiptElement == null || receiptElement.Name != "Config" || receiptElement.GetAttribute("sid") != sid) throw new IOException("حساب ویندوز بک‌آپ config تطبیق ندارد.");
            string archive = MilelixDataFiles.CleanPath(receiptElement.GetAttribute("archive"));
            // The archive path is cleaned and must lie inside the folder that holds the marker.
            if (!MilelixDataFiles.Inside(archive, Path.GetDirectoryName(marker))) throw new IOException("بک‌آپ خارج از پوشه خصوصی است.");
            MilelixDataFiles.RequirePlainPath(archive);
            using (FileStream stream = File.OpenRead(archive)) if (MilelixDataFiles.Hash(stream) != receiptElement.GetAttribute("sha256")) throw new IOException("بک‌آپ config تغییر کرده است.");
            MilelixConfigBackup backup = new MilelixConfigBackup(root) { ConfigExisted = true };
            MilelixBackupReceipt receipt = new MilelixBackupReceipt { Path = archive, Files = new List<MilelixDataFile>(), DirectoryEntries = new List<string>(), Verified = true };
            foreach (XmlNode node in receiptElement.ChildNodes)
            {
                XmlElement e = node as XmlElement;
                // Nodes that are not elements, such as whitespace or comments, are skipped. Any
                // element other than File or Directory is rejected.
                if (e == null) { }
                else if (e.Name == "File") { string relative = e.GetAttribute("relative"); RequireConfigRelative(relative, false); receipt.Files.Add(new MilelixDataFile { Root = backup.Root, Relative = relative, Path = Path.Combine(backup.Root.Path, relative.Replace('/', Path.DirectorySeparatorChar)), Length = long.Parse(e.GetAttribute("bytes"), System.Globalization.CultureInfo.InvariantCulture), Hash = e.GetAttribute("sha256") }); }
                else if (e.Name == "Directory") { string entry = e.InnerText; if (!entry.StartsWith("Data/Roaming-0/", StringComparison.Ordinal) || !entry.EndsWith("/", StringComparison.Ordinal)) throw new IOException("پوشه بک‌آپ نامعتبر است."); RequireConfigRelative(entry.Substring(15).TrimEnd('/'), true); receipt.DirectoryEntries.Add(entry); }
                else throw new IOException("ساختار رسید config نامعتبر است.");
            }
            // The rebuilt backup goes through the same Verify that Save ran before writing.
            backup.Receipt = receipt; backup.Verify(); return backup;
        }
        private static void RequireConfigRelative(string relative, bool directory)
        {
            // A directory may be exactly "config"; every other path must start with "config/".
            // Each segment must not be blank, "." or "..", must not end in a dot or a space, and
            // must hold no invalid file-name character, so "config/../x" fails at "..".
            if (!((directory && relative == "config") || relative.StartsWith("config/", StringComparison.Ordinal))) throw new IOException("بازیابی خارج از config مجاز نیست.");
            string[] parts = relative.Split('/'); foreach (string p in parts) if (string.IsNullOrWhiteSpace(p) || p == "." || p == ".." || p.EndsWith(".", StringComparison.Ordinal) || p.EndsWith(" ", StringComparison.Ordinal) || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("مسیر رسید config نامعتبر است.");
        }

        internal static void Consume(MilelixConfigBackup restored, string marker, string sid)
        {
            if (!restored.Restored) throw new IOException("بازیابی config تأیید نشده است.");
            MilelixConfigBackup saved = Load(restored.Root, marker, sid); if (saved == null) return;
            // The marker is deleted only when the restored archive path matches the recorded one,
            // ignoring case. Otherwise it stays for a later restore.
            if (string.Equals(saved.Receipt.Path, restored.Receipt.Path, StringComparison.OrdinalIgnoreCase)) File.Delete(marker);
        }
        internal static void Suspend(MilelixDataRoot root, string marker, string sid)
        {
            // Load validates the marker first and may throw. After the rename to ".saved-" plus a
            // GUID, Load at the original path returns null.
            if (Load(root, marker, sid) != null) File.Move(marker, marker + ".saved-" + Guid.NewGuid().ToString("N"));
        }
    }
}
