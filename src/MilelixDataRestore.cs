/*
 * Checks a backup ZIP against its manifest and folder map, then writes the listed files back into
 * known data roots as a single all-or-nothing operation. Inspect hashes the whole archive and
 * checks every entry's path, size and SHA-256. It maps each `Data/<key>/<relative>` name to one of
 * the supplied roots and returns a plan, without touching the disk. Restore only accepts a plan
 * whose archive hash still matches. It stages and verifies every file, backs up existing
 * destinations to Before-Restore.zip, and then swaps files in one at a time. Each write is
 * recorded, so a failure undoes earlier writes in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Security.Cryptography;
namespace PrilaVia {
 /// <summary>
 /// Cap on the sum of declared uncompressed lengths of all file entries, which is 4 GiB (2^32
 /// bytes); directory entries are not counted.
 /// </summary>
 internal static class MilelixDataRestore { const long MaximumBytes=4294967296L;
 /// <summary>
 /// Compared against the lowercased extension in IsRestorable, so a name like `x.EXE` is refused
 /// for every data kind.
 /// </summary>
 static readonly string[] ExecutableExtensions=new[]{".exe",".dll",".msi",".sys",".bat",".cmd",".ps1",".psm1",".vbs",".vbe",".js",".jse",".hta",".lnk",".url",".com",".scr",".reg",".inf",".cpl"};
 /// <summary>
 /// One record per destination actually written; when Existed is true, Previous names the copy of
 /// the old content that File.Replace leaves behind, which rollback swaps back.
 /// </summary>
 sealed class WriteRecord { public MilelixRestoreItem Item; public string Previous; public bool Existed;}
 /// <summary>
 /// Accepts only forward-slash relative paths of 1–2000 chars. Every segment must be non-empty, not
 /// `.` or `..`, not end in a dot or space, have no control or `&lt;&gt;:"|?*` chars, and not be a
 /// device name. So `config/a.toml` passes, while `/x`, `a//b`, `C:/x`, `a/../b` and `nul.txt`
 /// fail.
 /// </summary>
 internal static bool SafeRelative(string relative){ if(string.IsNullOrEmpty(relative)||relative.Length>2000||relative.Contains("\\")) return false; foreach(var part in relative.Split('/')){ if(part.Length==0||part=="."||part==".."||part.EndsWith(".",StringComparison.Ordinal)||part.EndsWith(" ",StringComparison.Ordinal)) return false; if(part.Any(c=>c<32||"<>:\"|?*".IndexOf(c)>=0)||Regex.IsMatch(part,"\\A(?:CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])(?:\\.|$)",RegexOptions.IgnoreCase)) return false;} return true;}
 /// <summary>
 /// Roaming data may only restore config folders, peers/, connections/ or a top-level
 /// MilelixDesk*.toml. Other kinds drop shared_memory and .lock files before the normal backup
 /// selection applies.
 /// </summary>
 internal static bool IsRestorable(string relative,MilelixDataKind kind){ if(!SafeRelative(relative)||ExecutableExtensions.Contains(Path.GetExtension(relative).ToLowerInvariant())||MilelixDataFiles.IsDisposable(relative)) return false; if(kind==MilelixDataKind.Roaming) return Regex.IsMatch(relative,"\\A(?:config(?:s|uration)?/|peers/|connections/|MilelixDesk[^/]*\\.toml\\z)",RegexOptions.IgnoreCase); if(Regex.IsMatch(relative,"(?:^|/)(?:shared_memory[^/]*|.*\\.lock)\\z",RegexOptions.IgnoreCase)) return false; return MilelixDataFiles.ShouldSelect(relative,kind,DateTime.UtcNow,DateTime.UtcNow,MilelixDataSelection.Backup);}
 /// <summary>
 /// Rejects a null entry or a declared length over the limit, then reads at most limit+1 chars with
 /// strict UTF-8 (invalid bytes throw). The extra char catches content longer than its declared
 /// length.
 /// </summary>
 static string ReadSmall(ZipArchiveEntry entry,int limit){ if(entry==null||entry.Length>limit) throw new IOException("ساختار یا فهرست پشتیبان معتبر نیست."); using(var reader=new StreamReader(entry.Open(),new UTF8Encoding(false,true))){var chars=new char[limit+1];int total=0,n;while(total<chars.Length&&(n=reader.Read(chars,total,chars.Length-total))>0)total+=n;if(total>limit)throw new IOException("فهرست پشتیبان بیش از اندازه بزرگ است.");return new string(chars,0,total);}}
 /// <summary>
 /// Streams 64 KiB blocks into SHA-256 and fails as soon as the byte count passes expected, or at
 /// the end if it falls short. Returns lowercase hex without dashes, the same form the manifest's
 /// hash field must have.
 /// </summary>
 static string HashBounded(Stream input,long expected){ using(var sha=SHA256.Create()){var buffer=new byte[65536];long total=0;int n;while((n=input.Read(buffer,0,buffer.Length))>0){total+=n;if(total>expected)throw new IOException("حجم واقعی محتوای ZIP با فهرست مطابقت ندارد.");sha.TransformBlock(buffer,0,n,buffer,0);}if(total!=expected)throw new IOException("محتوای فایل پشتیبان ناقص است.");sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();}}
 /// <summary>
 /// The archive hash is taken first and stored in the plan so Restore can detect a later change.
 /// Directory entries must sit under `Data/`, have zero length and be unique. File names must be
 /// unique case-insensitively and stay within per-file and total size caps. Map keys are the first
 /// tab field of each line and must be unique. Manifest records are base64 name, length and hash,
 /// with the name decoded as strict UTF-8.
 /// </summary>
 internal static MilelixRestorePlan Inspect(string archive,IList<MilelixDataRoot> roots){ MilelixDataFiles.RequirePlainPath(archive); using(var zipFile=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read)){var plan=new MilelixRestorePlan{Archive=Path.GetFullPath(archive),ArchiveHash=MilelixDataFiles.Hash(zipFile)}; zipFile.Position=0; using(var zip=new ZipArchive(zipFile,ZipArchiveMode.Read)){ if(zip.Entries.Count<4||zip.Entries.Count>200004)throw new IOException("تعداد فایل\u200Cهای پشتیبان معتبر نیست."); var entries=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);var dirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0; foreach(var entry in zip.Entries){ if(entry.FullName.EndsWith("/",StringComparison.Ordinal)){var d=entry.FullName.Substring(0,entry.FullName.Length-1); if(!d.StartsWith("Data/",StringComparison.Ordinal)||!SafeRelative(d)||entry.Length!=0||!dirs.Add(d))throw new IOException("مسیر پوشه در پشتیبان نامعتبر است.");} else { if(!SafeRelative(entry.FullName)||entries.ContainsKey(entry.FullName)||entry.Length>MilelixDataFiles.MaximumFileBytes||(total+=entry.Length)>MaximumBytes)throw new IOException("پشتیبان دارای مسیر تکراری، پیوندی یا حجم نامعتبر است."); entries.Add(entry.FullName,entry);}} ZipArchiveEntry manifestEntry,mapEntry,readme; if(!entries.TryGetValue(MilelixDataFiles.ManifestName,out manifestEntry)||!entries.TryGetValue(MilelixDataFiles.MapName,out mapEntry)||!entries.TryGetValue(MilelixDataFiles.ReadmeName,out readme))throw new IOException("این ZIP پشتیبان ساخته\u200Cشده توسط عیب\u200Cیاب dalmeza\u200Cدسک نیست."); var manifest=ReadSmall(manifestEntry,16*1024*1024);var map=ReadSmall(mapEntry,128*1024); var mapped=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var line in map.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){var fields=line.Split('\t');var key=fields[0];if(!Regex.IsMatch(key,"\\A[A-Za-z0-9_-]+\\z")||!mapped.Add(key))throw new IOException("نقشه پوشه\u200Cهای پشتیبان نامعتبر است.");} foreach(var dir in dirs){var part=dir.Split('/');if(part.Length<2||!mapped.Contains(part[1])||entries.ContainsKey(dir))throw new IOException("پوشه پشتیبان خارج از نقشه یا هم\u200Cنام فایل است.");} var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var destinations=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var records=manifest.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);if(records.Length<2||records[0]!=MilelixDataFiles.ManifestHeader)throw new IOException("قالب فهرست پشتیبان شناخته نشد."); foreach(var record in records.Skip(1)){var fields=record.Split('\t');long expected;if(fields.Length!=3||!long.TryParse(fields[1],NumberStyles.None,CultureInfo.InvariantCulture,out expected)||!Regex.IsMatch(fields[2],"\\A[a-f0-9]{64}\\z"))throw new IOException("فهرست اندازه و اثر انگشت پشتیبان نامعتبر است."); string name;try{name=new UTF8Encoding(false,true).GetString(Convert.FromBase64String(fields[0]));}catch(Exception ex){throw new IOException("نام فایل پشتیبان نامعتبر است.",ex);} ZipArchiveEntry file;if(!name.StartsWith("Data/",StringComparison.Ordinal)||!seen.Add(name)||!entries.TryGetValue(name,out file)||file.Length!=expected)throw new IOException("فایل پشتیبان ناقص یا تکراری است.");
// Backups carry a stable source KEY in their path (Data/<key>/...),
// not an absolute path, so a backup taken on another profile or
// installation still restores. Destination never comes from the archive.
var path=name.Split(new[]{'/'},3); if(path.Length!=3)throw new IOException("مسیر داده در پشتیبان ناقص است."); var root=roots.FirstOrDefault(r=>string.Equals(r.Key,path[1],StringComparison.OrdinalIgnoreCase)); if(root==null&&path[1].StartsWith("ProgramFiles64-",StringComparison.Ordinal)) root=roots.FirstOrDefault(r=>r.Key==path[1].Replace("ProgramFiles64-","ProgramFiles-")); if(path.Length!=3||root==null||!mapped.Contains(path[1])||!SafeRelative(path[2]))throw new IOException("پوشه\u200Cای خارج از مسیرهای شناخته\u200Cشده dalmeza\u200Cدسک در پشتیبان وجود دارد.");
// Every listed entry is hashed, including ones skipped on the next line, so all archive content is
// verified before the plan is accepted.
using(var input=file.Open())if(HashBounded(input,expected)!=fields[2])throw new IOException("سلامت محتوای پشتیبان تأیید نشد.");
// A skipped entry stays in `seen`, so the count check after the loop still passes; it just
// produces no restore item.
if(!IsRestorable(path[2],root.Kind)){plan.Skipped++;continue;}
// destinations catches two entries that resolve to the same destination. For example, a ProgramFiles64-
// key and its ProgramFiles- fallback could both map to one root.
var destination=Path.Combine(root.Path,path[2].Replace('/',Path.DirectorySeparatorChar));if(!MilelixDataFiles.Inside(destination,root.Path)||!destinations.Add(destination))throw new IOException("مسیر بازیابی نامعتبر یا تکراری است.");MilelixDataFiles.RequirePlainPath(destination);
// Length and Hash are kept so that Restore can check both the staged copy and the written
// destination against the values the manifest promised.
plan.Items.Add(new MilelixRestoreItem{Entry=name,Relative=path[2],Root=root,Destination=destination,Length=expected,Hash=fields[2]});
// Gathers distinct session folder names in first-seen order; for example
// `config/sessions/wsess_ab12/state` adds `wsess_ab12` once.
var sessionId=Regex.Match(path[2],"\\Aconfig/sessions/(wsess_[a-fA-F0-9]{1,64})/",RegexOptions.IgnoreCase);if(sessionId.Success&&!plan.Sessions.Contains(sessionId.Groups[1].Value))plan.Sessions.Add(sessionId.Groups[1].Value);
}
// Each file entry must be either a manifest record or one of the three fixed files, so any
// unlisted file makes the counts differ.
if(seen.Count+3!=entries.Count)throw new IOException("فایل اضافه خارج از فهرست در ZIP وجود دارد.");
// An archive whose records were all skipped as not restorable is rejected rather than returned as
// an empty plan.
if(plan.Items.Count==0)throw new IOException("فایل اتصالات یا تنظیمات قابل بازیابی در این پشتیبان وجود ندارد."); return plan;}}}
 /// <summary>
 /// Returns null when the destination does not exist and throws when a folder occupies it.
 /// Otherwise it captures length and last-write time, which RequireSnapshot later compares to
 /// detect changes.
 /// </summary>
 internal static MilelixDataFile Snapshot(MilelixRestoreItem item){ MilelixDataFiles.RequirePlainPath(item.Destination);if(Directory.Exists(item.Destination))throw new IOException("یک پوشه به\u200Cجای فایل مقصد وجود دارد: "+item.Destination);if(!File.Exists(item.Destination))return null;var info=new FileInfo(item.Destination);return new MilelixDataFile{Root=item.Root,Relative=item.Relative,Path=item.Destination,Length=info.Length,ModifiedUtc=info.LastWriteTimeUtc};}
 /// <summary>
 /// The private folder holds staging and the pre-restore backup, so it must not be inside or equal
 /// to any data root. beforeWrite receives each item's index just before that item is written. The
 /// return value is the number of files written.
 /// </summary>
 internal static int Restore(MilelixRestorePlan confirmed,IList<MilelixDataRoot> roots,string privateFolder,Action<string> log,Action<int> beforeWrite=null,bool fullConfig=false){ if(confirmed==null)throw new IOException("پشتیبان انتخاب نشده است.");MilelixDataFiles.RequirePlainPath(privateFolder);foreach(var root in roots)if(MilelixDataFiles.Inside(privateFolder,root.Path)||MilelixDataFiles.CleanPath(privateFolder)==MilelixDataFiles.CleanPath(root.Path))throw new IOException("پوشه پشتیبان قبل از بازیابی نباید داخل پوشه داده برنامه باشد.");
// `records` grows only once a destination has really been changed, which is what rollback walks.
// `staging` lists every temporary file for deletion in `finally`.
var records=new List<WriteRecord>();var staging=new List<string>();string temp=Path.Combine(privateFolder,"Staged");Directory.CreateDirectory(temp);
// Each item is checked again before use: its root must be in the current roots and its destination
// inside that root. With fullConfig, only `Roaming-0` roaming items under `config/` pass;
// otherwise the IsRestorable rule applies.
try{using(var zipFile=new FileStream(confirmed.Archive,FileMode.Open,FileAccess.Read,FileShare.Read)){if(MilelixDataFiles.Hash(zipFile)!=confirmed.ArchiveHash)throw new IOException("پشتیبان پس از انتخاب تغییر کرده است؛ دوباره آن را انتخاب کنید.");zipFile.Position=0;using(var zip=new ZipArchive(zipFile,ZipArchiveMode.Read)){for(int i=0;i<confirmed.Items.Count;i++){var item=confirmed.Items[i];bool okRelative=fullConfig?item.Root.Kind==MilelixDataKind.Roaming&&item.Root.Key=="Roaming-0"&&SafeRelative(item.Relative)&&item.Relative.Replace('\\','/').StartsWith("config/",StringComparison.OrdinalIgnoreCase)&&MilelixDataFiles.Inside(item.Destination,Path.Combine(item.Root.Path,"config")):IsRestorable(item.Relative,item.Root.Kind);if(!roots.Contains(item.Root)||!MilelixDataFiles.Inside(item.Destination,item.Root.Path)||!okRelative)throw new IOException("مسیر بازیابی خارج از محدوده تأییدشده است.");
// Each entry is copied to `Staged/<index>.data` (CreateNew refuses an existing file), then reread
// and checked for length and hash. All content is therefore on disk and verified before any
// destination changes. The write loop finds each staged file by the same index.
var entry=zip.GetEntry(item.Entry);var part=Path.Combine(temp,i.ToString(CultureInfo.InvariantCulture)+".data");using(var input=entry.Open())using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None))input.CopyTo(output);staging.Add(part);using(var check=File.OpenRead(part))if(check.Length!=item.Length||MilelixDataFiles.Hash(check)!=item.Hash)throw new IOException("آماده\u200Cسازی فایل بازیابی کامل نشد.");}}}
// Existing destinations are backed up to Before-Restore.zip before any write. The dictionary,
// keyed case-insensitively by path, tells the write loop which destinations existed.
var snapshots=confirmed.Items.Select(Snapshot).Where(f=>f!=null).ToList();var preArchive=Path.Combine(privateFolder,"Before-Restore.zip");MilelixDataFiles.Backup(snapshots,preArchive,roots);var before=snapshots.ToDictionary(f=>f.Path,StringComparer.OrdinalIgnoreCase);
log("Pre-restore backup verified; Files="+snapshots.Count+"; "+privateFolder);
// A destination that existed must still match its snapshot, and one that was absent must still be
// absent. Otherwise the catch block undoes the files already written.
for(int i=0;i<confirmed.Items.Count;i++){var item=confirmed.Items[i];if(beforeWrite!=null)beforeWrite(i);MilelixDataFiles.RequirePlainPath(item.Destination);MilelixDataFile snapshot;bool existed=before.TryGetValue(item.Destination,out snapshot);if(existed)MilelixDataFiles.RequireSnapshot(snapshot,true);else if(File.Exists(item.Destination)||Directory.Exists(item.Destination))throw new IOException("مقصد بازیابی حین عملیات تغییر کرد.");
// The temporary copy sits beside the destination, so the Replace or Move that follows stays in one
// folder. It is added to staging so a leftover copy is removed. A fresh GUID in each name avoids
// clashing with existing files.
Directory.CreateDirectory(Path.GetDirectoryName(item.Destination));MilelixDataFiles.RequirePlainPath(item.Destination);var copy=item.Destination+".restore-"+Guid.NewGuid().ToString("N")+".tmp";var previous=item.Destination+".previous-"+Guid.NewGuid().ToString("N")+".tmp";staging.Add(copy);File.Copy(Path.Combine(temp,i.ToString(CultureInfo.InvariantCulture)+".data"),copy,false);log("Restore approved: "+item.Destination);
// Existing files are swapped with File.Replace, which keeps the old content at `previous`; new
// files are moved in. The record is added before the hash check, so a mismatch still rolls this
// file back.
if(existed)File.Replace(copy,item.Destination,previous);else File.Move(copy,item.Destination);records.Add(new WriteRecord{Item=item,Previous=previous,Existed=existed});using(var check=File.OpenRead(item.Destination))if(MilelixDataFiles.Hash(check)!=item.Hash)throw new IOException("کنترل فایل بازیابی\u200Cشده ناموفق بود.");}
// Keep pre-existing destinations that this backup did not happen to
// contain: the current missing-file state might be the user's latest data.
log("Restore verified; Files="+records.Count+"; existing unmatched files retained.");
// Old copies are deleted only after every write has been verified. A failed delete is only logged,
// and a failure of the log call itself is ignored.
foreach(var record in records.Where(r=>r.Existed))try{File.Delete(record.Previous);}catch(Exception ex){try{log("Retained transaction copy: "+ex.Message);}catch{}}
// Rollback runs newest-first. A destination is undone only if it still hashes to the restored
// content; otherwise it is left alone and listed as a failure. The rethrown message adds the
// rollback outcome and points to Before-Restore.zip when any file could not be undone. `finally`
// removes staged parts, temporary copies and the Staged folder, ignoring errors.
return records.Count;}catch(Exception ex){var failures=new List<string>();foreach(var record in records.AsEnumerable().Reverse()){try{MilelixDataFiles.RequirePlainPath(record.Item.Destination);using(var newFile=File.OpenRead(record.Item.Destination))if(MilelixDataFiles.Hash(newFile)!=record.Item.Hash)throw new IOException("فایل مقصد پس از جایگزینی تغییر کرده است.");if(record.Existed){MilelixDataFiles.RequirePlainPath(record.Previous);File.Replace(record.Previous,record.Item.Destination,null);}else File.Delete(record.Item.Destination);}catch(Exception rollbackError){failures.Add(record.Item.Destination+": "+rollbackError.Message);}}throw new IOException(ex.Message+(failures.Count==0?"\r\nفایل\u200Cهای جایگزین\u200Cشده به وضعیت قبل برگشتند.":"\r\nبازگردانی برخی فایل\u200Cها کامل نشد؛ از پشتیبان Before-Restore.zip استفاده کنید.\r\n"+string.Join("\r\n",failures.ToArray())),ex);}finally{foreach(var part in staging)try{if(File.Exists(part))File.Delete(part);}catch{}try{if(Directory.Exists(temp))Directory.Delete(temp,true);}catch{}}}}}
