using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PrilaVia
{
    /// <summary>
    /// The tools menu's «آزادسازی RAM و تنظیم اولویت CPU»: trims the working set of every process
    /// this user may open, so Windows pages out memory nobody is using, and raises the product's
    /// own processes to AboveNormal so the remote session keeps the CPU. Runs without elevation.
    /// </summary>
    internal static class UnifiedPerformance
    {
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EmptyWorkingSet(IntPtr process);

        /// <summary>The product's processes: dorsandesk.exe and its helpers.</summary>
        internal static bool IsProduct(string processName)
        {
            return processName != null && (processName.StartsWith("dorsandesk", StringComparison.OrdinalIgnoreCase) || processName.StartsWith("milelix", StringComparison.OrdinalIgnoreCase));
        }

        internal static string Run()
        {
            Process[] all = Process.GetProcesses();
            try { return Run(all, Trim, Raise); }
            finally { foreach (Process p in all) p.Dispose(); }
        }

        /// <summary>
        /// Trims each process and raises the product's ones; a process that cannot be opened or
        /// has exited is skipped. Once the trim call itself is missing (no psapi), no further
        /// trims are tried.
        /// </summary>
        internal static string Run(IEnumerable<Process> processes, Func<Process, long> trim, Func<Process, bool> raise)
        {
            int trimmed = 0, raised = 0, product = 0; long freed = 0; bool trimAvailable = true;
            foreach (Process p in processes)
            {
                string name;
                try { name = p.ProcessName; } catch (Exception) { continue; }
                if (trimAvailable)
                {
                    try { freed += Math.Max(0, trim(p)); trimmed++; }
                    catch (DllNotFoundException) { trimAvailable = false; }
                    catch (EntryPointNotFoundException) { trimAvailable = false; }
                    catch (Exception) { }
                }
                if (!IsProduct(name)) continue;
                product++;
                try { if (raise(p)) raised++; } catch (Exception) { }
            }
            string memory = !trimAvailable ? "آزادسازی RAM در این سیستم پشتیبانی نمی‌شود."
                : "حافظهٔ " + trimmed + " برنامه آزاد شد (حدود " + (freed / (1024 * 1024)) + " مگابایت).";
            string cpu = product == 0 ? "درسان‌دسک در حال اجرا نبود؛ اولویت CPU تغییری نکرد."
                : raised == product ? "اولویت CPU درسان‌دسک (" + product + " پردازه) بالاتر از معمول شد."
                : "اولویت CPU برای " + raised + " از " + product + " پردازهٔ درسان‌دسک بالاتر از معمول شد؛ بقیه اجازهٔ تغییر ندادند.";
            return memory + " " + cpu;
        }

        /// <summary>Returns the bytes the working set shrank by; throws when the call failed.</summary>
        private static long Trim(Process p)
        {
            long before = p.WorkingSet64;
            if (!EmptyWorkingSet(p.Handle)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            p.Refresh();
            return before - p.WorkingSet64;
        }

        /// <summary>A process already above normal is left at its own level.</summary>
        private static bool Raise(Process p)
        {
            ProcessPriorityClass current = p.PriorityClass;
            if (current == ProcessPriorityClass.AboveNormal || current == ProcessPriorityClass.High || current == ProcessPriorityClass.RealTime) return true;
            p.PriorityClass = ProcessPriorityClass.AboveNormal;
            return true;
        }
    }
}
