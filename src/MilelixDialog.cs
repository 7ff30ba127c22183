using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PrilaVia {
    /// <summary>
    /// The window behind MilelixDialogs.Show. It shows the model's title, summary, notice, facts,
    /// numbered steps and technical text (details and log path), a copy button, and the model's
    /// buttons: the primary one returns Yes for a confirmation and PrimaryResult otherwise, the
    /// secondary one (only with a SecondaryText) returns No, and the cancel one (for a
    /// confirmation or ShowSecondary) returns Cancel, never No, so a cancel is not read as the
    /// secondary choice.
    /// </summary>
    internal sealed class MilelixDialog : Form {
        private readonly List<KeyValuePair<Control, Func<int, float, float>>> rows = new List<KeyValuePair<Control, Func<int, float, float>>>();
        private readonly TableLayoutPanel body;

        internal MilelixDialog(MilelixDialogModel model) {
            Text = model.Title;
            Font = MilelixTheme.UiFont(10F);
            BackColor = MilelixDialogs.Background;
            ForeColor = MilelixDialogs.Ink;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(660, 420);
            MinimumSize = new Size(360, 220);
            MinimizeBox = false;
            MaximizeBox = false;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            body = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RightToLeft = RightToLeft.Yes };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Color strong, soft;
            switch (model.Tone) {
                case DialogTone.Error: strong = Color.FromArgb(183, 28, 28); soft = Color.FromArgb(253, 236, 236); break;
                case DialogTone.Warning: strong = Color.FromArgb(166, 98, 0); soft = Color.FromArgb(255, 246, 224); break;
                case DialogTone.Success: strong = Color.FromArgb(46, 125, 50); soft = MilelixTheme.SuccessSoft; break;
                default: strong = MilelixDialogs.Brand; soft = MilelixTheme.AccentSoft; break;
            }
            // The tone shows as a strip above the title and as the title's colour.
            AddRow(new Panel { Dock = DockStyle.Fill, BackColor = strong, Margin = new Padding(0, 0, 0, 6) }, (width, scale) => 10F * scale);
            AddText(model.Title, MilelixTheme.UiFont(14F, FontStyle.Bold), strong, Color.Empty, false, 14F);
            AddText(model.Summary, Font, MilelixDialogs.Ink, Color.Empty, false, 12F);
            AddText(model.Notice, Font, MilelixDialogs.Ink, soft, false, 22F);
            foreach (DialogFact fact in model.Facts) AddFact(fact);
            int number = 0;
            foreach (DialogStep step in model.Steps) {
                AddText(FreshRepairPlanner.Persian(++number) + ". " + step.Title, MilelixTheme.UiFont(10F, FontStyle.Bold), MilelixDialogs.Brand, Color.Empty, false, 8F);
                AddText(step.Body, Font, MilelixDialogs.Ink, Color.Empty, false, 10F);
            }
            string technical = MilelixDialogs.TechnicalText(model);
            if (!string.IsNullOrWhiteSpace(technical)) {
                AddText("جزئیات فنی", MilelixTheme.UiFont(9F, FontStyle.Bold), MilelixDialogs.Muted, Color.Empty, false, 6F);
                // Paths and logs read left to right; the box scrolls past a fixed share of the
                // screen.
                TextBox details = new TextBox { Text = technical, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.No, BackColor = Color.White, Dock = DockStyle.Fill, Font = MilelixTheme.UiFont(9F), AccessibleName = "جزئیات فنی" };
                AddRow(details, (width, scale) => Math.Max(60F * scale, Math.Min(180F * scale, Measure(technical, details.Font, width - 30) + 16F * scale)));
            }

            Button primary = MilelixDialogs.Button(model.PrimaryText, true);
            primary.DialogResult = model.Confirmation ? DialogResult.Yes : model.PrimaryResult;
            List<Button> buttons = new List<Button> { primary };
            if (!string.IsNullOrWhiteSpace(model.SecondaryText)) {
                Button secondary = MilelixDialogs.Button(model.SecondaryText, false);
                secondary.DialogResult = DialogResult.No;
                buttons.Add(secondary);
            }
            Button cancel = null;
            if (model.Confirmation || model.ShowSecondary) {
                cancel = MilelixDialogs.Button(model.CancelText, false);
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Add(cancel);
            }
            // Copying keeps the dialog open.
            Button copy = MilelixDialogs.Button("کپی متن", false);
            copy.Click += delegate {
                try { Clipboard.SetText(MilelixDialogs.CopyText(model)); copy.Text = "کپی شد"; }
                catch (Exception e) { copy.Text = "کپی نشد"; copy.AccessibleDescription = e.Message; }
            };
            buttons.Add(copy);
            Button[] all = buttons.ToArray();
            TableLayoutPanel actions = MilelixDialogs.Table(1);
            actions.Margin = new Padding(0, 8, 0, 0);
            AddRow(actions, (width, scale) => MilelixDialogFrame.Wrap(actions, all, all, width, scale) + 8F * scale);
            AcceptButton = primary;
            // Escape and the close box give Cancel, or the primary result when there is no cancel
            // button.
            CancelButton = cancel ?? primary;

            body.RowCount = rows.Count;
            for (int row = 0; row < rows.Count; row++) {
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
                body.Controls.Add(rows[row].Key, 0, row);
            }
            Controls.Add(body);
            // The scale is the padding grown by AutoScale over its 24-pixel design value, never
            // below 1; each row is measured for the usable width.
            new MilelixDialogFrame(this, body, () => Math.Max(1F, body.Padding.Left / 24F), (width, scale) => {
                int usable = Math.Max(1, width - body.Padding.Horizontal);
                for (int row = 0; row < rows.Count; row++) body.RowStyles[row].Height = rows[row].Value(usable, scale);
                return (int)Math.Ceiling(body.RowStyles.Cast<RowStyle>().Sum(r => r.Height) + body.Padding.Vertical);
            });
            Shown += delegate { primary.Focus(); };
        }

        private void AddRow(Control control, Func<int, float, float> height) {
            rows.Add(new KeyValuePair<Control, Func<int, float, float>>(control, height));
        }

        /// <summary>Blank text adds no row; a coloured background gets inner padding.</summary>
        private void AddText(string text, Font font, Color color, Color background, bool leftToRight, float spacing) {
            if (string.IsNullOrWhiteSpace(text)) return;
            string shown = MilelixDialogs.NormalizeText(text);
            Label label = new Label { Text = shown, Font = font, ForeColor = color, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true, UseMnemonic = false, RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes, Margin = Padding.Empty };
            int inner = 0;
            if (background != Color.Empty) { label.BackColor = background; label.Padding = new Padding(10, 6, 10, 6); inner = 20; }
            AddRow(label, (width, scale) => Measure(shown, font, width - (int)Math.Ceiling(inner * scale)) + (spacing + inner * 0.6F) * scale);
        }

        /// <summary>
        /// A caption beside its value; values marked left to right (paths, versions) keep that
        /// direction.
        /// </summary>
        private void AddFact(DialogFact fact) {
            TableLayoutPanel pair = MilelixDialogs.Table(2);
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            pair.RightToLeft = RightToLeft.Yes;
            string caption = MilelixDialogs.NormalizeText(fact.Caption), value = MilelixDialogs.NormalizeText(fact.Value);
            Label captionLabel = new Label { Text = caption, Dock = DockStyle.Fill, ForeColor = MilelixDialogs.Muted, TextAlign = ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true, UseMnemonic = false, Margin = Padding.Empty };
            Label valueLabel = new Label { Text = value, Dock = DockStyle.Fill, ForeColor = MilelixDialogs.Ink, TextAlign = ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true, UseMnemonic = false, Margin = Padding.Empty, RightToLeft = fact.LeftToRight ? RightToLeft.No : RightToLeft.Yes };
            pair.Controls.Add(captionLabel, 0, 0);
            pair.Controls.Add(valueLabel, 1, 0);
            AddRow(pair, (width, scale) => Math.Max(Measure(caption, Font, (int)(width * 0.38F) - 6), Measure(value, Font, (int)(width * 0.62F) - 6)) + 8F * scale);
        }

        private static float Measure(string text, Font font, int width) {
            return TextRenderer.MeasureText(text ?? "", font, new Size(Math.Max(1, width), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        }
    }
}
