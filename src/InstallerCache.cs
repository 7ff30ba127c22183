/*
 * Keeps downloaded installers on disk, one folder per address, and on each Acquire decides whether
 * to reuse the saved copy, resume a partial download, or fetch the file anew. Acquire first asks
 * Saved for a committed record whose file still matches. With one, it sends a conditional request
 * and copies the file on 304. Otherwise it checks download.xml and download.partial and asks a
 * range-capable transport for the rest. Download streams the body into download.partial, hashes
 * it, moves it to the destination and returns the record. ReadRecord and WriteRecord store records
 * as XML attributes, and the static verified map, shared by all callers under a lock, spares Saved
 * from rehashing unchanged files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace PrilaVia
{
    // Where downloaded installers are kept and found again. Each download address has its own
    // folder (named from the address's hash) holding the installer under its own file name and
    // record.xml, which names the address, the validators and the length and SHA-256 of the
    // file. An unfinished download waits there as download.partial with download.xml, so the
    // next attempt resumes it. A file enters the cache only through CommitValidated, after the
    // package passed its checks.
    internal static class InstallerCache
    {
        /// <summary>
        /// PlainName refuses these three names, so a record can never point its installer at the
        /// cache's own bookkeeping files.
        /// </summary>
        internal const string RecordName = "record.xml", PartialName = "download.partial", PartialRecordName = "download.xml";
        /// <summary>
        /// Maps a file's full path to the length, write-time and hash stamp last seen matching its
        /// record. It is process-wide and its keys compare ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> verified = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Machine-wide, so the unelevated window finds what the elevated installer saved, beside
        // the Install-xxxx retry folders.
        internal static string DefaultRoot
        {
            get
            {
                string common = null;
                // A failure to resolve the common folder is swallowed, and an empty result falls
                // back to the temp path.
                try { common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } catch (Exception) { }
                if (string.IsNullOrWhiteSpace(common)) common = Path.GetTempPath();
                return Path.Combine(common, "MilelixDesk-Diagnostic", "Installers");
            }
        }

        internal static string Folder(string root, string url)
        {
            // BitConverter gives "AB-12-…"; the dashes are removed and the first 16 hex digits are
            // kept in lower case. The same address string always maps to the same folder, but any
            // other spelling of it gets a different one.
            using (SHA256 sha = SHA256.Create())
                return Path.Combine(root, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "").Substring(0, 16).ToLowerInvariant());
        }

        // The saved installer of exactly this address, only while it still has its recorded
        // length and SHA-256; otherwise null.
        internal static string FindSavedInstaller(string root, string url)
        {
            InstallerCacheRecord record = Saved(Folder(root, url), url);
            // Saved already checked FileName with PlainName, so the combined path stays inside the
            // folder.
            return record == null ? null : Path.Combine(Folder(root, url), record.FileName);
        }

        internal static InstallerAcquisition Acquire(string url, string destination, string root, IInstallerTransport transport, Action<int, string> progress, Action<string> log)
        {
            // The address passes MilelixDownloadPolicy.Require before any folder is created.
            MilelixDownloadPolicy.Require(url);
            // A null log becomes a no-op, so later calls need no check.
            log = log ?? delegate { };
            string folder = Folder(root, url);
            Directory.CreateDirectory(folder);
            InstallerAcquisition acquisition = new InstallerAcquisition(folder, destination, log);
            try
            {
                InstallerCacheRecord saved = Saved(folder, url);
                if (saved != null)
                {
                    // The request carries the saved validators, and the using releases the
                    // response even after Download has read its body.
                    using (InstallerHttpResponse response = transport.Open(url, saved))
                    {
                        if (response.Status == 304)
                        {
                            // The server says the saved file is still the current one.
                            string cached = Path.Combine(folder, saved.FileName);
                            File.Copy(cached, destination, true);
                            // The copy is hashed in full because Saved may have trusted its cached
                            // stamp instead of rereading the file. A mismatch throws into the
                            // catch below.
                            using (FileStream copy = File.OpenRead(destination))
                                if (copy.Length != saved.Length || MilelixDataFiles.Hash(copy) != saved.Sha256) throw new IOException("نسخهٔ ذخیره‌شدهٔ فایل نصب با رکورد آن یکسان نیست.");
                            acquisition.Reused = true; acquisition.Record = saved; acquisition.CachePath = cached;
                            if (progress != null) progress(45, "فایل نصب ذخیره‌شده هنوز آخرین نسخه است و دوباره دانلود نشد.");
                            log("Installer cache reused: " + cached);
                            return acquisition;
                        }
                        log("Installer cache is stale (HTTP " + response.Status + "); downloading again.");
                        // Any answer other than 304 goes to Download with no partial record. A 206
                        // here therefore throws there, and only a 200 is written.
                        acquisition.Record = Download(url, response, null, folder, destination, progress, log);
                        return acquisition;
                    }
                }
                InstallerCacheRecord partial = ReadRecord(Path.Combine(folder, PartialRecordName));
                string partialPath = Path.Combine(folder, PartialName);
                IInstallerRangeTransport ranged = transport as IInstallerRangeTransport;
                InstallerHttpResponse first = null;
                // A partial file is resumed only when the server can tell whether it changed since.
                if (ranged != null && partial != null && partial.Url == url && File.Exists(partialPath) && (!string.IsNullOrEmpty(partial.ETag) || partial.LastModifiedUtc.HasValue))
                {
                    // The resume offset is whatever the partial file holds now.
                    long have = new FileInfo(partialPath).Length;
                    first = ranged.OpenRange(url, have, partial.ETag, partial.LastModifiedUtc);
                    // A 206 is accepted only when it starts exactly at the bytes on disk. A 206 at
                    // any other offset falls to the last branch and starts over.
                    if (first.Status == 206 && first.RangeStart == have) log("Installer download resumed at " + have + " bytes.");
                    else if (first.Status == 200) { log("Installer changed on the server; the partial download starts over."); partial = null; }
                    else { log("Partial download not resumable (HTTP " + first.Status + "); starting over."); first.Dispose(); first = null; partial = null; }
                }
                else partial = null;
                // Reached with no resume: a fresh request with no validators.
                if (first == null) first = transport.Open(url, null);
                // The using disposes the response whether Download succeeds or throws.
                using (first) acquisition.Record = Download(url, first, partial, folder, destination, progress, log);
                return acquisition;
            }
            catch { acquisition.Dispose(); throw; }
        }

        // Writes the body to download.partial (appending after a 206), then moves the whole file to
        // the destination. An interrupted body leaves the partial file and its validators for the
        // next attempt.
        private static InstallerCacheRecord Download(string url, InstallerHttpResponse response, InstallerCacheRecord partial, string folder, string destination, Action<int, string> progress, Action<string> log)
        {
            if (response.Status != 200 && response.Status != 206) throw new IOException("سرور فایل نصب را نداد (HTTP " + response.Status + ").");
            string partialPath = Path.Combine(folder, PartialName), partialRecord = Path.Combine(folder, PartialRecordName);
            bool resume = response.Status == 206 && partial != null;
            // A 206 is usable only with the partial record it continues.
            if (response.Status == 206 && !resume) throw new IOException("سرور فقط بخشی از فایل نصب را فرستاد.");
            // On a resume Acquire has already checked that RangeStart equals the bytes on disk, so
            // it has a value.
            long offset = resume ? response.RangeStart.Value : 0;
            // Example: 4,000,000 bytes on disk and a 206 with Content-Length 6,000,000 give a
            // total of 10,000,000.
            long? total = response.Length.HasValue ? offset + response.Length.Value : (long?)null;
            InstallerCacheRecord record = resume ? partial : new InstallerCacheRecord { Url = url, ETag = response.ETag, LastModifiedUtc = response.LastModifiedUtc, Length = total ?? -1 };
            // When a resumed answer states no length, the length recorded when the download began
            // becomes the expected total.
            if (!total.HasValue && record.Length >= 0) total = record.Length;
            record.FinalAddress = response.FinalAddress;
            // The validators are written before any body byte, so even a transfer cut off early
            // leaves what the next attempt needs to resume.
            if (!resume) { if (File.Exists(partialPath)) File.Delete(partialPath); WriteRecord(record, partialRecord); }
            MilelixDownloadProgress report = new MilelixDownloadProgress(progress);
            long bytes = offset;
            // CreateNew succeeds because the old partial was just deleted; Append continues a
            // resumed file.
            using (FileStream file = new FileStream(partialPath, resume ? FileMode.Append : FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // This catches a partial file that changed between measuring it in Acquire and
                // opening it here.
                if (file.Length != offset) throw new IOException("فایل نیمه‌کارهٔ دانلود تغییر کرده است.");
                byte[] buffer = new byte[81920];
                int read;
                while ((read = response.Body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    file.Write(buffer, 0, read); bytes += read;
                    report.Update(bytes, total ?? -1, false);
                }
            }
            report.Update(bytes, total ?? -1, true);
            // A short body leaves download.partial and download.xml in place for the next attempt.
            // With no known total, any length is accepted.
            if (total.HasValue && bytes != total.Value) throw new IOException("دانلود فایل نصب ناقص ماند (" + bytes + " از " + total.Value + " بایت)؛ تلاش بعدی از همین‌جا ادامه می‌دهد.");
            // The hash covers the whole file, including the bytes from earlier attempts.
            using (FileStream done = File.OpenRead(partialPath)) record.Sha256 = MilelixDataFiles.Hash(done);
            record.Length = bytes;
            record.FileName = Path.GetFileName(destination);
            if (File.Exists(destination)) File.Delete(destination);
            // The file is moved, not copied, so download.partial is gone before its record is
            // deleted. record.xml is not written here.
            File.Move(partialPath, destination);
            File.Delete(partialRecord);
            log("Installer downloaded; bytes=" + bytes + "; final=" + record.FinalAddress);
            return record;
        }

        // The committed record of this address whose file still has its recorded length and hash.
        internal static InstallerCacheRecord Saved(string folder, string url)
        {
            InstallerCacheRecord record = ReadRecord(Path.Combine(folder, RecordName));
            // A URL mismatch covers two addresses whose hash prefixes collide.
            if (record == null || record.Url != url || !PlainName(record.FileName)) return null;
            FileInfo file = new FileInfo(Path.Combine(folder, record.FileName));
            // The size is compared first because it costs no read.
            if (!file.Exists || file.Length != record.Length) return null;
            // The hash is read again only when the file's size or time changed since it last matched,
            // because the window looks the installer up every few seconds.
            string stamp = file.Length.ToString(CultureInfo.InvariantCulture) + "|" + file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + record.Sha256;
            // The stamp includes the recorded hash, so a rewritten record forces a fresh hash even
            // for an unchanged file.
            lock (verified) { string known; if (verified.TryGetValue(file.FullName, out known) && known == stamp) return record; }
            string hash; using (FileStream stream = file.OpenRead()) hash = MilelixDataFiles.Hash(stream);
            if (hash != record.Sha256) return null;
            // Only a file that matched is stamped.
            lock (verified) verified[file.FullName] = stamp;
            return record;
        }

        private static bool PlainName(string name)
        {
            // A name equal to its own GetFileName has no directory part.
            return !string.IsNullOrWhiteSpace(name) && name == Path.GetFileName(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                name != RecordName && name != PartialName && name != PartialRecordName && name != "." && name != "..";
        }

        internal static InstallerCacheRecord ReadRecord(string path)
        {
            if (!File.Exists(path)) return null;
            XElement e;
            // Only malformed XML yields null; I/O errors still propagate.
            try { e = XElement.Load(path); }
            catch (System.Xml.XmlException) { return null; }
            long length;
            DateTime modified;
            InstallerCacheRecord record = new InstallerCacheRecord
            {
                Url = (string)e.Attribute("url"), FinalAddress = (string)e.Attribute("final"), Sha256 = (string)e.Attribute("sha256"),
                ETag = (string)e.Attribute("etag"), FileName = (string)e.Attribute("file"),
                Length = long.TryParse((string)e.Attribute("bytes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out length) ? length : -1
            };
            // RoundtripKind reads the "o" form that WriteRecord writes.
            if (DateTime.TryParse((string)e.Attribute("modified"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out modified)) record.LastModifiedUtc = modified.ToUniversalTime();
            return record;
        }

        // Written beside and moved into place, so a record is never half written.
        internal static void WriteRecord(InstallerCacheRecord record, string path)
        {
            XElement e = new XElement("Installer");
            // Null values are left out, and ReadRecord reads a missing attribute back as null.
            Action<string, string> add = (name, value) => { if (value != null) e.SetAttributeValue(name, value); };
            add("url", record.Url); add("final", record.FinalAddress); add("sha256", record.Sha256); add("etag", record.ETag); add("file", record.FileName);
            // The length is always written, as -1 while still unknown.
            add("bytes", record.Length.ToString(CultureInfo.InvariantCulture));
            if (record.LastModifiedUtc.HasValue) add("modified", record.LastModifiedUtc.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            string temp = path + "." + Guid.NewGuid().ToString("N");
            e.Save(temp);
            // File.Move does not overwrite, so the old record is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }
}
