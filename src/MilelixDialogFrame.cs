using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PrilaVia {
    /// <summary>
    /// Sizes a dialog to its content. The body moves into a scrolling viewport; on Load, and
    /// whenever the width or the scale changes, `layout(width, scale)` sets the row heights for the
    /// body width and returns the client height the content needs. The window takes that height,
    /// clamped to the screen's working area; what does not fit scrolls. Callers discard the
    /// instance: the events keep it alive as long as the form.
    /// </summary>
    internal sealed class MilelixDialogFrame {
        /// <summary>Dialog buttons are at least this wide at 96 DPI before the row wraps.</summary>
        internal const int ButtonMinimum = 170;
        private static readonly ConditionalWeakTable<TableLayoutPanel, StrongBox<string>> LayoutKeys =
            new ConditionalWeakTable<TableLayoutPanel, StrongBox<string>>();
        private readonly Form form;
        private readonly TableLayoutPanel body;
        private readonly Func<float> scale;
        private readonly Func<int, float, int> layout;
        private readonly Panel viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty, Padding = Padding.Empty };
        private bool arranging;
        private int lastWidth = -1;
        private float lastScale;

        internal MilelixDialogFrame(Form form, TableLayoutPanel body, Func<float> scale, Func<int, float, int> layout) {
            if (form == null || body == null || scale == null || layout == null) throw new ArgumentNullException(form == null ? "form" : body == null ? "body" : scale == null ? "scale" : "layout");
            this.form = form; this.body = body; this.scale = scale; this.layout = layout;
            // The body keeps its place among the form's controls, now inside the viewport.
            int index = form.Controls.Contains(body) ? form.Controls.GetChildIndex(body) : 0;
            form.Controls.Remove(body);
            body.Dock = DockStyle.None;
            body.Location = Point.Empty;
            viewport.RightToLeft = form.RightToLeft;
            viewport.Controls.Add(body);
            form.Controls.Add(viewport);
            form.Controls.SetChildIndex(viewport, index);
            // AutoScale has run by the time Load is raised, so scale() reads the final padding.
            form.Load += delegate { Arrange(true); };
            form.Shown += delegate { MilelixLayout.FitWindow(form); };
            viewport.Resize += delegate { Arrange(false); };
        }

        private void Arrange(bool fit) {
            if (arranging || form.IsDisposed || body.IsDisposed || !form.IsHandleCreated && !fit) return;
            arranging = true;
            try {
                float factor = scale();
                int full = Math.Max(1, viewport.Width);
                int height = layout(full, factor);
                // A new width or scale rewraps the text, so the window takes the new height; a
                // change of height alone is the user's and stays.
                if ((fit || full != lastWidth || factor != lastScale) && form.WindowState == FormWindowState.Normal) {
                    Rectangle work = Screen.FromControl(form).WorkingArea;
                    int chrome = form.Height - form.ClientSize.Height;
                    form.ClientSize = new Size(form.ClientSize.Width, Math.Max(1, Math.Min(height, work.Height - chrome)));
                    MilelixLayout.FitWindow(form);
                }
                lastWidth = full; lastScale = factor;
                // Only content taller than the viewport gets a scroll bar, and its width is laid
                // out again without the bar's share.
                bool scroll = height > viewport.Height;
                int width = scroll ? Math.Max(1, full - SystemInformation.VerticalScrollBarWidth) : full;
                if (scroll) height = layout(width, factor);
                body.Size = new Size(width, scroll ? height : Math.Max(height, viewport.Height));
                viewport.AutoScrollMinSize = scroll ? new Size(0, height) : Size.Empty;
            } finally {
                arranging = false;
            }
        }

        /// <summary>
        /// Wraps a dialog's button row: the shown buttons take as many bounded columns as fit (at
        /// least ButtonMinimum*scale wide), the others are parked, and the height of all rows is
        /// returned for the row style. Same arithmetic as the troubleshooter's footer.
        /// </summary>
        internal static int Wrap(TableLayoutPanel panel, Button[] all, Button[] shown, int width, float scale) {
            int rows = Arrange(panel, all, shown, width, scale, ButtonMinimum, true);
            // The column count minus one excludes the filler column added by Arrange; bounded
            // columns are at most 220*scale wide, so the text is measured against that width.
            int columns = panel.ColumnCount - 1;
            return rows * ButtonRowHeight(shown, Math.Min(width, (int)(220f * scale) * columns), columns, scale);
        }

        /// <summary>
        /// Lays the shown buttons out in as many columns as fit; returns the number of rows. Bounded
        /// columns are at most 220*scale wide with a filler column taking the rest; unbounded ones
        /// share the width and the filler is 0.
        /// </summary>
        internal static int Arrange(TableLayoutPanel panel, Button[] all, Button[] shown, int width, float scale, int minimum, bool bounded) {
            foreach (Button button in all) button.Dock = DockStyle.Fill;
            int columns = MilelixLayout.Columns(width, scale, minimum, shown.Length);
            MilelixTableMap map = MilelixTableMap.Packed(shown.Length, columns);
            // The cache key covers width, scale and which buttons are shown. An unchanged key
            // skips the rebuild but still returns the row count.
            string key = width + ":" + scale + ":" + bounded + ":" + string.Join(",", shown.Select(button => Array.IndexOf(all, button).ToString()).ToArray());
            StrongBox<string> previous = LayoutKeys.GetOrCreateValue(panel);
            if (previous.Value == key) return map.Rows;
            ColumnStyle[] styles = new ColumnStyle[columns + 1];
            for (int column = 0; column < columns; column++)
                styles[column] = bounded ? new ColumnStyle(SizeType.Absolute, Math.Min(220f * scale, (float)width / columns)) : new ColumnStyle(SizeType.Percent, 100f / columns);
            styles[columns] = new ColumnStyle(bounded ? SizeType.Percent : SizeType.Absolute, bounded ? 100f : 0f);
            MilelixTableLayout.Rebuild(panel, all, shown, map, styles);
            previous.Value = key;
            return map.Rows;
        }

        /// <summary>
        /// The height is the tallest wrapped label plus padding, never below 44*scale. Example:
        /// width 900, 4 columns, scale 1 gives text width 225-24=201.
        /// </summary>
        internal static int ButtonRowHeight(Button[] buttons, int width, int columns, float scale) {
            int textWidth = Math.Max(1, width / columns - (int)Math.Ceiling(24f * scale));
            int height = (int)Math.Ceiling(44f * scale);
            foreach (Button button in buttons) {
                Size measured = TextRenderer.MeasureText(button.Text, button.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                height = Math.Max(height, measured.Height + (int)Math.Ceiling(18f * scale));
                button.Margin = new Padding((int)Math.Ceiling(3f * scale));
                button.Padding = new Padding((int)Math.Ceiling(4f * scale), 0, (int)Math.Ceiling(4f * scale), 0);
            }
            return height;
        }
    }
}
