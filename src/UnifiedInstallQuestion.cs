/*
 * Builds and shows a modal right-to-left dialog that asks whether to install the latest build.
 * Create picks the title and question by whether an install was detected and wires the two buttons
 * to Yes and No results. Ask shows the form and turns the choice into a bool.
 */
using System.Drawing;
using System.Windows.Forms;
namespace PrilaVia
{
    // The consent prompt of the one install path: the user chooses between installing the
    // latest build and not installing. Direct methods so the wording and the button roles
    // are testable without showing a window.
    internal static class UnifiedInstallQuestion
    {
        internal const string InstalledTitle = "نسخهٔ dalmeza‌دسک پیدا نشد";
        internal const string InstalledText = "dalmeza‌دسک روی این رایانه نصب است، ولی نسخهٔ آن شناسایی نشد.\r\nآخرین نسخه دوباره نصب شود؟ شناسه و تنظیمات شما حفظ می‌شود.";
        internal const string MissingTitle = "dalmeza‌دسک نصب نیست";
        internal const string MissingText = "dalmeza‌دسک روی این رایانه نصب نیست.\r\nآخرین نسخه نصب شود؟";
        internal const string Hint = "با «نه، فقط بررسی» چیزی نصب نمی‌شود و بقیهٔ بررسی‌ها انجام می‌شود.";
        internal const string YesText = "بله، نصب شود";
        internal const string NoText = "نه، فقط بررسی";
        internal static Form Create(bool installed)
        {
            // The right-to-left settings mirror the layout for the text; the fixed border and
            // missing min and max boxes keep the dialog at one size.
            Form form = new Form { Text = installed ? InstalledTitle : MissingTitle, ClientSize = new Size(520, 200), MinimumSize = new Size(440, 230), StartPosition = FormStartPosition.CenterParent, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, Font = MilelixTheme.UiFont(10f, FontStyle.Regular), MaximizeBox = false, MinimizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false, BackColor = MilelixTheme.Page };
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18, 16, 18, 12), ColumnCount = 1, RowCount = 3 };
            // The question row takes all spare height, the hint row sizes to its text, and the
            // button row keeps a fixed 48 pixels.
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            // The named labels and buttons can be found by name, so their text and roles can be
            // checked without showing the form.
            panel.Controls.Add(new Label { Name = "Question", Text = installed ? InstalledText : MissingText, Dock = DockStyle.Fill, ForeColor = MilelixTheme.Ink }, 0, 0);
            panel.Controls.Add(new Label { Name = "Hint", Text = Hint, Dock = DockStyle.Fill, AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 0, 3, 8) }, 0, 1);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0) };
            // Setting DialogResult makes a click close the modal form with that result.
            Button yes = new Button { Name = "Yes", Text = YesText, DialogResult = DialogResult.Yes, AutoSize = true, MinimumSize = new Size(140, 36) };
            Button no = new Button { Name = "No", Text = NoText, DialogResult = DialogResult.No, AutoSize = true, MinimumSize = new Size(140, 36) };
            buttons.Controls.Add(yes);
            buttons.Controls.Add(no);
            panel.Controls.Add(buttons, 0, 2);
            form.Controls.Add(panel);
            // Enter presses Yes and Escape presses No.
            form.AcceptButton = yes;
            form.CancelButton = no;
            return form;
        }
        // True only for the explicit "yes, install" choice.
        internal static bool Ask(IWin32Window owner, bool installed)
        {
            // Any result other than Yes, such as closing from the title bar, gives false; the
            // using block disposes the form after ShowDialog returns.
            using (Form form = Create(installed)) { return form.ShowDialog(owner) == DialogResult.Yes; }
        }
    }
}
