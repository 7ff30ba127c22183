/*
 * Gathers the log files from the resolved folder and keeps those last written inside the run's
 * window. In fresh-scan mode, BuildLogWorkItems narrows each file to the bytes written after the
 * cleanup baseline. For up to 30 work items, it reads a tail slice into one evidence buffer and
 * copies the byte range into the run's logs folder, within size caps. The joined text then feeds
 * registration parsing, FindLogSignals, connection-path analysis and a count of error and warning
 * words, each reported through Add and AddTechnical. FindLogSignals strips noise, matches rules
 * line by line, and demotes or hides rows that a service fault or an ID rejection already
 * explains. Counters, baselines and the registration result are written to the shared run object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        #region Logs
        /// <summary>
        /// Every early exit leaves a finding row, except an empty work list outside fresh mode. The
        /// outer try turns any unexpected failure, including a failed listing, into one warning
        /// plus a technical row.
        /// </summary>
        private void TestLogs()
        {
            Report(61, run.FreshLogScan
                        ? "در حال تحلیل رخدادهای ثبت\u200Cشده پس از پاک\u200Cسازی..."
                        : "در حال گردآوری و تحلیل لاگ\u200Cهای " + logLookbackDays + " روز اخیر...");
            string logFolder = ResolveLogFolder();
            AddTechnical("مسیر مورد انتظار لاگ", SafePath(logFolder));
            // The snapshot is taken and stored on the run before the folder check, so it is
            // recorded even when the folder is missing. Its per-file lengths become the end
            // offsets for reading and copying, so bytes appended after this point are left out.
            LogScanBaseline corpusSnapshot = CaptureLogBaseline(logFolder);
            run.CompletionLogBaseline = corpusSnapshot;
            AddTechnical("زمان تثبیت انتهای لاگ برای این بررسی", corpusSnapshot.CapturedAt.ToString("o"));
            if (!Directory.Exists(logFolder))
            {
                Add(DiagnosticLevel.Warning, "پوشه لاگ درسان\u200Cدسک", "پوشه لاگ درسان\u200Cدسک برای حساب فعلی ویندوز پیدا نشد.", "درسان\u200Cدسک را با همین حساب ویندوز باز کنید، مشکل را دوباره ایجاد کنید و بررسی را تکرار کنید. ممکن است نسخه نصب\u200Cشده لاگ را در مسیر دیگری ذخیره کند.", 65);
                return;
            }
            try
            {
                List<FileInfo> logs = AllLogFiles(logFolder);
                // The folder filter applies only when an override folder is set; then files
                // outside logFolder are dropped. The newest-first order makes files[0] the newest
                // file used in the empty-window message.
                FileInfo[] files = logs
                    .Where(file => string.IsNullOrWhiteSpace(overrideLogFolder) || MilelixDataFiles.Inside(file.FullName, logFolder))
                    .OrderByDescending(file => file.LastWriteTime)
                    .ToArray();
                if (files.Length == 0)
                {
                    Add(DiagnosticLevel.Warning, "فایل لاگ درسان\u200Cدسک", "پوشه لاگ وجود دارد، اما فایلی داخل آن پیدا نشد.", "درسان\u200Cدسک را اجرا کنید، مشکل را دوباره ایجاد کنید و سپس بررسی را تکرار کنید.", 65);
                    return;
                }
                // A file is in the window if it was modified at or after LogWindowStart and no
                // later than ten minutes past LogWindowEnd. For example, with an end of 14:00, a
                // file written at 14:09 qualifies and one written at 14:11 does not.
                FileInfo[] eligibleLogs = files
                    .Where(file => file.LastWriteTime >= run.LogWindowStart && file.LastWriteTime <= run.LogWindowEnd.AddMinutes(10))
                    .ToArray();
                run.LogFilesInWindow = eligibleLogs.Length;
                AddTechnical("تعداد کل فایل\u200Cهای پوشه لاگ", files.Length);
                AddTechnical("تعداد فایل\u200Cهای داخل بازه", eligibleLogs.Length);
                if (eligibleLogs.Length == 0)
                {
                    FileInfo newest = files[0];
                    AddTechnical("جدیدترین فایل خارج از بازه", newest.Name + "; Modified=" + newest.LastWriteTime.ToString("o"));
                    Add(DiagnosticLevel.Warning, "لاگ در بازه انتخاب\u200Cشده", "در بازه " + logLookbackDays + " روز اخیر فایل لاگی پیدا نشد. جدیدترین فایل موجود مربوط به " + newest.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + " است.", "اگر رخداد قدیمی\u200Cتر است، تعداد روزها را بیشتر کنید؛ در غیر این صورت درسان\u200Cدسک را اجرا کنید، مشکل را دوباره ایجاد کنید و «بررسی مجدد» را بزنید.", 65);
                    return;
                }
                // In fresh mode only in-window files become candidates; otherwise every file does.
                // Each candidate is told whether it lies in the window and whether fresh mode is
                // off.
                List<LogCandidate> allCandidates = (run.FreshLogScan ? eligibleLogs : files)
                    .Select(file => Candidate(logFolder, file, eligibleLogs.Contains(file), !run.FreshLogScan))
                    .ToList();
                // Keep every candidate's content check rich, but cap the
                // modern hardware-codec diagnostic log separately afterward.
                List<LogCandidate> candidates = MilelixLogSelection.Select(allCandidates, run.FreshLogScan, int.MaxValue, out int hwCodecLogsCapped);
                // Work items exist only for files present in the snapshot that have at least one
                // byte to read.
                List<LogWorkItem> analysisFiles = BuildLogWorkItems(candidates.Select(c => c.File), corpusSnapshot);
                // Outside fresh mode the reported new-content count is simply the in-window count,
                // not the number of work items.
                run.LogFilesWithNewContent = run.FreshLogScan ? analysisFiles.Count : eligibleLogs.Length;
                AddTechnical("تعداد فایل\u200Cهای دارای محتوای جدید", run.LogFilesWithNewContent);
                if (hwCodecLogsCapped > 0)
                {
                    AddTechnical("لاگ\u200Cهای تکراری بررسی کدک (hwcodec) کنار گذاشته شد", hwCodecLogsCapped);
                }
                // Fresh mode is expected to have FreshLogBaselineAt set; if it were null, .Value
                // would throw and the outer catch would report a generic warning.
                if (run.FreshLogScan && analysisFiles.Count == 0)
                {
                    Add(DiagnosticLevel.Info, "پاک\u200Cسازی خطاهای قبلی", "نتایج و رخدادهای قبل از " + run.FreshLogBaselineAt.Value.ToString("yyyy-MM-dd HH:mm:ss") + " کنار گذاشته شدند و پس از آن محتوای جدیدی در لاگ ثبت نشده است.", "فایل\u200Cهای اصلی حذف نشده\u200Cاند. اگر هنوز مشکلی وجود دارد، آن را یک\u200Cبار در درسان\u200Cدسک تکرار کنید و دوباره «بررسی حرفه\u200Cای و اجرا» را بزنید.", 69);
                    return;
                }
                // Outside fresh mode, an empty work list ends the check without adding any finding
                // row.
                if (analysisFiles.Count == 0)
                {
                    return;
                }
                // The newest file is picked by write time, whatever the list order, and drives the
                // 24-hour freshness check below.
                FileInfo newestLog = analysisFiles.Select(w => w.File).OrderByDescending(f => f.LastWriteTime).First();
                AddTechnical("آخرین لاگ", SafePath(newestLog.FullName) + "; Size=" + newestLog.Length + "; Modified=" + newestLog.LastWriteTime.ToString("o"));
                string output = Path.Combine(run.RunFolder, "logs");
                Directory.CreateDirectory(output);
                int copied = 0, analyzed = 0;
                long copiedBytes = 0;
                long analysisBytes = 0;
                const int selectedLogLimit = 30;
                StringBuilder evidence = new StringBuilder();
                // Reading and copying sit in separate try blocks, so a failed read still attempts
                // the copy, and a failed copy still leaves the analysis text in place.
                foreach (LogWorkItem workItem in analysisFiles.Take(selectedLogLimit))
                {
                    FileInfo log = workItem.File;
                    LogCandidate selected = candidates.FirstOrDefault(c => c.File == log);
                    LogKind kind = selected == null ? LogKind.OtherUser : selected.Kind;
                    try
                    {
                        // A 24 MiB budget is shared by all files, but it is charged with
                        // content.Length, so it counts decoded characters. After 20,000,000
                        // characters, 25,165,824 − 20,000,000 leaves 5,165,824. Once the budget is
                        // exhausted, content is null and the file is logged with AnalyzedChars=0.
                        long analysisLimit = Math.Max(0L, 24L * 1024L * 1024L - analysisBytes);
                        // The per-kind read size from the selection helper is clipped to what
                        // remains of the shared budget.
                        int analysisSize = (int)Math.Min(MilelixLogSelection.AnalysisBytes(kind, run.FreshLogScan), analysisLimit);
                        // Fresh mode reads the tail of only the new range; normal mode reads the
                        // tail of the whole file up to the snapshot end.
                        string content = analysisSize <= 0 ? null : (run.FreshLogScan
                            ? ReadTailFromRange(log.FullName, workItem.StartOffset, workItem.EndOffset, analysisSize)
                            : ReadTailFromRange(log.FullName, 0L, workItem.EndOffset, analysisSize));
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            // A header line marks where each file's text begins in the combined
                            // evidence.
                            evidence.AppendLine("--- " + log.Name + " ---");
                            evidence.AppendLine(content);
                            analyzed++;
                            analysisBytes += content.Length;
                        }
                        AddTechnical("لاگ بررسی\u200Cشده", SafePath(log.FullName)
                            + "; Kind=" + kind + "; Reason=" + (selected == null ? "-" : selected.Reason)
                            + "; Size=" + log.Length + "; Modified=" + log.LastWriteTime.ToString("o")
                            + "; AnalyzedChars=" + (content == null ? 0 : content.Length));
                    }
                    catch (Exception ex)
                    {
                        AddTechnical("خطای تحلیل لاگ " + SafePath(log.FullName), ex.Message);
                    }
                    // In normal mode the size check uses the current file length, which can exceed
                    // the snapshot end if the file grew, although the copy itself still stops at
                    // EndOffset.
                    long workBytes = run.FreshLogScan ? workItem.AvailableBytes : log.Length;
                    // Each file is capped at 20 MiB and the total at 40 MiB. A skipped file does
                    // not stop later ones: after 30 MiB, a 12 MiB file is skipped (42 > 40), but a
                    // following 8 MiB file is copied (38).
                    if (workBytes <= 20L * 1024L * 1024L && copiedBytes + workBytes <= 40L * 1024L * 1024L)
                    {
                        try
                        {
                            // Partial copies get the after-cleanup suffix so they are not mistaken
                            // for whole log files in the package.
                            string name = run.FreshLogScan
                                ? FreshLogOutputName(LogOutputName(logFolder, log))
                                : LogOutputName(logFolder, log);
                            // The destination is overwritten if a file with the same name already
                            // exists in the output folder.
                            CopySharedFileRange(log.FullName, Path.Combine(output, name),
                                run.FreshLogScan ? workItem.StartOffset : 0L, workItem.EndOffset);
                            copied++;
                            copiedBytes += workBytes;
                        }
                        catch (Exception ex)
                        {
                            AddTechnical("خطای کپی لاگ " + SafePath(log.FullName), ex.Message);
                        }
                    }
                }
                run.LogFilesCopied = copied;
                run.LogFilesAnalyzed = analyzed;
                AddTechnical("خلاصه پردازش لاگ", "InWindow=" + eligibleLogs.Length + "; NewContentFiles=" + run.LogFilesWithNewContent + "; Analyzed=" + analyzed + "; Copied=" + copied + "; CopiedBytes=" + copiedBytes + "; FileLimit=" + selectedLogLimit + "; FreshMode=" + run.FreshLogScan);
                if (copied > 0)
                {
                    Add(DiagnosticLevel.Ok, "آماده\u200Cسازی لاگ\u200Cها", run.FreshLogScan ? "بخش جدید " + copied + " فایل که پس از پاک\u200Cسازی ثبت شده بود، برای بسته پشتیبانی کپی شد." : copied + " فایل از " + eligibleLogs.Length + " فایل موجود در بازه " + logLookbackDays + " روز اخیر برای بسته پشتیبانی کپی شد.", "فایل\u200Cهای اصلی تغییری نکرده\u200Cاند. پیش از ارسال بسته می\u200Cتوانید محتوای آن را بررسی کنید.", 69);
                }
                else
                {
                    Add(DiagnosticLevel.Warning, "آماده\u200Cسازی لاگ\u200Cها", "به دلیل قدیمی\u200Cبودن، حجم زیاد یا محدودیت دسترسی، لاگ قابل\u200Cکپی پیدا نشد.", "مشکل را دوباره ایجاد و بررسی را تکرار کنید. لاگ بسیار بزرگ را جداگانه برای پشتیبانی آماده کنید.", 69);
                }
                // This row is added when more work items existed than the loop processed.
                if (analysisFiles.Count > selectedLogLimit)
                {
                    Add(DiagnosticLevel.Info, "محدودیت تعداد لاگ\u200Cها", "در محدوده قابل\u200Cتحلیل " + analysisFiles.Count + " فایل وجود داشت؛ برای کنترل حجم و زمان، جدیدترین " + selectedLogLimit + " فایل بررسی شد.", "اگر رخداد موردنظر در فایل\u200Cهای قدیمی\u200Cتر است، بازه کوتاه\u200Cتر و نزدیک به تاریخ رخداد انتخاب کنید یا فایل قدیمی را جداگانه برای پشتیبانی بفرستید.", 70);
                }
                // Fresh mode reports the new-content result instead of the freshness check; the
                // 24-hour test runs only in normal mode.
                if (run.FreshLogScan)
                {
                    Add(DiagnosticLevel.Ok, "ثبت لاگ تازه", "پس از نقطه پاک\u200Cسازی، در " + analysisFiles.Count + " فایل محتوای جدید ثبت شد و فقط همان بخش تحلیل شد.", "خطاهای قدیمی در نتیجه جدید دخالت داده نشده\u200Cاند.", 72);
                }
                else if (newestLog.LastWriteTime < DateTime.Now.AddHours(-24))
                {
                    Add(DiagnosticLevel.Warning, "تازگی لاگ", "بیش از ۲۴ ساعت از آخرین تغییر لاگ گذشته است و ممکن است مربوط به مشکل فعلی نباشد.", "درسان\u200Cدسک را باز کنید، مشکل را دوباره ایجاد کنید و سپس " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.", 72);
                }
                else
                {
                    Add(DiagnosticLevel.Ok, "تازگی لاگ", "آخرین لاگ در ۲۴ ساعت اخیر به\u200Cروزرسانی شده است.", "تحلیل خودکار روی بخش پایانی فایل\u200Cهای داخل بازه انتخاب\u200Cشده انجام شد.", 72);
                }
                string allLogText = evidence.ToString();
                // Empty evidence covers both files that yielded no readable text and an exhausted
                // analysis budget.
                if (string.IsNullOrWhiteSpace(allLogText))
                {
                    Add(run.FreshLogScan ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "خواندن لاگ", run.FreshLogScan ? "پس از پاک\u200Cسازی، متن جدید قابل\u200Cتحلیلی در لاگ ثبت نشده است." : "فایل\u200Cهای داخل بازه خالی هستند یا متن آن\u200Cها قابل\u200Cخواندن نبود.", "برنامه را دوباره اجرا کنید و پس از تکرار مشکل، بررسی را مجدداً انجام دهید.", 76);
                    return;
                }
                try
                {
                    // If parsing throws, run.Registration keeps its earlier value; FindLogSignals
                    // falls back to an empty scan when it is null.
                    run.Registration = RegistrationLog.Parse(allLogText);
                    AddTechnical("ثبت در سرور شناسه (لاگ برنامه)", run.Registration.Technical());
                }
                catch (Exception ex)
                {
                    AddTechnical("خطای بررسی ثبت شناسه", ex.Message);
                }
                // This runs after registration parsing because FindLogSignals reads
                // run.Registration to decide how rejection affects each row.
                int known = FindLogSignals(allLogText);
                try { AnalyzeConnectionPath(allLogText); }
                catch (Exception ex) { AddTechnical("خطای بررسی مسیر اتصال", ex.Message); }
                // The match is case-insensitive and whole-word, so "Error" and "FATAL" count but
                // "errors" does not; the warning pattern counts "warn" and "warning" but not
                // "warned".
                int errorWords = Regex.Matches(allLogText, @"(?im)\b(error|fatal|panic)\b").Count;
                int warnWords = Regex.Matches(allLogText, @"(?im)\bwarn(ing)?\b").Count;
                AddTechnical("شمارش نشانه\u200Cهای لاگ\u200Cهای بازه", "KnownSignals=" + known + "; ErrorWords=" + errorWords + "; WarningWords=" + warnWords + "; AnalyzedFiles=" + analyzed + "; CheckedCharacters=" + allLogText.Length);
                // The generic unknown-error warning is added only when no known signal produced a
                // row and at least one error word appears.
                if (known == 0 && errorWords > 0)
                {
                    Add(DiagnosticLevel.Warning, "خطای ناشناخته در لاگ", (run.FreshLogScan ? "در رخدادهای جدید پس از پاک\u200Cسازی" : "در لاگ\u200Cهای بازه انتخاب\u200Cشده") + " عبارت\u200Cهای خطا وجود دارد، اما با الگوهای شناخته\u200Cشده این نسخه تطبیق کامل پیدا نکرد.", "بسته پشتیبانی را همراه شرح عملیات و زمان دقیق بروز مشکل ارسال کنید تا متن کامل لاگ بررسی شود.", 79);
                }
                else if (known == 0)
                {
                    Add(DiagnosticLevel.Info, "تحلیل لاگ", run.FreshLogScan ? "در رخدادهای جدید ثبت\u200Cشده پس از پاک\u200Cسازی، الگوی خطای شناخته\u200Cشده\u200Cای پیدا نشد." : "در بخش\u200Cهای بررسی\u200Cشده از لاگ\u200Cهای بازه انتخاب\u200Cشده، الگوی خطای شناخته\u200Cشده\u200Cای پیدا نشد.", "این نتیجه نبود قطعی خطا را ثابت نمی\u200Cکند. اگر مشکل ادامه دارد، بسته گزارش را همراه توضیح مشکل ارسال کنید.", 79);
                }
            }
            catch (Exception ex)
            {
                // The technical row keeps the exception message, and the visible warning stays
                // generic.
                AddTechnical("خطای بررسی لاگ", ex.Message);
                Add(DiagnosticLevel.Warning, "بررسی لاگ\u200Cها", "خواندن یا کپی\u200Cکردن بخشی از لاگ\u200Cها انجام نشد.", "درسان\u200Cدسک را ببندید و بررسی را دوباره اجرا کنید. اگر مشکل باقی ماند، پوشه گزارش را برای پشتیبانی بفرستید.", 79);
            }
        }
        /// <summary>
        /// Without a fresh baseline, each selected file found in the snapshot gets the range from 0
        /// to its snapshot length. With a baseline, each file's range starts at the point where
        /// content after the cleanup begins.
        /// </summary>
        private List<LogWorkItem> BuildLogWorkItems(IEnumerable<FileInfo> selectedLogs, LogScanBaseline analysisSnapshot)
        {
            List<LogWorkItem> result = new List<LogWorkItem>();
            // The floor sits two seconds before the cleanup capture, so timestamps up to two
            // seconds earlier still count as after the cleanup.
            DateTime freshContentFloor = freshLogBaseline == null
                ? DateTime.MinValue
                : freshLogBaseline.CapturedAt.AddSeconds(-2);
            foreach (FileInfo file in selectedLogs)
            {
                LogFileBaseline end;
                // Files absent from the analysis snapshot have no end offset and are skipped.
                if (!analysisSnapshot.Files.TryGetValue(file.FullName, out end)) continue;
                long start = 0;
                if (freshLogBaseline != null)
                {
                    LogFileBaseline baseline;
                    if (freshLogBaseline.Files.TryGetValue(file.FullName, out baseline))
                    {
                        // A file counts as recreated if it was created more than a second after
                        // the baseline's creation time and not before the floor. Example: baseline
                        // created 10:00:00, cleanup at 10:04:00 (floor 10:03:58), current creation
                        // 10:05:00, so the whole file is read.
                        bool recreated = end.CreationTime > baseline.CreationTime.AddSeconds(1) && end.CreationTime >= freshContentFloor;
                        if (recreated)
                        {
                            start = 0;
                        }
                        else if (end.Length > baseline.Length)
                        {
                            // The file grew without being recreated, so only the appended bytes
                            // past the baseline length are read.
                            start = baseline.Length;
                        }
                        else if (end.LastWriteTime > baseline.LastWriteTime && end.LastWriteTime >= freshContentFloor)
                        {
                            start = 0;
                        }
                        else
                        {
                            // An unchanged file has nothing new and gets no work item.
                            continue;
                        }
                    }
                    else
                    {
                        // A log missing from the cleanup snapshot counts only
                        // if it was created or written after the snapshot.
                        if (end.CreationTime < freshContentFloor && end.LastWriteTime < freshContentFloor)
                        {
                            continue;
                        }
                        start = 0;
                    }
                }
                // Start is clamped to 0 to end.Length, so a start beyond the end yields zero
                // available bytes and no item.
                start = Math.Max(0, Math.Min(start, end.Length));
                long available = end.Length - start;
                if (available > 0)
                {
                    result.Add(new LogWorkItem { File = file, StartOffset = start, EndOffset = end.Length, AvailableBytes = available });
                    if (freshLogBaseline != null)
                    {
                        AddTechnical("بخش جدید لاگ", file.Name + "; StartOffset=" + start + "; EndOffset=" + end.Length + "; Bytes=" + available);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// For example, "app.log" becomes "app-after-cleanup.log"; a name without an extension just
        /// gets the suffix.
        /// </summary>
        private static string FreshLogOutputName(string originalName)
        {
            string extension = Path.GetExtension(originalName);
            string baseName = Path.GetFileNameWithoutExtension(originalName);
            return baseName + "-after-cleanup" + extension;
        }

        /// <summary>
        /// Returns the last maximumBytes bytes of the range, with both offsets clamped to the
        /// current stream length. Example: start 100, end 1000, maximum 300 seeks to 700 and reads
        /// 300 bytes. The share flags let it open files another process is still writing. A cut
        /// that starts mid-character is decoded with replacement characters rather than an
        /// exception.
        /// </summary>
        private static string ReadTailFromRange(string path, long startOffset, long endOffset, int maximumBytes)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long safeEnd = Math.Max(0, Math.Min(endOffset, stream.Length));
                long safeStart = Math.Max(0, Math.Min(startOffset, safeEnd));
                long available = safeEnd - safeStart;
                long count = Math.Min(available, maximumBytes);
                long seek = safeEnd - count;
                stream.Seek(seek, SeekOrigin.Begin);
                byte[] buffer = new byte[(int)count];
                int read = 0;
                // Read may return fewer bytes than requested, so it loops; if the stream ends
                // early, only the bytes actually read are decoded.
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return new UTF8Encoding(false, false).GetString(buffer, 0, read);
            }
        }

        /// <summary>
        /// Copies the clamped byte range in 80 KiB chunks into a newly created destination, and
        /// stops early if the source ends before the range does.
        /// </summary>
        private static void CopySharedFileRange(string source, string destination, long startOffset, long endOffset)
        {
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                long safeEnd = Math.Max(0, Math.Min(endOffset, input.Length));
                long safeStart = Math.Max(0, Math.Min(startOffset, safeEnd));
                input.Seek(safeStart, SeekOrigin.Begin);
                long remaining = safeEnd - safeStart;
                byte[] buffer = new byte[81920];
                while (remaining > 0)
                {
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read <= 0) break;
                    output.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
        }

        internal static string StripLogNoise(string text)
        {
            // A null input returns an empty string; an empty input is returned as is.
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }
            // Replace source coordinates, health markers and timeout-setting
            // dumps so they are never taken as analysis evidence.
            text = LogSourceLocation.Replace(text, "[src]");
            text = LogHealthTag.Replace(text, "[health]");
            return LogTimeoutSetting.Replace(text, "setting");
        }

        /// <summary>
        /// A line counts only when the rule's pattern matches it and it is not a debug-level line.
        /// For error-only rules it must also not be a quiet-level line, and it must not match the
        /// rule's exclusion pattern.
        /// </summary>
        internal static bool RuleHitsLine(LogRule rule, string line)
        {
            if (string.IsNullOrEmpty(line) || !rule.Pattern.IsMatch(line))
            {
                return false;
            }
            if (LogDebugLevel.IsMatch(line))
            {
                return false;
            }
            if (rule.ErrorLevelOnly && LogQuietLevel.IsMatch(line))
            {
                return false;
            }
            if (rule.Exclude != null && rule.Exclude.IsMatch(line))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the number of finding rows added, counting registration rows, the service row
        /// and rule rows together.
        /// </summary>
        private int FindLogSignals(string text)
        {
            text = StripLogNoise(text);
            List<LogRule> rules = BuildLogRules();
            int findings = 0;
            // The service issue is detected once on the whole cleaned text, before any rule runs.
            bool internalServiceIssue = InternalServiceIssuePattern.IsMatch(text);
            // When the user skipped DNS, the DNS rules are removed entirely, so dnsSignal below is
            // also false.
            if (UnifiedDns.SkipByUser)
            {
                rules.RemoveAll(rule => rule.Code == "dns");
            }
            // This is used only for the technical correlation note when a service issue hides DNS
            // rows.
            bool dnsSignal = rules.Any(rule => rule.Code == "dns" && rule.Pattern.IsMatch(text));
            // A missing registration result falls back to a new RegistrationScan.
            RegistrationScan reg = run.Registration ?? new RegistrationScan();
            bool rejected = reg.Rejected;
            findings += AddRegistrationFindings(reg);
            if (internalServiceIssue)
            {
                string source = run.FreshLogScan
                    ? "در رخدادهای جدید پس از پاک\u200Cسازی"
                    : "در لاگ\u200Cهای بازه انتخاب\u200Cشده";
                if (rejected)
                {
                    // The rejection is the cause; a service restart cannot
                    // change the server's decision, so no service action is offered.
                    Add(DiagnosticLevel.Info, "قطع سرویس در گذشته", source + " نشانهٔ قطع سرویس درسان\u200Cدسک دیده شد.", "علت اصلی ردیف «شناسه روی سرور پذیرفته نمی\u200Cشود» است؛ توقف و اجرای دوبارهٔ سرویس آن را حل نمی\u200Cکند.", 78);
                }
                else if (ServiceRunningNow == true)
                {
                    Add(DiagnosticLevel.Info, "قطع سرویس در گذشته", source + " نشانهٔ قطع سرویس درسان\u200Cدسک دیده شد، ولی سرویس ویندوز الان در حال اجراست.", "اقدامی لازم نیست. اگر اتصال باز هم قطع شد، در پنجره اصلی درسان\u200Cدسک «اجرای سرویس» را بزنید.", 78);
                }
                else
                {
                    // This branch is reached when ServiceRunningNow is false or null, so an
                    // unknown service state is reported as an error with the repair action.
                    Add(DiagnosticLevel.Error, "سرویس درسان\u200Cدسک اجرا نیست یا در دسترس نیست", source + " نشانه\u200Cای دیده شد که سرویس داخلی درسان\u200Cدسک اجرا نشده یا برنامه به آن دسترسی ندارد.", "در پنجره اصلی درسان\u200Cدسک روی گزینه «اجرای سرویس» بزنید. چند ثانیه صبر کنید تا سرویس فعال شود. اگر سرویس فعال نشد، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.", 78, "", "مشاهده تصویر محل گزینه «اجرای سرویس»", true, DiagnosticActionKind.RepairService, "راه\u200Cاندازی و ترمیم سرویس");
                }
                // The service signal adds exactly one finding, whichever of the three rows was
                // shown.
                findings++;
                if (dnsSignal)
                {
                    AddTechnical("همبستگی خطاهای لاگ", "InternalServiceIssue=True; DNS signal treated as secondary and hidden");
                }
            }
            // Split the cleaned text once; every rule then walks its lines.
            string[] lines = null;
            foreach (LogRule rule in rules)
            {
                // DNS rows are skipped whenever a service issue was found, since that issue
                // already explains them.
                if (internalServiceIssue && rule.Code == "dns") continue;
                // The whole-text match is a quick filter. Lines are split only on the first rule
                // that matches, and splitting on '\n' leaves any '\r' at line ends.
                if (!rule.Pattern.IsMatch(text)) continue;
                if (lines == null) lines = text.Split('\n');
                CountRuleHits(rule, lines, out int hits, out DateTime? newest);
                // A rule whose pattern matched the text but produced no counted hits adds no row.
                if (hits == 0) continue;
                // && binds tighter than ||. A hit with no timestamp is always recent; otherwise
                // the newest hit must fall within RecentLogWindow, and there must be two or more
                // hits or a newest hit within 30 minutes. A single hit 45 minutes old gets the
                // past-tense title and Info level.
                bool recent = !newest.HasValue || DateTime.Now - newest.Value <= RecentLogWindow
                    && (hits >= 2 || DateTime.Now - newest.Value <= TimeSpan.FromMinutes(30));
                string detail = DescribeHits(hits, newest);
                if (rejected && RejectionHides(rule.Code))
                {
                    // Once the server has rejected the ID, this signal is a
                    // consequence of it; say so instead of accusing the network.
                    Add(DiagnosticLevel.Info, rule.Title + " (پیامد ردشدن شناسه)", rule.Finding + detail, "در این حالت تغییر اینترنت یا شبکه و اجرای دوبارهٔ سرویس کمکی نمی\u200Cکند؛ ردیف «شناسه روی سرور پذیرفته نمی\u200Cشود» را ببینید.", 78);
                    findings++;
                    // These rows count toward the same limit of 8 findings.
                    if (findings >= 8) break;
                    continue;
                }
                // Recent hits become warnings with the plain title; older ones become Info with a
                // past-tense suffix. The rule's own action is attached either way.
                Add(recent ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
                    recent ? rule.Title : rule.Title + " (در گذشته)",
                    rule.Finding + detail, rule.Solution, 78, null, null, false, rule.ActionKind, rule.ActionLabel);
                findings++;
                // The check comes after the increment, so if earlier rows already reached 8, the
                // first matching rule still adds one row before the loop stops.
                if (findings >= 8) break;
            }
            return findings;
        }

        // After an ID rejection these rows only restate its consequences
        // and would point at the network instead of the ID.
        internal static bool RejectionHides(string code)
        {
            // The comparison is exact and case-sensitive; every other code, including dns, is
            // shown normally after a rejection.
            return code == "timeout" || code == "rendezvous" || code == "connection-refused" || code == "connection-reset";
        }

        #endregion
    }
}
