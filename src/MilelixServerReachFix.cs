using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;

namespace PrilaVia
{
    // Some Milelix server addresses may be unreachable from this computer because of
    // a local firewall rule or a persistent route. This fix disables the blocking
    // firewall rules and deletes persistent routes whose gateway does not answer.
    // Each change is backed up before it is made. Afterwards the same servers are
    // tested again.
    internal static class MilelixServerReachFix
    {
        // Disables the firewall rules that block a server Milelix names. Deletes a
        // persistent route that sends that server to a gateway that does not answer.
        // Then tests that server again. Nothing already working is touched.
        internal static ExtraOutcome Run(Action<string> log, Func<string> backupFolder)
        {
            ReachSnapshot snap = NativeServerReach.Snapshot(false, log);
            ExtraOutcome outcome = new ExtraOutcome();

            List<string> failing = MilelixServerReach.FailingAddresses(snap.Probes);
            // When every probe fails, the internet connection as a whole is the likely cause, so
            // nothing is changed. With zero probes this check does not apply, and the failing-list
            // check below decides.
            if (snap.Probes.Count > 0 && !snap.Probes.Any(p => p.Ok))
            {
                outcome.State = ExtraState.Info;
                outcome.Message = "هیچ\u200Cیک از " + snap.Probes.Count + " سرور درسان از این رایانه وصل نشد؛ اینترنت را بررسی کنید (جزئیات در بخش اتصال شبکهٔ گزارش).";
                return outcome;
            }
            if (failing.Count == 0)
            {
                outcome.State = ExtraState.Healthy;
                outcome.Message = "همهٔ " + snap.Probes.Count(p => p.Ok) + " مقصد سرورهای درسان (شناسه و رله) از این رایانه وصل شد.";
                return outcome;
            }
            List<string> fixedItems = new List<string>();
            List<string> left = new List<string>();

            try
            {
                // Administrator rights are checked only after a failure is found, so a healthy
                // machine never needs elevation.
                MaintenanceSecurity.RequireAdministrator();
            }
            catch (Exception)
            {
                outcome.State = ExtraState.Attention;
                outcome.Message = string.Join("، ", failing.ToArray()) + " از این رایانه در دسترس نیست؛ برای بررسی و اصلاح فایروال و مسیرها ابزار را با دسترسی مدیر اجرا کنید.";
                return outcome;
            }

            // All backups of one run go into one folder. The folder is only created
            // when the first change needs it.
            string backup = null;
            // The backup folder is made on the first call and the same path is reused afterwards.
            // If nothing changes, no folder is created, and backup stays null for the message
            // below.
            Func<string> ensureBackup = () => backup ?? (backup = backupFolder());

            foreach (ReachFirewallRule rule in NativeServerReach.BlockRules(failing, log))
            {
                try
                {
                    // The rule is recorded as enabled before it is disabled. If writing the backup
                    // throws, the rule is left unchanged and is reported in the left list.
                    File.AppendAllText(Path.Combine(ensureBackup(), "FirewallRules.txt"),
                        rule.Name + "\t" + rule.RemoteAddresses + "\t" + (rule.Application ?? "") + "\tenabled=true\r\n", new UTF8Encoding(false));
                    // The rule is disabled. It is not deleted.
                    rule.Handle.GetType().InvokeMember("Enabled", BindingFlags.SetProperty, null, rule.Handle, new object[] { false });
                    fixedItems.Add("قانون مسدودکنندهٔ فایروال «" + rule.Name + "» غیرفعال شد");
                    log("Reach fix: disabled firewall rule " + rule.Name);
                }
                catch (Exception ex)
                {
                    left.Add("قانون فایروال «" + rule.Name + "» تغییر نکرد (احتمالاً سیاست سازمانی): " + ex.GetBaseException().Message);
                }
            }
            // A persistent route that covers a failing address is deleted only when
            // its gateway is not a default gateway and does not answer a ping.
            try
            {
                CommandResult print = DiagnosticEngine.RunCommand(NativeServerReach.System32("route.exe"), "print -4", 8000);
                List<RouteEntry> routes = MilelixServerReach.ParseRoutes(print.Output);
                List<string> gateways = MilelixServerReach.DefaultGateways(routes);
                List<RouteEntry> suspect = routes
                    .Where(r => r.Persistent && r.Mask != "0.0.0.0" && !r.OnLink && failing.Any(ip => MilelixServerReach.Covers(r, ip)))
                    .ToList();
                foreach (RouteEntry route in suspect)
                {
                    // Two pings must both fail, so one lost reply does not get a working route
                    // deleted. A default gateway is never judged dead, whatever the ping says.
                    bool dead = !gateways.Contains(route.Gateway) &&
                        !Answers(route.Gateway) && !Answers(route.Gateway);
                    log("Reach fix: persistent route " + route.Text + " dead=" + dead);
                    if (!dead)
                    {
                        left.Add("مسیر دائمی " + route.Text + " برای این نشانی هست، ولی دروازهٔ آن پاسخ می\u200Cدهد؛ دست نخورد");
                        continue;
                    }
                    // The full route table is written before any delete, so a later delete in this
                    // loop can still be compared against the first state.
                    File.WriteAllText(Path.Combine(ensureBackup(), "route-print-before.txt"), print.Output ?? "", new UTF8Encoding(false));
                    try
                    {
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\PersistentRoutes"))
                        {
                            // Written once, before the first delete, so it still lists the routes
                            // this run removes.
                            if (key != null && !File.Exists(Path.Combine(ensureBackup(), "PersistentRoutes.txt")))
                            {
                                File.WriteAllText(Path.Combine(ensureBackup(), "PersistentRoutes.txt"),
                                    string.Join("\r\n", key.GetValueNames()), new UTF8Encoding(false));
                            }
                        }
                    }
                    catch (Exception) { /* best-effort backup, silent on failure (intentional) */ }
                    // Destination, mask and gateway go straight into the route.exe command line,
                    // so only values that parse as IP addresses are used.
                    if (!IsAddress(route.Destination) || !IsAddress(route.Mask) || !IsAddress(route.Gateway))
                    {
                        left.Add("حذف مسیر " + route.Destination + " ممکن نشد");
                        continue;
                    }
                    CommandResult del = DiagnosticEngine.RunCommand(NativeServerReach.System32("route.exe"),
                        "delete " + route.Destination + " mask " + route.Mask + " " + route.Gateway, 8000);
                    log("Reach fix: route delete exit=" + del.ExitCode + " " + (del.Output ?? "").Trim());
                    if (del.ExitCode == 0)
                    {
                        fixedItems.Add("مسیر دائمی خراب " + route.Destination + "/" + route.Mask + " به دروازهٔ بی\u200Cپاسخ " + route.Gateway + " حذف شد");
                    }
                    else
                    {
                        left.Add("حذف مسیر " + route.Destination + " ممکن نشد");
                    }
                }
            }
            catch (Exception ex)
            {
                log("Reach fix: routes: " + ex.GetBaseException().Message);
            }
            if (fixedItems.Count == 0)
            {
                outcome.State = ExtraState.Info;
                outcome.Message = string.Join("، ", failing.ToArray()) + " از این رایانه در دسترس نیست و قانون فایروال یا مسیر محلیِ خرابی برای آن پیدا نشد" +
                    (left.Count > 0 ? " (" + string.Join("؛ ", left.ToArray()) + ")" : "") + "؛ محل مسدودی در بخش «" + MilelixServerReach.Stage(failing[0]) + "» گزارش آمده است.";
                return outcome;
            }
            // The one-second pause gives the firewall and routing changes time to take effect
            // before the retest.
            System.Threading.Thread.Sleep(1000);
            // Only the endpoints whose probe failed on an address in the failing list are tested
            // again, and the probes that already worked are not repeated.
            List<ReachProbe> after = NativeServerReach.ProbeAll(snap.Endpoints.Where(e => snap.Probes.Any(p => p.Endpoint == e && failing.Contains(p.Ip))).ToList());
            // The fix counts as a success only when every failing address now has at least one
            // working probe. An empty retest counts as a failure.
            bool reach = after.Count > 0 && failing.All(ip => after.Any(p => p.Ip == ip && p.Ok));
            outcome.State = reach ? ExtraState.Fixed : ExtraState.Attention;
            outcome.Message = string.Join("؛ ", fixedItems.ToArray()) +
                (left.Count > 0 ? "؛ " + string.Join("؛ ", left.ToArray()) : "") +
                (reach ? ". اکنون " + string.Join("، ", failing.ToArray()) + " وصل می\u200Cشود." :
                    ". با این حال " + string.Join("، ", failing.ToArray()) + " هنوز وصل نمی\u200Cشود؛ بخش «" + MilelixServerReach.Stage(failing[0]) + "» گزارش را ببینید.") +
                (backup == null ? "" : " (پشتیبان: " + backup + ")");
            return outcome;
        }

        // Whether the address answers a ping within one second.
        private static bool Answers(string ip)
        {
            try
            { using (Ping ping = new Ping()) { return ping.Send(ip, 1000).Status == IPStatus.Success; } }
            catch (Exception) { return false; }
        }

        private static bool IsAddress(string value)
        {
            IPAddress parsed;
            return IPAddress.TryParse(value, out parsed);
        }
    }
}
