/*
 * Carries out the three DNS and hosts actions and reports each as a MaintenanceResult whose log
 * goes to the "DnsRepairLogs" folder. A change runs in a fixed order: check the platform and the
 * tunnel policy, record a backup, apply the change, then verify. Verification flushes the DNS
 * cache and asks the system resolver for every product host. A failed DNS verification restores
 * the backup at once, while a hosts change stays in place. Any exception ends in Fail, so callers
 * get a result rather than a throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// The DNS and hosts changes. Each backs up first, verifies through the system resolver, and
    /// leaves its log in a "DnsRepairLogs" folder. Adapter DNS is set through netsh, so these run on
    /// Windows only. The troubleshooter's dialog calls them as SetMilelixDns, RepairHosts and
    /// RestoreLastChange.
    /// </summary>
    internal static partial class MilelixDnsRepair
    {
        /// <summary>
        /// The full probe scan runs first, so this blocks until every resolver has answered or
        /// timed out, and only the servers the scan reports as working are applied.
        /// </summary>
        internal static MaintenanceResult SetMilelixDns(MilelixDnsAdapter adapter) { return ApplyDns(adapter.Id, MilelixDnsProbe.Scan().WorkingServers); }

        internal static MaintenanceResult RepairHosts() { return ApplyHosts(); }

        internal static MaintenanceResult RestoreLastChange() { return Restore(); }

        /// <summary>
        /// Sets the adapter's DNS to servers, then checks that the system resolver gives the
        /// expected address for every host; if not, the old DNS is put back at once.
        /// </summary>
        internal static MaintenanceResult ApplyDns(string adapterId, string[] servers)
        {
            MaintenanceResult result = new MaintenanceResult();
            try
            {
                result.CreateFolder("DnsRepairLogs");
                if (Path.DirectorySeparatorChar != '\\') throw new PlatformNotSupportedException("تنظیم DNS کارت شبکه فقط در ویندوز انجام می‌شود.");
                servers = (servers ?? new string[0]).Where(PlainIPv4).Distinct().ToArray();
                MilelixDnsAdapter adapter = Adapters().FirstOrDefault(a => a.Id == adapterId);
                // The tunnel policy outranks the other checks; an adapter missing from Adapters()
                // (down, loopback or without a gateway) also stops the change before any backup
                // exists.
                string blocked = PolicyReason() ?? (adapter == null ? "کارت شبکهٔ انتخاب‌شده فعال نیست یا مسیر اینترنت ندارد؛ DNS تغییر نکرد."
                    : servers.Length == 0 ? "هیچ DNS پاسخ‌گوی درستی پیدا نشد؛ DNS تغییر نکرد." : null);
                if (blocked != null) { result.Message = blocked; result.Log(blocked); return result; }
                string[] before = StaticServers(adapter.Id);
                result.Log("DNS پیشین «" + adapter.Name + "»: " + (before.Length == 0 ? "خودکار (DHCP)" : string.Join(", ", before)));
                // The backup must exist before netsh runs so every later failure can be undone;
                // SaveBackup throws when an earlier change is still backed up, so changes cannot
                // stack.
                SaveDnsBackup(BackupFolder, adapter.Id, adapter.Name, before);
                Action<string, string[]> setDns = (id, list) => SetDns(id, list, result);
                // netsh may fail after some commands succeeded, so the old DNS is put back from
                // the backup before the exception reaches Fail.
                try { SetDns(adapter.Id, servers, result); }
                catch (Exception) { RestoreFrom(BackupFolder, HostsPath, setDns); throw; }
                result.Log("DNS تازه: " + string.Join(", ", servers));
                if (Verified(result))
                {
                    result.Success = result.Changed = true;
                    result.Message = "DNS کارت شبکهٔ «" + adapter.Name + "» روی " + string.Join("، ", servers)
                        + " تنظیم شد و دامنه‌های درسان‌دسک درست پاسخ دادند. برای برگرداندن، «بازگردانی DNS / hosts» را بزنید.";
                }
                else
                {
                    // RestoreFrom also deletes the backup, so after a rollback Restore finds
                    // nothing to undo; Success stays unset.
                    result.Log(RestoreFrom(BackupFolder, HostsPath, setDns));
                    result.Message = "با DNS تازه هم دامنه‌ها به آی‌پی درست نرسیدند؛ DNS قبلی خودکار برگردانده شد.";
                }
                result.Log(result.Message);
            }
            catch (Exception ex) { Fail(result, ex); }
            return result;
        }

        /// <summary>Maps the product's hosts to the expected address in the hosts file, then verifies.</summary>
        internal static MaintenanceResult ApplyHosts()
        {
            MaintenanceResult result = new MaintenanceResult();
            try
            {
                result.CreateFolder("DnsRepairLogs");
                if (Path.DirectorySeparatorChar != '\\') throw new PlatformNotSupportedException("ویرایش فایل hosts فقط در ویندوز انجام می‌شود.");
                string blocked = PolicyReason();
                if (blocked != null) { result.Message = blocked; result.Log(blocked); return result; }
                // False means the file already held these mappings, so no backup was taken and the
                // restore hint below is skipped.
                result.Changed = WriteHosts(HostsPath, BackupFolder, MilelixDnsProbe.Hosts, MilelixDnsProbe.Expected);
                result.Log((result.Changed ? "hosts نوشته شد: " : "hosts از پیش همین را داشت: ")
                    + string.Join(", ", MilelixDnsProbe.Hosts) + " → " + MilelixDnsProbe.Expected);
                // Unlike the DNS path, a failed check leaves the written hosts file and its backup
                // in place for Restore.
                result.Success = Verified(result);
                result.Message = result.Success
                    ? "دامنه‌های درسان‌دسک در فایل hosts به آی‌پی " + MilelixDnsProbe.Expected + " وصل شدند و درست پاسخ دادند."
                    : "فایل hosts نوشته شد، ولی ویندوز هنوز آی‌پی درست را نمی‌دهد (آنتی‌ویروس یا پروکسی را بررسی کنید).";
                if (result.Changed) result.Message += " برای برگرداندن، «بازگردانی DNS / hosts» را بزنید.";
                result.Log(result.Message);
            }
            catch (Exception ex) { Fail(result, ex); }
            return result;
        }

        /// <summary>Puts back the tool's last DNS or hosts change and removes its backup.</summary>
        internal static MaintenanceResult Restore()
        {
            MaintenanceResult result = new MaintenanceResult();
            try
            {
                result.CreateFolder("DnsRepairLogs");
                // Checked before the platform, so a missing backup is reported on any system.
                if (!HasBackup) { result.Message = "تغییری از این ابزار در DNS یا hosts برای برگرداندن نیست."; result.Log(result.Message); return result; }
                if (Path.DirectorySeparatorChar != '\\') throw new PlatformNotSupportedException("برگرداندن DNS / hosts فقط در ویندوز انجام می‌شود.");
                // The lambda routes each netsh command and its output into this result's log.
                result.Message = RestoreFrom(BackupFolder, HostsPath, (id, servers) => SetDns(id, servers, result));
                result.Success = result.Changed = true;
                // Flushing drops answers cached under the changed settings; its outcome is not
                // checked.
                DiagnosticEngine.RunCommand(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns", 10000);
                result.Log(result.Message);
            }
            catch (Exception ex) { Fail(result, ex); }
            return result;
        }

        /// <summary>
        /// Logging is wrapped so that a failure to write the log, such as a folder that could not
        /// be created, cannot escape from the catch blocks above.
        /// </summary>
        private static void Fail(MaintenanceResult result, Exception ex)
        {
            result.Success = false;
            result.Message = ex.GetBaseException().Message;
            try { result.Log(result.Message); }
            catch (Exception) { }
        }

        /// <summary>The adapter's fixed DNS servers; none means they come from DHCP.</summary>
        private static string[] StaticServers(string adapterId)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapterId))
                return ((key == null ? null : key.GetValue("NameServer") as string) ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(PlainIPv4).ToArray();
        }

        /// <summary>Sets the adapter's IPv4 DNS through netsh; an empty list returns it to DHCP.</summary>
        private static void SetDns(string adapterId, string[] servers, MaintenanceResult result)
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == adapterId);
            if (nic == null) throw new IOException("کارت شبکه‌ای که DNS آن تغییر کرده بود پیدا نشد.");
            // The IPv4 interface index is passed as name=, so the adapter's display name never
            // appears on the command line.
            int index = nic.GetIPProperties().GetIPv4Properties().Index;
            string netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            string[] commands = servers.Length == 0 ? new[] { "interface ipv4 set dnsservers name=" + index + " source=dhcp" }
                : servers.Select((s, i) => i == 0 ? "interface ipv4 set dnsservers name=" + index + " source=static address=" + s + " register=primary validate=no"
                    : "interface ipv4 add dnsservers name=" + index + " address=" + s + " index=" + (i + 1) + " validate=no").ToArray();
            foreach (string arguments in commands)
            {
                CommandResult run = DiagnosticEngine.RunCommand(netsh, arguments, 20000);
                result.Log("netsh " + arguments + " → " + run.ExitCode + " " + (run.Output ?? "").Trim());
                // The first failing or timed-out command stops the loop, leaving earlier commands
                // applied, so callers restore from the backup.
                if (run.ExitCode != 0 || run.TimedOut) throw new IOException("تنظیم DNS با netsh انجام نشد: " + (run.Output ?? "").Trim());
            }
        }

        /// <summary>Clears the DNS cache and asks the system for every host, up to three times.</summary>
        private static bool Verified(MaintenanceResult result)
        {
            // Every host must match within a single attempt; the worst case is three rounds of
            // lookups plus four seconds of sleep.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0) Thread.Sleep(2000);
                // Flushing before each attempt keeps a cached answer from the old settings from
                // deciding the result.
                DiagnosticEngine.RunCommand(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns", 10000);
                MilelixDnsAnswer[] answers = MilelixDnsProbe.Hosts.Select(host => MilelixDnsProbe.SystemLookup(host)).ToArray();
                foreach (MilelixDnsAnswer a in answers) result.Log("آزمون: " + a.Text);
                if (answers.All(a => a.Matches)) return true;
            }
            return false;
        }
    }
}
