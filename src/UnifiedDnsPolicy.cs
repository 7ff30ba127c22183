using System;
using System.Linq;

namespace PrilaVia
{
    internal static partial class UnifiedDnsPolicy
    {
        private const string Stage = "اتصال و DNS";

        /// <summary>
        /// The unified fixer's DNS step. A healthy connection is left alone. Otherwise, when the
        /// policy is on: an earlier change of the tool is undone first; a VPN or an unclear route
        /// stops here; the servers chosen in the last 24 hours are tried; else every listed server
        /// is probed and the fastest one or two that answer correctly are applied. A change that
        /// does not make the connection healthy is put back.
        /// </summary>
        internal static MaintenanceResult Run(UnifiedDnsSelection selection, IUnifiedDnsOperations ops, Action<string, string, string> report)
        {
            if (ops.Healthy()) return Result(true, false, "DNS و اتصال امن سالم است؛ تغییری لازم نبود.");
            if (!UnifiedDns.PolicyEnabled) return Result(false, false, "DNS درست پاسخ نمی‌دهد؛ در این اجرا تغییر خودکار DNS فعال نیست.");
            if (ops.HasRecovery)
            {
                MaintenanceResult restored = ops.Restore();
                report(Stage, restored.Success ? "انجام شد" : "ناموفق", restored.Message);
                if (!restored.Success) return Result(false, false, "تغییر قبلی DNS برگردانده نشد؛ DNS تازه تنظیم نشد. " + restored.Message);
                if (ops.Healthy()) return Result(true, true, "تغییر قبلی DNS این ابزار برگردانده شد و اتصال سالم است.");
            }
            string blocked = ops.CannotApply();
            if (blocked != null) return Result(false, false, blocked);
            string[] cached = ops.Cached();
            if (cached.Length > 0)
            {
                report(Stage, "در حال بررسی", "DNS انتخاب‌شدهٔ قبلی: " + string.Join("، ", cached));
                MaintenanceResult again = Apply(ops, cached, report);
                if (again != null) return again;
            }
            // Probes run side by side, since each can wait for its timeout.
            var scored = selection.Servers.AsParallel().AsOrdered().WithDegreeOfParallelism(8)
                .Select(server => new { Server = server, Score = ops.Probe(server) }).ToList();
            string[] best = scored.Where(s => s.Score < long.MaxValue).OrderBy(s => s.Score).Take(2).Select(s => s.Server).ToArray();
            report(Stage, "اطلاع", scored.Count(s => s.Score < long.MaxValue) + " از " + scored.Count + " DNS پاسخ درست دادند"
                + (best.Length == 0 ? "." : "؛ سریع‌ترین: " + string.Join("، ", scored.Where(s => best.Contains(s.Server)).Select(s => s.Server + " (" + s.Score + " ms)"))));
            if (best.Length == 0) return Result(false, false, "هیچ DNS فهرست، دامنه‌های درسان‌دسک را به آی‌پی درست نرساند؛ DNS تغییر نکرد.");
            MaintenanceResult applied = Apply(ops, best, report);
            if (applied == null) return Result(false, false, "با DNS پاسخ‌گو هم اتصال سالم نشد؛ DNS قبلی حفظ شد.");
            if (selection.Custom)
            {
                try { ops.Remember(best); }
                catch (Exception ex) { report(Stage, "اطلاع", "انتخاب DNS برای دفعهٔ بعد ذخیره نشد: " + ex.GetBaseException().Message); }
            }
            return applied;
        }

        /// <summary>Applies servers and keeps them only when the connection is then healthy; null when it is not.</summary>
        private static MaintenanceResult Apply(IUnifiedDnsOperations ops, string[] servers, Action<string, string, string> report)
        {
            MaintenanceResult applied = ops.Apply(servers);
            if (!applied.Success) { report(Stage, "ناموفق", applied.Message); return null; }
            if (ops.Healthy()) return Result(true, true, applied.Message);
            MaintenanceResult back = ops.Restore();
            report(Stage, back.Success ? "برگردانده شد" : "ناموفق", "با " + string.Join("، ", servers) + " اتصال سالم نشد. " + back.Message);
            return null;
        }
    }
}
