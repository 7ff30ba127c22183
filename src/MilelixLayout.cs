using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrilaVia {
    internal static class MilelixLayout {
        /// <summary>
        /// How many columns of at least minimum*scale pixels fit in the width, never fewer than 1
        /// (MilelixTableMap.Packed refuses 0) and never more than the items to place. Example:
        /// width 900, scale 1, minimum 205 and 4 items gives 4; width 400 gives 1.
        /// </summary>
        internal static int Columns(int width, float scale, int minimum, int count) {
            int fit = (int)Math.Floor(width / Math.Max(1f, minimum * scale));
            return Math.Max(1, Math.Min(fit, Math.Max(1, count)));
        }

        /// <summary>
        /// Keeps a normal window inside the working area of its screen: first the size is clamped
        /// to the area, then the window is moved back onto it.
        /// </summary>
        internal static void FitWindow(Form form) {
            if (form == null || form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
            Rectangle work = Screen.FromControl(form).WorkingArea;
            Size size = new Size(Math.Min(form.Width, work.Width), Math.Min(form.Height, work.Height));
            if (size != form.Size) form.Size = size;
            form.Location = new Point(Math.Max(work.Left, Math.Min(form.Left, work.Right - form.Width)),
                Math.Max(work.Top, Math.Min(form.Top, work.Bottom - form.Height)));
        }
    }
}
