using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        // The steps below read this PC (its registry, cards, services and clock). With logs from a
        // foreign folder they would describe another machine than the logs do, so they are skipped
        // then, like the other live-machine steps; only the peer versions come from the logs.
        private bool ForeignLogs { get { return !string.IsNullOrWhiteSpace(overrideLogFolder); } }

        // A Windows Installer registration of the app whose files are gone: the update flow
        // clears it before it installs again.
        private void TestBrokenInstall()
        {
            if (ForeignLogs) return;
            List<MilelixInstallationInfo> broken = FindInstalledApplications(null)
                .Where(info => MilelixMsiRegistration.Eligible(info) && MilelixMsiRegistration.FilesGone(info, MilelixMsiRegistration.FolderHasApp))
                .ToList();
            foreach (MilelixInstallationInfo info in broken)
                AddTechnical("ثبت نصب بدون فایل", info.DisplayText + "; Key=" + info.RegistryKeyName + "; Location=" + SafePath(info.InstallLocation ?? ""));
            if (broken.Count == 0) return;
            Add(DiagnosticLevel.Warning, BrokenInstallStage,
                "ویندوز درسان‌دسک " + string.Join("، ", broken.Select(info => info.DisplayText).Distinct().ToArray()) + " را نصب‌شده می‌داند، اما فایل‌های برنامه در پوشهٔ نصب نیست. نصب یا به‌روزرسانی تازه روی این ثبتِ ناقص گیر می‌کند.",
                MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + " را بزنید: ثبت ناقص پیش از نصب پاک می‌شود و درسان‌دسک دوباره نصب می‌شود. شناسه و تنظیمات حفظ می‌شوند.", 14);
        }

        // A manual MAC address on the card the app derives its ID from: a Windows cloned from
        // this one keeps the card's address and so the same ID.
        private void TestCloneMac()
        {
            if (ForeignLogs || Path.DirectorySeparatorChar != '\\') return;
            CloneMacState state = MilelixCloneMac.Assess(new NativeCloneMacOps(t => AddTechnical("شناسهٔ کارت شبکه", SafePath(t))));
            if (state.Override != null)
                Add(DiagnosticLevel.Warning, MilelixCloneMac.Stage,
                    "روی کارت شبکهٔ «" + state.Card.Name + "» آدرس دستی " + state.Card.MacText + " تنظیم شده است. شناسهٔ درسان‌دسک (" + state.Id + ") از همین آدرس ساخته می‌شود، پس ویندوزی که از این رایانه کلون شده همین شناسه را دارد و سرور دو دستگاه را یکی می‌بیند.",
                    MilelixButtonNumbers.Ref(MilelixButtonId.ResetId) + " را بزنید: آدرس دستی کارت برداشته می‌شود (با پشتیبان) و درسان‌دسک شناسهٔ تازه می‌گیرد.", 13);
            else if (MilelixCloneMac.VirtualText(state.VmModel))
                Add(DiagnosticLevel.Info, MilelixCloneMac.VmStage,
                    "این رایانه مجازی است (" + state.VmModel + "). شناسهٔ درسان‌دسک از آدرس کارت شبکه (" + (state.Card == null ? "-" : state.Card.MacText) + ") ساخته می‌شود.",
                    "اگر این ماشین مجازی را کپی یا کلون می‌کنید، برای هر کپی آدرس کارت شبکهٔ تازه بسازید تا شناسه‌ها تکراری نشوند.", 13);
        }

        private void TestOldCopies()
        {
            if (ForeignLogs) return;
            string found = MilelixOldCopies.Detect(MilelixOldCopies.Plan(new NativeOldCopyOps(t => AddTechnical("نسخه‌های درسان‌دسک", SafePath(t))).Gather()));
            if (found == null) return;
            Add(DiagnosticLevel.Warning, MilelixOldCopies.Stage, SafePath(found),
                "ابزار یکپارچه نسخهٔ قدیمی را خاموش و از کار می‌اندازد و نسخهٔ جدید را نگه می‌دارد (با پشتیبان). اگر آن را اجرا نمی‌کنید، نسخهٔ قدیمی را از «برنامه‌های نصب‌شده» ویندوز حذف کنید.", 13);
        }

        private void TestEchoOption()
        {
            if (ForeignLogs) return;
            DiagnosticLevel level;
            string text = MilelixEchoOption.Detect(new NativeEchoOps(t => AddTechnical("کاهش پژواک صدا", SafePath(t))), out level);
            if (text == null) return;
            Add(level, MilelixEchoOption.Stage, text,
                level == DiagnosticLevel.Ok ? "اقدامی لازم نیست." : "ابزار یکپارچه این گزینه را خاموش می‌کند؛ یا در پنجرهٔ تماس درسان‌دسک دکمهٔ «کاهش پژواک» را خاموش کنید.", 47);
        }

        // The app's servers one by one; for an address that fails while others work, where the
        // block sits. The evidence goes to its own file in the report folder.
        private void TestServerReach()
        {
            if (ForeignLogs || Path.DirectorySeparatorChar != '\\') return;
            Report(57, "در حال بررسی دسترسی به سرورهای درسان‌دسک...");
            ReachSnapshot snap = NativeServerReach.Snapshot(true, t => AddTechnical("دسترسی به سرور", SafePath(t)));
            var evidence = new StringBuilder();
            foreach (string note in snap.Notes) evidence.AppendLine(note);
            evidence.AppendLine(MilelixServerReach.ProbeText(snap.Probes));
            foreach (ReachProbe probe in snap.Probes) evidence.AppendLine(probe.Detail);
            foreach (ReachFacts f in snap.Failing.Where(x => x.Trace != null)) evidence.AppendLine(f.Trace.Raw);
            if (snap.RouteOutput.Length > 0) evidence.AppendLine(snap.RouteOutput);
            evidence.AppendLine("Ms=" + snap.Ms.ToString(CultureInfo.InvariantCulture) + "; Budget=" + MilelixServerReach.EvidenceBudgetMs.ToString(CultureInfo.InvariantCulture));
            try { File.WriteAllText(Path.Combine(run.RunFolder, ReachEvidenceFile), SafePath(evidence.ToString()), new UTF8Encoding(false)); }
            catch (Exception ex) { AddTechnical("ذخیرهٔ شواهد دسترسی به سرور", ex.Message); }
            if (snap.Probes.Count == 0) return;
            if (snap.Failing.Count == 0)
            {
                if (snap.Probes.Any(p => p.Ok))
                    Add(DiagnosticLevel.Ok, MilelixServerReach.HealthyStage, "همهٔ سرورهای بررسی‌شده از این رایانه در دسترس‌اند: " + MilelixServerReach.ProbeText(snap.Probes), "اقدامی لازم نیست.", 57);
                return;
            }
            foreach (ReachFacts f in snap.Failing)
            {
                ReachVerdict v = MilelixServerReach.Decide(f);
                // A block on this PC or its own router can be lifted here; beyond it the network has to.
                DiagnosticLevel level = v.Place == BlockPlace.ThisPc || v.Place == BlockPlace.LocalRouter ? DiagnosticLevel.Error : DiagnosticLevel.Warning;
                Add(level, MilelixServerReach.Stage(f.Ip), SafePath(MilelixServerReach.Finding(f, v)), v.Steps, 57);
            }
        }

        // Connections to other devices in the last day that failed because the other side runs
        // an old version.
        private void TestPeerVersions()
        {
            string folder = ResolveLogFolder();
            DateTime now = DateTime.Now;
            IEnumerable<FileInfo> files = AllLogFiles(folder).Where(file => !ForeignLogs || MilelixDataFiles.Inside(file.FullName, folder));
            List<string> lines = MilelixWrongCard.ReadLines(files, now - MilelixPeerVersions.Window, 4194304);
            List<PeerRecord> peers = MilelixPeerVersions.Analyze(lines, now);
            AddTechnical("دستگاه‌های مقصد در ۲۴ ساعت", peers.Count);
            foreach (PeerFinding f in MilelixPeerVersions.Findings(peers).Take(MilelixPeerVersions.MaxFindings))
                Add(f.Warning ? DiagnosticLevel.Warning : DiagnosticLevel.Info, MilelixPeerVersions.Stage + " " + f.Id, f.Text,
                    f.Old ? "مشکل از این رایانه نیست: درسان‌دسکِ دستگاه مقصد باید به‌روز شود." : "اینترنت دستگاه مقصد را بررسی کنید؛ اگر آن دستگاه نسخهٔ قدیمی دارد، درسان‌دسک آن را به‌روز کنید.", 80);
        }

        // Read only: the Windows time service and the measured offset. The repair is a button.
        private void TestSystemTime()
        {
            if (ForeignLogs) return;
            Report(88, "در حال بررسی ساعت سیستم...");
            bool windows = Path.DirectorySeparatorChar == '\\';
            WindowsTimeStatus status = WindowsTimeStatus.Analyze(windows ? RunCommand(Path.Combine(Environment.SystemDirectory, "w32tm.exe"), "/query /status /verbose", 5000) : null);
            ClockMeasurement m = UnifiedFastClock.Measure();
            foreach (string note in m.Notes) AddTechnical("سنجش ساعت", note);
            TimeVerificationResult verification = UnifiedFastClock.ToVerification(m);
            run.ClockVerification = verification;
            AddTechnical("ساعت سیستم", "Measured=" + m.Measured + "; Source=" + m.Source + "; Offset=" + m.OffsetSeconds.ToString("F1", CultureInfo.InvariantCulture) + "; Windows=" + status.State);
            string finding = (verification.Finding + (windows ? " " + status.Finding : "")).Trim();
            if (UnifiedFastClock.Accurate(m) && !status.NeedsRepair)
                Add(DiagnosticLevel.Ok, "ساعت سیستم", finding, status.Guidance(verification), 88);
            else if (status.NeedsRepair || m.Measured)
                Add(DiagnosticLevel.Warning, "ساعت سیستم", finding, status.Guidance(verification), 88, null, null, false, DiagnosticActionKind.RepairTime, "اصلاح ساعت و تنظیم تهران");
            else
                Add(DiagnosticLevel.Info, "ساعت سیستم", finding, status.Guidance(verification), 88);
        }
    }
}
