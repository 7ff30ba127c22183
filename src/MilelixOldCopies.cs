/*
 * Finds the installed copies of the app, keeps the newest one and turns off older copies that
 * would still run beside it. Fix drives the whole flow: it gathers candidates through IOldCopyOps
 * and classifies them with Plan. It stops with a report if the tool lacks admin rights or the
 * settings backup fails. Otherwise it removes each old copy's services, autoruns, processes and
 * MSI install. Each result lands in the done, failed or leftBehind list, and those lists are
 * folded into one state and message at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace PrilaVia {
    /// <summary>
    /// دو نسخهٔ درسان‌دسک روی یک رایانه. هر دو نسخه با یک شناسه به سرور وصل می‌شوند و
    /// سرور اتصال را به خاطر نسخهٔ قدیمی رد می‌کند؛ پس نسخهٔ قدیمی خاموش و از کار
    /// انداخته می‌شود.
    /// </summary>
    internal static class MilelixOldCopies {
        internal const string Stage = "دو نسخهٔ درسان‌دسک روی یک رایانه";

        internal static string NormalizeFolder(string folder) {
            return UnifiedLeftovers.NormalizeFolder(folder);
        }

        /// <summary>
        /// Returns null when the text yields no version string or the parsed string throws, so Plan
        /// drops that candidate instead of failing the whole comparison.
        /// </summary>
        internal static Version ParseVersion(string text) {
            string v = UnifiedInstalled.ParseVersionText(text);
            if (v == null) {
                return null;
            }
            try {
                return UnifiedUpdate.ParseVersion(v);
            } catch (Exception) {
                // نسخهٔ ناخوانا نباید سنجش نسخه‌ها را بیندازد.
                return null;
            }
        }

        /// <summary>نسخهٔ جدید و نسخه‌های قدیمی‌تر آن. نسخهٔ قدیمی نسخه‌ای است که از جدید قدیمی‌تر است و در پوشهٔ جدید هم نیست.</summary>
        internal static CopyPlan Plan(IEnumerable<CopyCandidate> candidates) {
            // Candidates without an exe path or a readable version are ignored for both choosing
            // the newest copy and classifying old ones.
            CopyPlan plan = new CopyPlan();
            List<CopyCandidate> good = (candidates ?? new CopyCandidate[0])
                .Where(c => !string.IsNullOrEmpty(c.Exe) && ParseVersion(c.Version) != null)
                .ToList();
            // The newest copy must have at least one entry or service. Ties on version go to the
            // copy with more services, then more entries. For example, two 2.1 copies with one and
            // zero services resolve to the one with a service.
            plan.Newest = good
                .Where(c => c.Entries.Count > 0 || c.Services.Count > 0)
                .OrderByDescending(c => ParseVersion(c.Version))
                .ThenByDescending(c => c.Services.Count)
                .ThenByDescending(c => c.Entries.Count)
                .FirstOrDefault();
            // With fewer than two usable candidates there is nothing to compare, so Newest may be
            // set while Old and Idle stay empty.
            if (plan.Newest == null || good.Count < 2) {
                return plan;
            }
            Version best = ParseVersion(plan.Newest.Version);
            string newestKey = NormalizeFolder(plan.Newest.Folder);
            foreach (CopyCandidate c in good) {
                // A copy in the same normalized folder as the newest is treated as the same
                // install, not as an old copy.
                if (c == plan.Newest || NormalizeFolder(c.Folder) == newestKey) {
                    continue;
                }
                Version v = ParseVersion(c.Version);
                // Copies at the same or a higher version than the newest are never touched.
                if (v >= best) {
                    continue;
                }
                // Only copies that are active or have an MSI product code count as Old. The rest
                // go to Idle: for example, an inactive 1.9 copy without an MSI code beside 2.1 is
                // Idle, so Fix reports Healthy and only mentions its folder.
                if (c.Active || c.MsiCode != null) {
                    plan.Old.Add(c);
                } else {
                    plan.Idle.Add(c);
                }
            }
            return plan;
        }

        /// <summary>گزارش نسخهٔ قدیمی کنار نسخهٔ جدید.</summary>
        internal static string Detect(CopyPlan plan) {
            // Returns null when nothing needs doing; Fix only calls it after confirming Old is
            // non-empty.
            if (plan.Newest == null || plan.Old.Count == 0) {
                return null;
            }
            return "روی این رایانه کنار درسان‌دسک " + plan.Newest.Version + " (" + plan.Newest.Folder
                + ") یک درسان‌دسک قدیمی‌تر هم هست: " + string.Join("؛ ", plan.Old.Select(c => c.Describe()).ToArray())
                + ". هر دو با یک شناسه به سرور وصل می‌شوند؛ هر بار نسخهٔ قدیمی ثبت شود، سرور اتصال "
                + "دیگران را با پیام «نسخهٔ دستگاه مقابل قدیمی است» رد می‌کند.";
        }

        /// <summary>خاموش کردن و حذف نسخهٔ قدیمی و نگه داشتن نسخهٔ جدید.</summary>
        internal static ExtraOutcome Fix(IOldCopyOps ops) {
            ExtraOutcome outcome = new ExtraOutcome();
            CopyPlan plan = Plan(ops.Gather());
            foreach (CopyCandidate c in plan.Old.Concat(plan.Idle)) {
                ops.Log("Old copy: " + c.Exe + " " + c.Version + " active=" + c.Active + " msi=" + (c.MsiCode ?? "-"));
            }
            if (plan.Newest != null) {
                ops.Log("Newest copy kept: " + plan.Newest.Exe + " " + plan.Newest.Version);
            }
            if (plan.Old.Count == 0) {
                outcome.State = ExtraState.Healthy;
                outcome.Message = plan.Idle.Count == 0
                    ? "فقط یک درسان‌دسک روی این رایانه نصب است."
                    : "فقط یک درسان‌دسک فعال است؛ فایل‌های بی‌استفادهٔ نسخهٔ قدیمی در "
                      + string.Join("، ", plan.Idle.Select(c => c.Folder).ToArray()) + " مانده است و اجرا نمی‌شود.";
                return outcome;
            }
            string report = Detect(plan);
            // Without admin rights nothing is changed; the report is returned with a request to
            // rerun elevated.
            if (!ops.Administrator) {
                outcome.State = ExtraState.Attention;
                outcome.Message = report + " برای خاموش و حذف کردن نسخهٔ قدیمی، ابزار را با دسترسی مدیر اجرا کنید.";
                return outcome;
            }
            string backup;
            try {
                // The backup is made before any change, and a failure aborts with nothing altered.
                // Its result is passed to the MSI uninstall and shown in the final message.
                backup = ops.Backup(plan);
            } catch (Exception e) {
                outcome.State = ExtraState.Attention;
                outcome.Message = report + " پشتیبان تنظیمات ساخته نشد و چیزی تغییر نکرد: "
                                  + e.GetBaseException().Message;
                return outcome;
            }
            List<string> done = new List<string>();
            List<string> failed = new List<string>();
            List<string> leftBehind = new List<string>();
            // If the newest copy has no service, the first old service is moved to the newest exe
            // and restarted, and the flag flips. Later old services are then stopped and disabled:
            // with old services A and B, A is repointed and B disabled.
            bool newestHasService = plan.Newest.Services.Count > 0;
            foreach (CopyCandidate old in plan.Old) {
                foreach (ServiceRef service in old.Services) {
                    try {
                        if (newestHasService) {
                            ops.StopService(service.Name);
                            ops.DisableService(service.Name);
                            done.Add("سرویس «" + service.Name + "» نسخهٔ قدیمی متوقف و غیرفعال شد");
                        } else {
                            ops.StopService(service.Name);
                            ops.RepointService(service.Name, plan.Newest.Exe);
                            ops.StartService(service.Name);
                            newestHasService = true;
                            done.Add("سرویس «" + service.Name + "» از نسخهٔ قدیمی به نسخهٔ "
                                     + plan.Newest.Version + " منتقل و دوباره اجرا شد");
                        }
                    } catch (Exception e) {
                        failed.Add("سرویس «" + service.Name + "»: " + e.GetBaseException().Message);
                        // If stopping or repointing throws while the newest copy has no service
                        // yet, the service is started again so the machine is not left with no
                        // running service; an old service beside the newest copy's stays stopped.
                        // A failure here is swallowed because the error is already recorded.
                        if (!newestHasService) try {
                            ops.StartService(service.Name);
                        } catch (Exception) {
                            // اجرای دوبارهٔ سرویس پس از شکست فقط یک تلاش است.
                        }
                    }
                }
                foreach (RunRef run in old.RunValues) {
                    try {
                        ops.DeleteRun(run);
                        done.Add("اجرای خودکار نسخهٔ قدیمی («" + run.Name + "») برداشته شد");
                    } catch (Exception e) {
                        failed.Add("اجرای خودکار «" + run.Name + "»: " + e.GetBaseException().Message);
                    }
                }
                int killed = 0;
                // A failed kill is only logged, not counted as a failure; the process step is
                // reported once if any kill succeeded.
                foreach (int pid in old.Pids) {
                    try {
                        ops.Kill(pid, old.Exe);
                        killed++;
                    } catch (Exception e) {
                        ops.Log("Kill " + pid + ": " + e.Message);
                    }
                }
                if (killed > 0) {
                    done.Add("برنامهٔ در حال اجرای نسخهٔ قدیمی بسته شد");
                }
                if (old.MsiCode != null) {
                    // Stays -1 when UninstallMsi throws, which lands in the failed list.
                    int code = -1;
                    try {
                        code = ops.UninstallMsi(old.MsiCode, backup);
                    } catch (Exception e) {
                        ops.Log("MSI uninstall " + old.MsiCode + ": " + e.Message);
                    }
                    // Besides 0, the Windows Installer codes 3010 (success, restart needed), 1605
                    // (product not installed) and 1614 (product uninstalled) all count as removed.
                    if (code == 0 || code == 3010 || code == 1605 || code == 1614) {
                        done.Add("نسخهٔ قدیمی " + (old.Version ?? "") + " بی‌صدا حذف شد");
                    } else {
                        failed.Add("حذف بی‌صدای نسخهٔ قدیمی انجام نشد (کد " + code.ToString(CultureInfo.InvariantCulture) + ")");
                    }
                } else {
                    // An old copy without an MSI code keeps its files; only its services, autoruns
                    // and processes were dealt with.
                    leftBehind.Add(old.Folder);
                }
            }
            // Checks that removing old copies did not also remove the newest exe, for example
            // through a shared uninstall.
            if (!ops.Exists(plan.Newest.Exe)) {
                failed.Add("فایل نسخهٔ " + plan.Newest.Version + " پس از این مرحله پیدا نشد؛ «دریافت و نصب نسخه جدید» را بزنید");
            }
            string message = "نسخهٔ قدیمی دوم درسان‌دسک ("
                + string.Join("؛ ", plan.Old.Select(c => (c.Version ?? "") + " در " + c.Folder).ToArray())
                + ") خاموش شد: " + string.Join("؛ ", done.ToArray())
                + ". نسخهٔ " + plan.Newest.Version + " با همان شناسه و تنظیمات حفظ شد (پشتیبان: "
                + backup + ").";
            if (leftBehind.Count > 0) {
                message += " فایل‌های نسخهٔ قدیمی در " + string.Join("، ", leftBehind.ToArray())
                           + " مانده و دیگر اجرا نمی‌شود؛ اگر در «Settings > Apps» هست، آن را با نسخهٔ کمتر حذف کنید.";
            }
            if (failed.Count > 0) {
                message += " این موارد انجام نشد: " + string.Join("؛ ", failed.ToArray()) + ".";
            }
            // Fixed needs at least one step done and none failed; any failure, or no progress at
            // all, gives Attention.
            outcome.State = done.Count > 0 && failed.Count == 0 ? ExtraState.Fixed : ExtraState.Attention;
            // When nothing succeeded, the summary of kept settings is dropped and the message is
            // just the report plus the failures.
            if (done.Count == 0) {
                message = report + " خاموش کردن آن انجام نشد: " + string.Join("؛ ", failed.ToArray()) + ".";
            }
            outcome.Message = message;
            return outcome;
        }
    }
}
