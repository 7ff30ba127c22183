using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PrilaVia.Tests {
public class DiagnosticFormButtonTests {
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    static IEnumerable<Button> Buttons(Control parent) {
        foreach (Control child in parent.Controls) {
            if (child is Button) yield return (Button)child;
            foreach (Button inner in Buttons(child)) yield return inner;
        }
    }

    // Every main and tool button is on the window, numbered and in tab order; the four data
    // buttons are made, and the layout moves them in with the other tools.
    [Fact]
    public void WindowNumbersEveryButtonAndLaysTheDataButtonsOutWithTheTools() {
        using (var form = new DiagnosticForm()) {
            Assert.NotEqual(IntPtr.Zero, form.Handle);
            typeof(DiagnosticForm).GetMethod("ApplyResponsiveLayout", Private).Invoke(form, null);
            List<Button> buttons = Buttons(form).ToList();
            var found = new Dictionary<MilelixButtonId, Button>();
            foreach (MilelixButtonId id in Enum.GetValues(typeof(MilelixButtonId))) {
                // The selected-action button is taken off the layout until a row offers an action.
                if (id == MilelixButtonId.SelectedAction) continue;
                Button button = buttons.SingleOrDefault(b => b.TabIndex == (int)id && b.Text.StartsWith(MilelixButtonNumbers.Caption((int)id, ""), StringComparison.Ordinal));
                Assert.True(button != null, "button " + id);
                found[id] = button;
            }
            Assert.StartsWith(MilelixButtonNumbers.Caption((int)MilelixButtonId.ResetId, "") + MilelixButtonNumbers.Label(MilelixButtonId.ResetId), found[MilelixButtonId.ResetId].Text);
            // The tools read ۵ to ۱۳, as the window's caption and intro say.
            Assert.StartsWith("۵ ـ", found[MilelixButtonId.CheckDns].Text);
            Assert.StartsWith("۱۳ ـ", found[MilelixButtonId.InstallerFolder].Text);
            foreach (MilelixButtonId data in new[] { MilelixButtonId.ResetId, MilelixButtonId.ClearCache, MilelixButtonId.Backup, MilelixButtonId.Restore })
                Assert.Same(found[MilelixButtonId.CheckDns].Parent, found[data].Parent);
        }
    }

    // A repair batch runs each offer through its button's method; a refusal (here: not Windows) is
    // recorded under the offer's own label, and nothing is refused as busy before the first run.
    [Theory]
    [InlineData((int)DiagnosticActionKind.RepairService)]
    [InlineData((int)DiagnosticActionKind.RepairTime)]
    [InlineData((int)DiagnosticActionKind.CheckDns)]
    public void BatchOfferRunsItsActionAndRecordsTheOutcomeUnderItsLabel(int kind) {
        var action = (DiagnosticActionKind)kind;
        using (var form = new DiagnosticForm()) {
            var outcomes = new List<KeyValuePair<string, MaintenanceResult>>();
            typeof(DiagnosticForm).GetField("batchOutcomes", Private).SetValue(form, outcomes);
            var offer = new FreshRepairOffer { Action = action, Label = "مورد " + action };
            ((Task)typeof(DiagnosticForm).GetMethod("ExecuteFreshOfferAsync", Private).Invoke(form, new object[] { offer })).GetAwaiter().GetResult();
            var outcome = Assert.Single(outcomes);
            Assert.Equal(offer.Label, outcome.Key);
            Assert.False(outcome.Value.Success);
            Assert.Contains("ویندوز", outcome.Value.Message);
        }
    }
}
}
