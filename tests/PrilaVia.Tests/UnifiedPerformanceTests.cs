/*
 * Checks UnifiedPerformance.Run with injected trim and priority delegates over a list of
 * processes, and the process-name check IsProduct.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace PrilaVia.Tests {
// The unified window's "free RAM and set CPU priority" tool.
public sealed class UnifiedPerformanceTests {
    [Fact]
    public void PerformanceRaisesOnlyTheProductAndStopsTrimmingWithoutPsapi() {
        using (Process self = Process.GetCurrentProcess()) {
            int trims = 0, raises = 0;
            // The same process is listed twice and the first trim throws DllNotFoundException, so
            // trimming stops after one try. The priority delegate is never called, since the test
            // process is not the product.
            string text = UnifiedPerformance.Run(new[] { self, self }, p => { trims++; throw new DllNotFoundException("psapi.dll"); }, p => { raises++; return true; });
            Assert.Equal(1, trims);
            Assert.Equal(0, raises);
            Assert.Contains("پشتیبانی نمی‌شود", text);
            Assert.Contains("در حال اجرا نبود", text);
            // The trim delegate returns freed bytes; 3 MiB is reported as about 3 megabytes for
            // one program.
            text = UnifiedPerformance.Run(new[] { self }, p => 3L * 1024 * 1024, p => true);
            Assert.Contains("حافظهٔ 1 برنامه آزاد شد (حدود 3 مگابایت)", text);
        }
        Assert.True(UnifiedPerformance.IsProduct("dorsandesk"));
        // Letter case and a suffix such as -tray still match.
        Assert.True(UnifiedPerformance.IsProduct("MilelixDesk-tray"));
        Assert.False(UnifiedPerformance.IsProduct("explorer"));
    }
}
}
