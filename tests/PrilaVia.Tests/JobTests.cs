using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace PrilaVia.Tests {
// Modal dialogs run a message loop on the test's thread: these tests run alone, after the others.
[CollectionDefinition("Jobs", DisableParallelization = true)]
public class JobsCollection { }

// The troubleshooter's jobs as its window joins them: a button's click, through its wired handler.
[Collection("Jobs")]
public class JobTests {
    static IEnumerable<Control> All(Control parent) {
        foreach (Control child in parent.Controls) {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    static Button NumberedButton(DiagnosticForm form, MilelixButtonId id) {
        return All(form).OfType<Button>().Single(b => b.TabIndex == (int)id && b.Text.StartsWith(MilelixButtonNumbers.Caption((int)id, ""), StringComparison.Ordinal));
    }

    // Runs the action, then keeps this thread's messages moving until `done` holds or the seconds
    // pass, and returns the texts of every dialog opened meanwhile; each is read and closed from a
    // timer, since it runs modal on this thread.
    static List<string> Dialogs(Action action, Func<List<string>, bool> done, double seconds) {
        var seen = new List<string>();
        using (var timer = new Timer { Interval = 100 }) {
            timer.Tick += delegate {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is MilelixDialog && f.Visible);
                if (dialog == null) return;
                seen.Add(string.Join("\n", All(dialog).Select(c => c.Text).ToArray()));
                dialog.Close();
            };
            timer.Start();
            action();
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done(seen) && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }
        return seen;
    }

    // Clicks the button and returns the texts of the first dialog it opens.
    static string ClickAndReadDialog(DiagnosticForm form, MilelixButtonId id) {
        Button button = NumberedButton(form, id);
        return Dialogs(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty }), seen => seen.Count > 0, 15).FirstOrDefault();
    }

    // Every button whose job only Windows can do shows the code's own refusal when clicked here;
    // none crashes, hangs or is wired to nothing.
    [Theory]
    [InlineData((int)MilelixButtonId.Reinstall)]
    [InlineData((int)MilelixButtonId.FullUninstall)]
    [InlineData((int)MilelixButtonId.CheckDns)]
    [InlineData((int)MilelixButtonId.RepairClock)]
    [InlineData((int)MilelixButtonId.ResetId)]
    [InlineData((int)MilelixButtonId.ClearCache)]
    [InlineData((int)MilelixButtonId.Backup)]
    [InlineData((int)MilelixButtonId.Restore)]
    public void WindowsOnlyButtonShowsTheRefusal(int id) {
        Func<ClockMeasurement> before = UnifiedFastClock.MeasureOverride;
        UnifiedFastClock.MeasureOverride = () => new ClockMeasurement();
        try {
            using (var form = new DiagnosticForm()) {
                form.Show();
                string text = ClickAndReadDialog(form, (MilelixButtonId)id);
                Assert.True(text != null, "no dialog");
                Assert.Contains("فقط در ویندوز", text);
            }
        } finally { UnifiedFastClock.MeasureOverride = before; }
    }

    // The reinstall's download, with the stand-in serving and service-hosts.xml present, keeps the
    // installer where the installer-folder button finds it. A reinstall left pending (its config
    // handoff) is resumed once when the window opens, with that installer or, once it is gone,
    // with a fresh download; here each ends in the Windows-only refusal, and a refresh of the
    // same pending mark starts nothing again. Without a pending reinstall nothing starts.
    [Fact]
    public void SavedInstallerIsFoundAndAPendingReinstallResumesOnce() {
        string temp = Path.Combine(Path.GetTempPath(), "PrilaVia-Installer-" + Guid.NewGuid().ToString("N")), folder = null;
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
        using (Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root(), "stubs", "services.py") + "\" serve " + port + " 0") { UseShellExecute = false, RedirectStandardOutput = true })) {
            try {
                Assert.StartsWith("stand-in:", server.StandardOutput.ReadLine());
                Directory.CreateDirectory(Path.GetDirectoryName(MilelixNetworkSettings.HostsPath));
                File.WriteAllText(MilelixNetworkSettings.HostsPath, "<MilelixServiceHosts version=\"1\"><Host name=\"downloads.example\" address=\"localhost:" + port + "\"/></MilelixServiceHosts>");
                MilelixNetworkSettings.Load();
                var steps = new NativeInstallSteps(DiagnosticEngine.CreateManualReinstallPlan(false), null, null);
                steps.Prepare();
                steps.Acquire();
                // The package check is Windows-only; the file is kept as after it.
                steps.SaveCache();
                folder = Path.GetDirectoryName(steps.Acquisition.CachePath);
                Assert.Equal(steps.Acquisition.CachePath, MilelixActionAvailability.FindInstaller(InstallerCache.DefaultRoot, Environment.Is64BitOperatingSystem));
                MethodInfo refresh = typeof(DiagnosticForm).GetMethod("RefreshInstallerAsync", BindingFlags.NonPublic | BindingFlags.Instance);
                using (var form = new DiagnosticForm()) {
                    form.Show();
                    Button button = NumberedButton(form, MilelixButtonId.InstallerFolder);
                    Assert.Empty(Dialogs(() => { }, seen => button.Enabled, 15));
                    Assert.True(button.Enabled);

                    // The product's config moves only now: Mono's trust of the stand-in's CA sits in the real one.
                    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
                    Directory.CreateDirectory(Path.Combine(temp, "config", "MilelixDesk", "config"));
                    File.WriteAllText(Path.Combine(temp, "config", "MilelixDesk", "config", "MilelixDesk2.toml"), "[options]");
                    new NativeInstallSteps(DiagnosticEngine.CreateManualReinstallPlan(false), null, null).BackupConfig();
                    foreach (bool saved in new[] { true, false }) {
                        if (!saved) Directory.Delete(folder, true);
                        List<string> shown = Dialogs(() => refresh.Invoke(form, null), seen => seen.Count > 0, 15);
                        shown.AddRange(Dialogs(() => refresh.Invoke(form, null), seen => false, 2));
                        Assert.Single(shown);
                        Assert.Contains("به‌روزرسانی خودکار فقط در ویندوز اجرا می‌شود.", shown[0]);
                    }
                }
            } finally {
                server.Kill();
                try { if (folder != null) Directory.Delete(folder, true); } catch (IOException) { }
                try { Directory.Delete(temp, true); } catch (IOException) { }
                MilelixNetworkSettings.Load();
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            }
        }
    }

    static string Root() {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "PrilaVia.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    // The codec check (button 9) ends by showing its report with the first two lines in large type; the
    // window keeps drawing it afterwards. The probe is the dialog's replaceable one, the start its button.
    [Fact]
    public void CodecReportShowsTheAdviceFirstInLargeType() {
        using (var dialog = new MilelixAutoCodecDialog { RunProbe = (token, progress) => "advice\nreason\nfacts" }) {
            dialog.Show();
            var output = (RichTextBox)typeof(MilelixAutoCodecDialog).GetField("output", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
            Button start = All(dialog).OfType<Button>().Single(b => b.Text == "شروع بررسی خودکار");
            Dialogs(start.PerformClick, seen => output.Text.Length > 0, 15);
            Assert.Equal(new[] { "advice", "reason", "facts" }, output.Lines);
            foreach (var line in new[] { Tuple.Create(0, 14f, true), Tuple.Create(7, 11f, true), Tuple.Create(14, dialog.Font.Size, false) }) {
                output.Select(line.Item1, 1);
                Assert.Equal(line.Item2, output.SelectionFont.Size);
                Assert.Equal(line.Item3, output.SelectionFont.Bold);
            }
            dialog.Refresh();
            Application.DoEvents();
        }
    }
}
}
