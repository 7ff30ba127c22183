using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace PrilaVia.Tests {
// The unified fixer's jobs as its start joins them: the argument, through UnifiedProgram.Main.
[Collection("Jobs")]
public class UnifiedJobTests {
    // The elevated service helper runs before any window and reports through its result file and
    // exit code; with no product installed here it fails with the code's own reason.
    [Fact]
    public void FinishServiceArgumentRunsTheHelperAndWritesItsResult() {
        string temp = Path.Combine(Path.GetTempPath(), "PrilaVia-UnifiedJob-" + Guid.NewGuid().ToString("N"));
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        bool direct = UnifiedDirect.Enabled, configured = UnifiedDirect.Configured, inScan = UnifiedEdition.ReportInScan;
        Directory.CreateDirectory(temp);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        try {
            string result = Path.Combine(temp, "result.txt");
            MethodInfo main = typeof(UnifiedProgram).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            int code = (int)main.Invoke(null, new object[] { new[] { "--finish-service-elevated", "--result-file=" + result } });
            Assert.Equal(1, code);
            string[] lines = File.ReadAllLines(result);
            Assert.Equal("FAIL", lines[0]);
            Assert.Equal("درسان‌دسک نصب نیست.", lines[1]);
            Assert.StartsWith("Log: ", lines[2]);
        } finally {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            UnifiedDirect.Enabled = direct; UnifiedDirect.Configured = configured; UnifiedEdition.ReportInScan = inScan;
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }
    }
}
}
