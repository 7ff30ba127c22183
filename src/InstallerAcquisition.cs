using System;
using System.IO;

namespace PrilaVia
{
    // One installer download in progress: the file at the destination and, once the package passed
    // its checks, its place in the cache. While it lives it holds the address's cache folder, so two
    // runs never write the same partial file or record.
    internal sealed class InstallerAcquisition : IDisposable
    {
        internal bool Reused;
        internal InstallerCacheRecord Record;
        // The saved copy in the cache: set when reused or committed.
        internal string CachePath;
        private readonly string folder, destination;
        private readonly Action<string> log;
        private FileStream hold;

        internal InstallerAcquisition(string folder, string destination, Action<string> log)
        {
            this.folder = folder; this.destination = destination; this.log = log ?? delegate { };
            try { hold = new FileStream(Path.Combine(folder, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException e) { throw new IOException("دریافت دیگری از همین فایل نصب در جریان است.", e); }
        }

        // keep: the file passed the check that decides whether it is installed at all, so it
        // replaces whatever the cache held for this address; otherwise the cache is left as it is.
        internal void CommitValidated(bool keep)
        {
            if (!keep || Record == null) return;
            if (hold == null) throw new ObjectDisposedException("InstallerAcquisition");
            if (Reused) { log("Installer cache kept: " + CachePath); return; }
            string target = Path.Combine(folder, Record.FileName), temp = target + "." + Guid.NewGuid().ToString("N");
            InstallerCacheRecord previous = InstallerCache.ReadRecord(Path.Combine(folder, InstallerCache.RecordName));
            File.Copy(destination, temp, true);
            using (FileStream copy = File.OpenRead(temp))
                if (copy.Length != Record.Length || MilelixDataFiles.Hash(copy) != Record.Sha256) { copy.Dispose(); File.Delete(temp); throw new IOException("کپی فایل نصب در پوشهٔ ذخیره با اصل یکسان نیست."); }
            // The old record goes first, so no moment has a record that names a file it does not match.
            string record = Path.Combine(folder, InstallerCache.RecordName);
            if (File.Exists(record)) File.Delete(record);
            if (previous != null && !string.IsNullOrEmpty(previous.FileName) && previous.FileName == Path.GetFileName(previous.FileName) && previous.FileName != Record.FileName)
                try { File.Delete(Path.Combine(folder, previous.FileName)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);
            InstallerCache.WriteRecord(Record, record);
            CachePath = target;
            log("Installer saved for next time: " + target);
        }

        public void Dispose()
        {
            if (hold != null) { hold.Dispose(); hold = null; }
        }
    }
}
