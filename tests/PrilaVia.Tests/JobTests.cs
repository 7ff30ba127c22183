using System;
using System.Collections.Generic;
using System.Linq;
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

    // Clicks the button and returns the texts of the first dialog it opens; the dialog is read and
    // closed from a timer, since it runs modal on this thread.
    static string ClickAndReadDialog(DiagnosticForm form, MilelixButtonId id) {
        Button button = All(form).OfType<Button>().Single(b => b.TabIndex == (int)id && b.Text.StartsWith(MilelixButtonNumbers.Caption((int)id, ""), StringComparison.Ordinal));
        string seen = null;
        using (var timer = new Timer { Interval = 100 }) {
            timer.Tick += delegate {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is MilelixDialog);
                if (dialog == null || seen != null) return;
                seen = string.Join("\n", All(dialog).Select(c => c.Text).ToArray());
                dialog.Close();
            };
            timer.Start();
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
            DateTime end = DateTime.Now.AddSeconds(15);
            while (seen == null && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }
        return seen;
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

    // The codec check (button 10) ends by showing its report with the first two lines in large type; the
    // window keeps drawing it afterwards.
    [Fact]
    public void CodecReportIsShownAndStaysDrawable() {
        using (var dialog = new MilelixAutoCodecDialog()) {
            dialog.Show();
            typeof(MilelixAutoCodecDialog).GetMethod("ShowReport", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { "advice\nreason\nfacts" });
            dialog.Refresh();
            Application.DoEvents();
        }
    }
}
}
