using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaVia
{
    internal static partial class MilelixWrongCard
    {
        // The logs of the last day are read; after a restart the service log is watched this long.
        internal static readonly TimeSpan Window = TimeSpan.FromHours(24);
        internal const int VerifySeconds = 40;
        private const int MaxServers = 3;

        // The lines are taken in time order (user and service logs are read one after the other);
        // a success clears the counts, so they hold the failures since the last success.
        internal static WrongCardEvidence Evidence(IEnumerable<string> lines)
        {
            WrongCardEvidence e = new WrongCardEvidence();
            // Lines without a readable time are dropped. OrderBy is stable, so lines with the same
            // time keep the user-then-service order.
            var timed = (lines ?? new string[0]).Select(l => new { Line = l, When = LineTime(l) }).Where(x => x.When.HasValue).OrderBy(x => x.When.Value);
            foreach (var x in timed)
            {
                if (Success.IsMatch(x.Line))
                {
                    // Only the counts are reset. Servers and LastFailure keep what earlier lines
                    // added.
                    e.LastSuccess = x.When; e.AddressErrors = e.ConnectFailures = e.FastConnectFailures = 0;
                    continue;
                }
                // A single line can count both as an address error and as a connect failure.
                bool fast, address = IsAddressError(x.Line), failure = IsConnectFailure(x.Line, out fast);
                if (!address && !failure) continue;
                if (address) { e.AddressErrors++; e.LastAddressError = x.When; }
                if (failure) { e.ConnectFailures++; if (fast) e.FastConnectFailures++; }
                e.LastFailure = x.When;
                string server = ServerOf(x.Line);
                // Servers are kept distinct, in first-seen order.
                if (server != null && !e.Servers.Contains(server)) e.Servers.Add(server);
            }
            return e;
        }

        // What the logs and the card check say, and whether the servers answer on the default
        // route. Null text means nothing was found.
        private static string Assess(IWrongCardOps ops, out WrongCardState state, out CardCheck check)
        {
            DateTime since = ops.Now - Window;
            // A null result from either log source counts as no lines.
            List<string> lines = (ops.LogLines(since) ?? new List<string>()).Concat(ops.ServiceLogLines(since) ?? new List<string>()).ToList();
            WrongCardEvidence e = Evidence(lines);
            check = MilelixCardSelection.Evaluate(ops.Adapters(), ops.AppVersion(), lines);
            foreach (CardAdapter a in check.Adapters) ops.Log("Adapter: " + MilelixCardSelection.Describe(a, ReferenceEquals(a, check.Chosen)));
            ops.Log(MilelixCardSelection.Summary(check));
            ops.Log("Wrong card evidence: addressErrors=" + e.AddressErrors + "; failures=" + e.ConnectFailures + "; fast=" + e.FastConnectFailures
                + "; lastFailure=" + e.LastFailure + "; lastSuccess=" + e.LastSuccess + "; servers=" + string.Join(",", e.Servers.ToArray()));
            state = WrongCardState.NotFound;
            // With neither log evidence nor a card check that applies, the state is NotFound and
            // the text is null.
            if (!e.Present && !check.Applies) return null;
            state = WrongCardState.Unrelated;
            if (!check.Applies && check.Gate == CardVersionGate.NotAffected)
                return "خطای اتصال سرویس در گزارش هست، ولی نسخهٔ " + check.Version + " انتخاب کارت شبکهٔ آسیب‌دیده را ندارد؛ علت چیز دیگری است.";
            // When the logs name no server, the built-in list is tried instead.
            List<string> servers = e.Servers.Count > 0 ? e.Servers : MilelixServerReach.BuiltIn.Select(MilelixNetworkSettings.Service).ToList();
            // At most three servers are tried, stopping at the first that answers. If none
            // answers, the default route is failing too, so the card choice is not blamed.
            string reached = servers.Take(MaxServers).FirstOrDefault(ops.TcpReachable);
            if (reached == null)
                return "سرویس به سرور وصل نمی‌شود، ولی سرورها از مسیر معمول ویندوز هم وصل نشدند؛ مشکل از انتخاب کارت شبکه نیست (اینترنت یا مسیر را بررسی کنید).";
            ops.Log("Wrong card: " + reached + " answers on the default route");
            state = WrongCardState.Failed;
            return "سرویس درسان‌دسک با گزینهٔ «اینترنت مستقیم» از کارت شبکهٔ " + (check.Chosen == null ? "نادرست" : "«" + check.Chosen.Name + "»")
                + " به سرور وصل می‌شود و شکست می‌خورد" + (e.AddressErrors > 0 ? " (نشانی آن کارت معتبر نیست)" : "")
                + "، در حالی که " + reached + " از مسیر معمول ویندوز وصل می‌شود.";
        }

        // Only an explicit N turns the option off.
        private static bool Off(string value) { return string.Equals((value ?? "").Trim(), "N", StringComparison.OrdinalIgnoreCase); }

        internal static string Detect(IWrongCardOps ops)
        {
            WrongCardState state; CardCheck check;
            string text = Assess(ops, out state, out check);
            // Only the Failed state counts as a detection. Every other finding returns null.
            return state == WrongCardState.Failed ? text : null;
        }

        // Turns the app's direct-internet option off in every copy that has it on, with a backup,
        // restarts the service and watches its log for a registration.
        internal static WrongCardOutcome Run(IWrongCardOps ops)
        {
            WrongCardOutcome outcome = new WrongCardOutcome();
            CardCheck check;
            string finding = Assess(ops, out outcome.State, out check);
            if (outcome.State != WrongCardState.Failed)
            {
                outcome.Message = finding ?? "نشانه‌ای از اتصال سرویس از کارت شبکهٔ نادرست در گزارش‌ها دیده نشد.";
                return outcome;
            }
            if (!ops.Administrator)
            {
                outcome.Message = finding + " برای خاموش کردن «اینترنت مستقیم» ابزار را با دسترسی مدیر اجرا کنید.";
                return outcome;
            }
            // The key is read once and used for every config location.
            byte[] key = ops.Key();
            List<KeyValuePair<AppConfigLocation, byte[]>> edits = new List<KeyValuePair<AppConfigLocation, byte[]>>();
            int readable = 0;
            foreach (AppConfigLocation location in ops.Locations() ?? new List<AppConfigLocation>())
            {
                try
                {
                    bool encrypted, changed;
                    string text = MilelixAppConfig.Decode(ops.Read(location.Path), key, out encrypted);
                    readable++;
                    string value = MilelixAppConfig.GetOption(text, UnifiedDirect.AppOption);
                    // A copy that is already off counts as readable but gets no edit.
                    if (Off(value)) continue;
                    byte[] bytes = MilelixAppConfig.Encode(MilelixAppConfig.SetOption(text, UnifiedDirect.AppOption, "N", out changed), encrypted, key);
                    // The new bytes are decoded again before anything is written. A mismatch
                    // throws, that copy is logged and skipped, and the other copies continue.
                    if (!Off(MilelixAppConfig.GetOption(MilelixAppConfig.Decode(bytes, key, out encrypted), UnifiedDirect.AppOption)))
                        throw new System.IO.InvalidDataException("بررسی فایل پیش از نوشتن ناموفق بود.");
                    edits.Add(new KeyValuePair<AppConfigLocation, byte[]>(location, bytes));
                }
                catch (Exception ex) { ops.Log("Config " + location.Path + ": " + ex.GetBaseException().Message); }
            }
            if (edits.Count == 0)
            {
                // With no edits, any readable copy means every copy was already off (Unrelated).
                // With none readable, the state stays Failed and the message asks for a manual
                // change.
                outcome.State = readable > 0 ? WrongCardState.Unrelated : WrongCardState.Failed;
                outcome.Message = readable > 0 ? "گزینهٔ «اینترنت مستقیم» از قبل خاموش است؛ اتصال سرویس از کارت شبکه‌ای که برنامه برمی‌گزیند نیست."
                    : finding + " فایل تنظیمات درسان‌دسک خوانده نشد؛ «اینترنت مستقیم» را در تنظیمات شبکهٔ برنامه خاموش کنید.";
                return outcome;
            }
            // The backup comes before the service is stopped. If it fails, nothing has been
            // written.
            try { outcome.BackupFolder = ops.Backup(edits.Select(x => x.Key).ToList()); }
            catch (Exception ex) { outcome.Message = finding + " پشتیبان تنظیمات ساخته نشد: " + ex.GetBaseException().Message; return outcome; }
            DateTime restart;
            try
            {
                ops.StopService();
                try
                {
                    foreach (KeyValuePair<AppConfigLocation, byte[]> edit in edits)
                    {
                        ops.Write(edit.Key.Path, edit.Value);
                        outcome.Edited = true;
                        outcome.EditedFiles.Add(edit.Key.Path);
                        ops.Log("Wrong card: direct-internet=N written to " + edit.Key.Path);
                    }
                }
                finally
                {
                    // The time is taken before StartService, so the new run's log lines fall at or
                    // after it. The finally block restarts the service even if a write throws.
                    restart = ops.Now;
                    ops.StartService();
                    outcome.Restarted = true;
                }
            }
            catch (Exception ex)
            {
                outcome.Message = finding + " اصلاح کامل نشد: " + ex.GetBaseException().Message + (outcome.BackupFolder == null ? "" : " (پشتیبان: " + outcome.BackupFolder + ")");
                return outcome;
            }
            // Polls the service log up to 40 times, one second apart. A registration means Fixed.
            // New failure evidence ends the wait early as Unverified.
            for (int i = 0; i < VerifySeconds; i++)
            {
                ops.Wait(1000);
                List<string> after = ops.ServiceLogLines(restart) ?? new List<string>();
                if (after.Any(l => Success.IsMatch(l)))
                {
                    outcome.State = WrongCardState.Fixed;
                    outcome.Message = "«اینترنت مستقیم» خاموش شد و سرویس پس از اجرای دوباره در سرور ثبت شد.";
                    return outcome;
                }
                if (Evidence(after).Present) break;
            }
            outcome.State = WrongCardState.Unverified;
            outcome.Message = "«اینترنت مستقیم» خاموش و سرویس دوباره اجرا شد، ولی ثبت سرویس در سرور هنوز در گزارش دیده نشد.";
            return outcome;
        }
    }
}
