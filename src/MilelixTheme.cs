/*
 * Turns diagnostic and clock-check results into Persian user text, and lays out reusable WinForms
 * controls in grids. SupportMessage condenses a DiagnosticRun into a short plain-text report.
 * WindowsTimeStatus parses label-and-value command output into a sync state, and
 * TimeVerificationResult maps a measurement state to finding and guidance strings. MilelixTableMap
 * describes validated, non-overlapping grid placements, which MilelixTableLayout.Rebuild applies
 * to a TableLayoutPanel after parking every managed control in a hidden panel. MilelixTheme holds
 * the shared palette and loads an embedded font family once, falling back to Tahoma.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.XPath;

namespace PrilaVia {
/// <summary>
/// Produces text a user can paste into a support request, returned as one multi-line string with no
/// trailing newline.
/// </summary>
internal static class SupportMessage {
    /// <summary>
    /// Lines go out in a fixed order: title with DiagnosticEngine.CurrentVersion, start time, OS
    /// version and bitness, and error, warning and OK counts. Then come the error and warning
    /// lists, the report id and, only when packageName is non-empty, the attachment name.
    /// </summary>
    internal static string Build(DiagnosticRun run, string packageName) {
        // Wrapped once so every count below goes through the same number formatter.
        var persian = new Func<int, string>(FreshRepairPlanner.Persian);
        var b = new StringBuilder();
        b.AppendLine("گزارش عیب\u200Cیاب درسان\u200Cدسک (نسخهٔ " + DiagnosticEngine.CurrentVersion + ")");
        // The invariant culture keeps the timestamp as yyyy-MM-dd HH:mm whatever the user's
        // regional settings are.
        b.AppendLine("زمان بررسی: " + run.StartedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        b.AppendLine("ویندوز: " + Environment.OSVersion.Version + (Environment.Is64BitOperatingSystem ? " (۶۴ بیتی)" : " (۳۲ بیتی)"));
        b.AppendLine("نتیجه: " + persian(run.Count(DiagnosticLevel.Error)) + " ایراد، " + persian(run.Count(DiagnosticLevel.Warning)) + " هشدار، " + persian(run.Count(DiagnosticLevel.Ok)) + " سالم");
        // Only errors and warnings are listed; OK results appear only in the count line.
        var important = new[] { DiagnosticLevel.Error, DiagnosticLevel.Warning };
        for (int i = 0; i < important.Length; i++) {
            var level = important[i];
            // Null entries in run.Results are skipped, and items keep their order from
            // run.Results.
            var items = run.Results.Where(r => r != null && r.Level == level).ToList();
            if (items.Count == 0)
                continue;
            b.AppendLine(level == DiagnosticLevel.Error ? "ایرادها:" : "هشدارها:");
            // At most eight items per level are written. With 11 errors, eight lines appear,
            // followed by one line counting the remaining three.
            foreach (var item in items.Take(8))
                b.AppendLine("- " + item.Title + ": " + Shorten(item.Finding, 110));
            if (items.Count > 8)
                b.AppendLine("- و " + persian(items.Count - 8) + " مورد دیگر");
        }
        b.AppendLine("شناسه گزارش: " + run.ReportId);
        if (!String.IsNullOrEmpty(packageName))
            b.AppendLine("فایل پیوست: " + packageName);
        // TrimEnd drops the newline left by the last AppendLine.
        return b.ToString().TrimEnd();
    }

    /// <summary>
    /// Keeps only the first non-empty line and cuts it to length characters, trimming trailing
    /// spaces before adding an ellipsis. "\r\nabc" yields "abc", and a 150-character line becomes
    /// its first 110 characters plus "…". Null or newline-only input gives "".
    /// </summary>
    private static string Shorten(string value, int length) {
        if (value == null) value = "";
        string firstLine = (value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "");
        if (firstLine.Length <= length) return firstLine;
        return firstLine.Substring(0, length).TrimEnd() + "…";
    }
}

/// <summary>
/// One cell placement: Index selects a control from the pool passed to MilelixTableLayout.Rebuild,
/// and both spans default to a single cell.
/// </summary>
internal struct MilelixTablePosition {
    internal readonly int Index, Column, Row, ColumnSpan, RowSpan;

    internal MilelixTablePosition(int index, int column, int row,
        int columnSpan = 1, int rowSpan = 1) {
        Index = index; Column = column; Row = row;
        ColumnSpan = columnSpan; RowSpan = rowSpan;
    }
}

/// <summary>
/// A validated grid description: the constructor rejects out-of-range, duplicate-index or
/// overlapping placements, so Rebuild can apply it without further geometry checks. Cells need not
/// all be covered.
/// </summary>
internal sealed class MilelixTableMap {
    internal readonly int Columns, Rows;
    internal readonly MilelixTablePosition[] Positions;

    /// <summary>
    /// Spans are checked as ColumnSpan &gt; columns - Column, so a huge span cannot overflow the
    /// sum. Each covered cell is keyed as row * columns + column in a long: in a 3-column grid, row
    /// 1 column 2 is key 5, and a second placement touching it throws.
    /// </summary>
    internal MilelixTableMap(int columns, int rows,
        params MilelixTablePosition[] positions) {
        if (columns < 1 || rows < 1 || positions == null)
            throw new ArgumentException("Invalid table size.");
        var indexes = new HashSet<int>();
        var occupied = new HashSet<long>();
        foreach (var position in positions) {
            if (position.Index < 0 || !indexes.Add(position.Index) ||
                position.Column < 0 || position.Row < 0 ||
                position.ColumnSpan < 1 || position.RowSpan < 1 ||
                position.Column >= columns || position.Row >= rows ||
                position.ColumnSpan > columns - position.Column ||
                position.RowSpan > rows - position.Row)
                throw new ArgumentException("Invalid table position or span.");
            for (int row = position.Row;
                row < position.Row + position.RowSpan; row++)
                for (int column = position.Column;
                    column < position.Column + position.ColumnSpan; column++)
                    if (!occupied.Add((long)row * columns + column))
                        throw new ArgumentException("Table cells overlap.");
        }
        Columns = columns; Rows = rows;
        // Cloned so later changes to the caller's array cannot alter the validated map.
        Positions = (MilelixTablePosition[])positions.Clone();
    }

    /// <summary>
    /// Lays count items left to right in rows of columns items. Seven items in 3 columns give (7 +
    /// 2) / 3 = 3 rows, with item 4 at column 1, row 1. The map declares columns + 1 columns,
    /// leaving the last one with no placement, so Rebuild needs columns + 1 ColumnStyles. A count
    /// of zero still yields one row.
    /// </summary>
    internal static MilelixTableMap Packed(int count, int columns) {
        if (count < 0 || columns < 1)
            throw new ArgumentException("Invalid action count.");
        return new MilelixTableMap(columns + 1, Math.Max(1,
            (count + columns - 1) / columns),
            Enumerable.Range(0, count).Select(i =>
                new MilelixTablePosition(i, i % columns, i / columns)).ToArray());
    }

    /// <summary>
    /// Items 0 to 2 sit on row 0; items 3 (fresh) and 4 (installer) are optional. Wide mode keeps
    /// everything on one five-column row. Otherwise the grid has three columns, and each optional
    /// item gets its own full-width row, so fresh and installer together give three rows.
    /// </summary>
    internal static MilelixTableMap LogRange(bool wide, bool fresh, bool installer) {
        var positions = new List<MilelixTablePosition> {
            new MilelixTablePosition(0, 0, 0), new MilelixTablePosition(1, 1, 0),
            new MilelixTablePosition(2, 2, 0)
        };
        int row = 1;
        if (fresh)
            positions.Add(wide ? new MilelixTablePosition(3, 3, 0) :
                new MilelixTablePosition(3, 0, row++, 3, 1));
        if (installer)
            positions.Add(wide ? new MilelixTablePosition(4, 4, 0) :
                new MilelixTablePosition(4, 0, row++, 3, 1));
        return new MilelixTableMap(wide ? 5 : 3, wide ? 1 : row, positions.ToArray());
    }

    /// <summary>
    /// Two items side by side in a 2x1 grid, or, when stacked, one above the other in a 1x2 grid.
    /// </summary>
    internal static MilelixTableMap Pair(bool stacked) {
        return new MilelixTableMap(stacked ? 1 : 2, stacked ? 2 : 1,
            new MilelixTablePosition(0, 0, 0),
            new MilelixTablePosition(1, stacked ? 0 : 1, stacked ? 1 : 0));
    }

    /// <summary>
    /// Always two columns. Item 1 exists only when action is true and sits beside item 0, or under
    /// it in a second row when stacked. Stacked without an action stays one row.
    /// </summary>
    internal static MilelixTableMap Result(bool stacked, bool action) {
        var positions = new List<MilelixTablePosition>{
            new MilelixTablePosition(0, 0, 0)
        };
        if (action)
            positions.Add(new MilelixTablePosition(1,
                stacked ? 0 : 1, stacked ? 1 : 0));
        return new MilelixTableMap(2, stacked && action ? 2 : 1, positions.ToArray());
    }
}

// Reuses controls. Hide first, detach before attach.
internal static class MilelixTableLayout {
    /// <summary>
    /// One hidden holding panel per table, kept in a ConditionalWeakTable so the entry does not
    /// keep the table alive. Controls the current map does not place stay parked here.
    /// </summary>
    private static readonly ConditionalWeakTable<TableLayoutPanel, Panel>
        Parking = new ConditionalWeakTable<TableLayoutPanel, Panel>();

    /// <summary>
    /// The parking panel is never added to a form. It is disposed with its owner table, which also
    /// disposes any controls still parked in it.
    /// </summary>
    private static Panel CreateParking(TableLayoutPanel owner) {
        var parking = new Panel {
            Visible = false, TabStop = false, Size = Size.Empty
        };
        owner.Disposed += (sender, e) => parking.Dispose();
        return parking;
    }

    /// <summary>
    /// all is every control this table manages, pool is the subset that position indexes address,
    /// and columns must give one style per map column. Every argument is validated before anything
    /// changes, so a bad argument leaves the panel untouched.
    /// </summary>
    internal static void Rebuild(TableLayoutPanel panel, Control[] all,
        Control[] pool, MilelixTableMap map,
        params ColumnStyle[] columns) {
        if (panel == null || all == null || pool == null ||
            map == null || columns == null ||
            columns.Length != map.Columns)
            throw new ArgumentException
                ("Table configuration is incomplete.");
        var owned = new HashSet<Control>(all);
        // Rejects a null in all, duplicates in all (they shrink the set below all.Length), and any
        // pool entry that is not in all.
        if (owned.Contains(null) || owned.Count != all.Length ||
            pool.Any(control => !owned.Contains(control)))
            throw new ArgumentException("Invalid table control set.");
        var used = new HashSet<Control>();
        // Each position must index into pool, and no control may be placed twice, even through two
        // indexes that hold the same control.
        foreach (var position in map.Positions)
            if (position.Index >= pool.Length ||
                !used.Add(pool[position.Index]))
                throw new ArgumentException
                    ("Invalid or repeated table control.");
        // Only managed controls are moved out below, so any other child would stay in
        // panel.Controls beside the newly placed ones.
        if (panel.Controls.Cast<Control>().Any(control =>
            !owned.Contains(control)))
            throw new ArgumentException
                ("Table contains an unmanaged control.");

        // Created on first use for this panel and reused on later rebuilds.
        var parking = Parking.GetValue(panel, CreateParking);
        Form owner = panel.FindForm();
        // Saved so the finally block can restore them, but only for controls that are still on the
        // same form afterwards.
        IButtonControl oldAccept = owner == null ? null : owner.AcceptButton;
        IButtonControl oldCancel = owner == null ? null : owner.CancelButton;
        Control oldActive = owner == null ? null : owner.ActiveControl;
        Control oldParent = panel.Parent;
        // Layout is suspended on the parent, the table and the parking panel, so the whole move
        // settles in one pass.
        if (oldParent != null) oldParent.SuspendLayout();
        panel.SuspendLayout();
        parking.SuspendLayout();
        try {
            // AddRows means adding a control to a grid that is already full adds rows instead of
            // failing.
            panel.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            // Every managed control is hidden and moved to parking first, so the table is empty
            // before its styles and size change.
            foreach (var control in all) {
                control.Visible = false;
                if (control.Parent != parking)
                    parking.Controls.Add(control);
            }
            // Column styles come from the caller, while rows always split the height equally:
            // three rows get 33.3 percent each.
            panel.ColumnStyles.Clear();
            panel.RowStyles.Clear();
            panel.ColumnCount = map.Columns;
            panel.RowCount = map.Rows;
            foreach (var style in columns)
                panel.ColumnStyles.Add(style);
            for (int row = 0; row < map.Rows; row++)
                panel.RowStyles.Add(new RowStyle
                    (SizeType.Percent, 100f / map.Rows));
            // Span and cell are set before Controls.Add, so the control lands in its mapped cell;
            // adding it to panel.Controls also takes it out of parking.
            foreach (var position in map.Positions) {
                var control = pool[position.Index];
                panel.SetColumnSpan(control, position.ColumnSpan);
                panel.SetRowSpan(control, position.RowSpan);
                panel.SetCellPosition(control,
                    new TableLayoutPanelCellPosition
                        (position.Column, position.Row));
                panel.Controls.Add(control);
                // Pool controls the map does not reference stay hidden in parking.
                control.Visible = true;
            }
        } finally {
            // Nested finally blocks let the parent resume and the form state be restored even if
            // an earlier resume throws.
            parking.ResumeLayout(false);
            try {
                panel.ResumeLayout(true);
            } finally {
                if (oldParent != null)
                    oldParent.ResumeLayout(true);
                // A saved button that now sits in parking has no form, so that property is cleared
                // rather than kept; one still on this form is put back.
                if (owner != null && !owner.IsDisposed) {
                    var oldAcceptControl = oldAccept as Control;
                    var oldCancelControl = oldCancel as Control;
                    owner.AcceptButton = oldAcceptControl != null &&
                        oldAcceptControl.FindForm() == owner ?
                        oldAccept : null;
                    owner.CancelButton = oldCancelControl != null &&
                        oldCancelControl.FindForm() == owner ?
                        oldCancel : null;
                    // CanSelect excludes hidden controls, so a parked control is never made
                    // active.
                    if (oldActive != null &&
                        oldActive.FindForm() == owner &&
                        oldActive.CanSelect)
                        owner.ActiveControl = oldActive;
                }
            }
        }
    }
}

/// <summary>
/// Shared palette and font source. Fonts use the embedded family when it loaded and has the
/// requested style; otherwise they are Tahoma.
/// </summary>
internal static class MilelixTheme {
        private const string FontFamilyName = "Vazirmatn";
        internal static readonly Color Accent = Color.FromArgb(246, 73, 8);
        internal static readonly Color AccentHover = Color.FromArgb(255, 102, 43);
        internal static readonly Color AccentPressed = Color.FromArgb(214, 60, 4);
        internal static readonly Color AccentText = Color.FromArgb(184, 52, 4);
        internal static readonly Color AccentSoft = Color.FromArgb(254, 237, 229);
        internal static readonly Color OnAccentMuted = Color.FromArgb(255, 226, 212);
        internal static readonly Color Page = Color.FromArgb(242, 243, 245);
        internal static readonly Color Card = Color.White;
        internal static readonly Color Border = Color.FromArgb(204, 204, 204);
        internal static readonly Color Ink = Color.FromArgb(33, 33, 33);
        internal static readonly Color Muted = Color.FromArgb(97, 97, 97);
        internal static readonly Color GridHeader = Color.FromArgb(236, 236, 236);
        internal static readonly Color GridLine = Color.FromArgb(229, 229, 229);
        internal static readonly Color SuccessSoft = Color.FromArgb(232, 245, 233);
        /// <summary>
        /// Sync guards the one-time load. loaded is set before the attempt, so a failed load is
        /// never retried and family stays null.
        /// </summary>
        private static readonly object Sync = new object();
        private static PrivateFontCollection fonts;
        private static FontFamily family;
        private static bool loaded;

        /// <summary>
        /// Registers the same font memory with GDI as well as with the private collection.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(
            IntPtr font, uint length, IntPtr reserved, ref uint fonts);

        /// <summary>
        /// Point-sized overload of the method below.
        /// </summary>
        internal static Font UiFont(float size, FontStyle style = FontStyle.Regular) {
            return UiFont(size, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Uses the embedded family only if it offers the requested style. Otherwise, or if the
        /// Font constructor throws ArgumentException, it returns Tahoma with the same size, style
        /// and unit. Each call returns a new Font that the caller must dispose.
        /// </summary>
        internal static Font UiFont(float size, FontStyle style, GraphicsUnit unit) {
            FontFamily family = Family();
            if (family != null && family.IsStyleAvailable(style)) {
                try {
                    return new Font(family, size, style, unit);
                } catch (ArgumentException) {
                    // Fall through to Tahoma.
                }
            }
            return new Font("Tahoma", size, style, unit);
        }

        /// <summary>
        /// Loads the embedded Regular and Bold files once under the lock and returns the family
        /// named Vazirmatn. A missing resource is skipped, and any exception leaves null for the
        /// rest of the process.
        /// </summary>
        private static FontFamily Family() {
            lock (Sync) {
                if (loaded) return family;
                loaded = true;
                try {
                    fonts = new PrivateFontCollection();
                    foreach (string file in new[] { "Vazirmatn-Regular.ttf", "Vazirmatn-Bold.ttf" }) {
                        byte[] raw;
                        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(file)) {
                            if (stream == null) continue;
                            raw = new byte[stream.Length];
                            int offset = 0, read;
                            // Loops because Stream.Read may return fewer bytes than asked,
                            // stopping at the declared length or at end of stream.
                            while (offset < raw.Length && (read = stream.Read(raw, offset, raw.Length - offset)) > 0)
                                offset += read;
                        }
                        // The bytes are copied into unmanaged memory, and that same buffer is
                        // handed to both the private collection and GDI.
                        IntPtr buffer = Marshal.AllocCoTaskMem(raw.Length);
                        Marshal.Copy(raw, 0, buffer, raw.Length);
                        fonts.AddMemoryFont(buffer, raw.Length);
                        uint count = 0;
                        AddFontMemResourceEx(buffer, (uint)raw.Length, IntPtr.Zero, ref count);
                    }
                    // If several families match the name, the last one wins.
                    foreach (FontFamily candidate in fonts.Families) {
                        if (String.Equals(candidate.Name, FontFamilyName, StringComparison.OrdinalIgnoreCase))
                            family = candidate;
                    }
                } catch (Exception) { family = null; }
                return family;
            }
        }
    }

/// <summary>
/// Sync state derived from a status command's text output, with the parsed fields and the
/// user-facing text built from them.
/// </summary>
internal sealed class WindowsTimeStatus {
    internal WindowsTimeSyncState State;
    internal string Source;
    internal int? LeapIndicator;
    internal int? Stratum;
    internal int? LastSyncError;

    /// <summary>
    /// Only an unsynchronized clock or an unavailable service calls for the repair button; access
    /// or command failures do not.
    /// </summary>
    internal bool NeedsRepair {
        get {
            return State == WindowsTimeSyncState.Unsynchronized ||
                State == WindowsTimeSyncState.ServiceUnavailable;
        }
    }

    /// <summary>
    /// Only the unsynchronized text adds Source, and only when it is not blank; states not listed
    /// fall to the unrecognized-output text.
    /// </summary>
    internal string Finding {
        get {
            switch (State) {
                case WindowsTimeSyncState.Unsynchronized:
                    return "ویندوز با منبع زمان شبکه همگام نشده است." +
                        (String.IsNullOrWhiteSpace(Source) ? "" : " منبع گزارش\u200Cشده: " + Source + ".");
                case WindowsTimeSyncState.Synchronized:
                    return "ویندوز وضعیت همگام با منبع «" + Source + "» را گزارش می\u200Cکند؛ دقت فعلی ساعت جداگانه اندازه\u200Cگیری می\u200Cشود.";
                case WindowsTimeSyncState.ServiceUnavailable:
                    return "سرویس ساعت ویندوز اجرا نیست یا در دسترس نیست.";
                case WindowsTimeSyncState.AccessDenied:
                    return "مجوز خواندن وضعیت همگام\u200Cسازی ساعت صادر نشد.";
                case WindowsTimeSyncState.CommandFailed:
                    return "فرمان خواندن وضعیت همگام\u200Cسازی کامل نشد.";
                default:
                    return "وضعیت همگام\u200Cسازی ویندوز از این خروجی قابل تشخیص نیست.";
            }
        }
    }

    /// <summary>
    /// When repair is needed, returns text naming the numbered RepairClock button. A network hint
    /// is appended only when verification reports no response or failed name resolution. Otherwise
    /// it returns verification.Guidance, or a generic line when verification is null.
    /// </summary>
    internal string Guidance(TimeVerificationResult verification) {
        string networkHint = verification != null &&
            (verification.State == TimeVerificationState.NoResponse ||
             verification.State == TimeVerificationState.NameResolutionFailed) ?
            " اگر پاسخ دریافت نشد، با اینترنت دیگری مانند نقطه اتصال تلفن دوباره امتحان کنید. مدیر شبکه باید رفت\u200Cوبرگشت NTP روی UDP 123، فایروال و مسیر شبکه را بررسی کند؛ این آزمایش محل مسدودی را مشخص نمی\u200Cکند." : "";
        if (!NeedsRepair) {
            if (verification != null)
                return verification.Guidance;
            return "نتیجه آزمون مستقل دقت ساعت را نیز بررسی کنید.";
        }
        return "دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.RepairClock) +
            " «اصلاح ساعت و تنظیم تهران» را بزنید. در رایانه سازمانی، منبع زمان باید توسط مدیر شبکه بررسی شود." + networkHint;
    }

    /// <summary>
    /// Checks run in order: null command, access denied, service not running, any other failure,
    /// and only a clean exit is parsed. Exit code 1062, its HRESULT form -2147023834 (0x80070426
    /// read as a signed int), or that hex text in the output all mean the service is unavailable.
    /// </summary>
    internal static WindowsTimeStatus Analyze(CommandResult command) {
        var status = new WindowsTimeStatus();
        if (command == null)
            return status;
        if (MilelixTimeVerification.IsAccessDenied(command)) {
            status.State = WindowsTimeSyncState.AccessDenied;
            return status;
        }
        string output = command.Output ?? "";
        if (command.ExitCode == 1062 || command.ExitCode == -2147023834 ||
            Regex.IsMatch(output, "\\b0x80070426\\b", RegexOptions.IgnoreCase)) {
            status.State = WindowsTimeSyncState.ServiceUnavailable;
            return status;
        }
        if (command.TimedOut || command.ExitCode != 0) {
            status.State = WindowsTimeSyncState.CommandFailed;
            return status;
        }
        status.Source = Field(output, "Source");
        status.LeapIndicator = Number(output, "Leap Indicator");
        status.Stratum = Number(output, "Stratum");
        status.LastSyncError = Number(output, "Last Sync Error");
        // A local CMOS or free-running source, leap indicator 3 or stratum 0 or 16 and above mark
        // the clock unsynchronized, even when other fields look valid.
        bool localClock =
            String.Equals(status.Source, "Local CMOS Clock", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(status.Source, "Free-running System Clock", StringComparison.OrdinalIgnoreCase);
        // Synchronized needs all of these: leap 0 to 2, stratum 1 to 15, a non-blank source other
        // than unspecified, and no nonzero last sync error. A missing leap or stratum makes these
        // nullable comparisons false, so it can never yield Synchronized. Output that fits neither
        // branch keeps State at its default value.
        if (localClock || status.LeapIndicator == 3 || status.Stratum == 0 || status.Stratum >= 16) {
            status.State = WindowsTimeSyncState.Unsynchronized;
        } else if (status.LeapIndicator >= 0 && status.LeapIndicator <= 2 &&
            status.Stratum >= 1 && status.Stratum <= 15 &&
            !String.IsNullOrWhiteSpace(status.Source) &&
            !String.Equals(status.Source, "unspecified", StringComparison.OrdinalIgnoreCase) &&
            (!status.LastSyncError.HasValue || status.LastSyncError == 0)) {
            status.State = WindowsTimeSyncState.Synchronized;
        }
        return status;
    }

    /// <summary>
    /// Matches, case-insensitively, the first line that starts with name, optional spaces and a
    /// colon, and returns the rest of that line trimmed. "  Stratum: 3 (secondary reference)"
    /// yields "3 (secondary reference)"; no matching line gives null.
    /// </summary>
    private static string Field(string text, string name) {
        Match match = Regex.Match(text, "^\\s*" + Regex.Escape(name) + "\\s*:\\s*([^\\r\\n]*)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!match.Success)
            return null;
        return match.Groups[1].Value.Trim();
    }

    /// <summary>
    /// Converts Persian and Arabic-Indic digits to ASCII, then takes leading digits only if
    /// whitespace, "(" or the end follows. "3 (secondary reference)" and "۳" give 3, while "0x1",
    /// "-1" or a value beyond int range give null.
    /// </summary>
    private static int? Number(string text, string name) {
        string value = Field(text, name);
        if (value == null)
            return null;
        value = Regex.Replace(value, "[۰-۹٠-٩]", m =>
            ((int)Char.GetNumericValue(m.Value[0])).ToString(CultureInfo.InvariantCulture));
        Match match = Regex.Match(value, "\\A([0-9]+)(?:\\s|\\(|$)");
        int number;
        if (!match.Success || !Int32.TryParse(match.Groups[1].Value, NumberStyles.None,
            CultureInfo.InvariantCulture, out number))
            return null;
        return number;
    }
}

/// <summary>
/// Outcome of an independent clock-accuracy measurement against Server; WindowsTimeStatus.Guidance
/// reads it when building its own advice.
/// </summary>
internal sealed class TimeVerificationResult {
    internal TimeVerificationState State;
    internal int SampleCount;
    internal int RejectedSamples;
    internal int Attempts;
    internal double MaximumOffset;
    internal double SignedOffset;
    internal string Format;
    internal int ExitCode;
    internal bool TimedOut;
    internal string ResolvedAddress;
    internal int TimeoutSamples;
    internal bool UsedFallback;
    internal string CustomFinding;
    /// <summary>
    /// Defaults to time.windows.com, and the Finding texts name whichever server is set.
    /// </summary>
    internal string Server = "time.windows.com";

    /// <summary>
    /// True only for the two states that carry a measured offset.
    /// </summary>
    internal bool HasMeasuredPair {
        get {
            return State == TimeVerificationState.Verified ||
                State == TimeVerificationState.OffsetTooLarge;
        }
    }

    /// <summary>
    /// A non-null CustomFinding replaces every state text. Offsets print with two decimals in
    /// invariant culture, so 1.234 shows as 1.23. NoResponse reports a timeout on its own and
    /// otherwise adds ResolvedAddress when known; any unlisted state reports SampleCount.
    /// </summary>
    internal string Finding {
        get {
            if (CustomFinding != null)
                return CustomFinding;
            switch (State) {
                case TimeVerificationState.Verified:
                    return "دو نمونه آخر از " + Server + " دریافت شد؛ بیشترین اختلاف آن\u200Cها " +
                        MaximumOffset.ToString("F2", CultureInfo.InvariantCulture) + " ثانیه و در محدوده ۵ ثانیه بود.";
                case TimeVerificationState.OffsetTooLarge:
                    return "اختلاف ساعت هنوز بیش از ۵ ثانیه است؛ بیشترین اختلاف دو نمونه آخر " +
                        MaximumOffset.ToString("F2", CultureInfo.InvariantCulture) + " ثانیه بود.";
                case TimeVerificationState.AccessDenied:
                    return "ویندوز اجازه اجرای بررسی دقت ساعت را نداد؛ بررسی متوقف شد.";
                case TimeVerificationState.CommandFailed:
                    return "فرمان بررسی ساعت خطا گزارش کرد؛ دقت ساعت قابل تأیید نیست." +
                        (ExitCode == 0 ? "" : " کد خروج: " + ExitCode + ".");
                case TimeVerificationState.NameResolutionFailed:
                    return "تبدیل نام " + Server + " به نشانی شبکه در آزمون دقت ساعت انجام نشد.";
                case TimeVerificationState.NoResponse:
                    if (TimedOut)
                        return "مهلت اجرای آزمون مستقل دقت ساعت پایان یافت؛ اندازه\u200Cگیری کامل نشد.";
                    return "از " + Server + " پاسخ زمان دریافت نشد؛ دقت ساعت هنوز تأیید نشده است." +
                        (String.IsNullOrEmpty(ResolvedAddress) ? "" :
                            " نام سرور به " + ResolvedAddress + " تبدیل شد؛ درخواست\u200Cهای زمان بی\u200Cپاسخ ماندند.");
                case TimeVerificationState.UnrecognizedOutput:
                    return "قالب خروجی بررسی ساعت در این ویندوز قابل خواندن نبود؛ دقت ساعت قابل تأیید نیست.";
                case TimeVerificationState.UnstableSamples:
                    return "اندازه\u200Cگیری زمان پایدار نبود یا تأخیر شبکه بیش از حد بود؛ دقت ساعت قابل تأیید نیست.";
                default:
                    return "تعداد نمونه قابل استفاده: " + SampleCount + ". دو نمونه متوالی برای تأیید دقت ساعت لازم است.";
            }
        }
    }

    /// <summary>
    /// Depends only on State and ignores CustomFinding; UnrecognizedOutput and CommandFailed share
    /// one message.
    /// </summary>
    internal string Guidance {
        get {
            switch (State) {
                case TimeVerificationState.Verified:
                    return "درسان\u200Cدسک را ببندید و دوباره باز کنید. اگر خطای ساعت باقی ماند، گزارش را برای پشتیبانی بفرستید.";
                case TimeVerificationState.OffsetTooLarge:
                    return "ویندوز ممکن است ساعت را تدریجی اصلاح کند. کمی بعد «بررسی کامل» را اجرا کنید. اگر اختلاف باقی ماند، گزارش ساعت را برای پشتیبانی بفرستید.";
                case TimeVerificationState.AccessDenied:
                    return "با مدیر سیستم درباره مجوز اجرای بررسی ساعت یا سیاست شبکه تماس بگیرید. محدودیت ویندوز دور زده نمی\u200Cشود.";
                case TimeVerificationState.UnrecognizedOutput:
                case TimeVerificationState.CommandFailed:
                    return "فایل Maintenance-Result.txt را برای بررسی قالب خروجی و کد خطا بفرستید. این نتیجه به\u200Cتنهایی خرابی ساعت یا بسته\u200Cبودن پورت را ثابت نمی\u200Cکند.";
                case TimeVerificationState.NoResponse:
                    return "«بررسی دوباره ساعت» را بزنید یا بررسی کامل را اجرا کنید. لازم نیست تنظیمات ساعت دوباره تغییر کند. اگر پاسخ نرسید، گزارش اجرا را برای پشتیبانی بفرستید؛ این نتیجه خرابی ساعت یا بسته بودن پورت را ثابت نمی\u200Cکند.";
                case TimeVerificationState.NameResolutionFailed:
                    return "اتصال شبکه و تنظیمات تبدیل نام سرور را بررسی کنید؛ در شبکه سازمانی از مدیر شبکه کمک بگیرید. سپس اندازه\u200Cگیری ساعت را دوباره اجرا کنید.";
                default:
                    return "کمی بعد «بررسی کامل» را اجرا کنید. برای تکرار اندازه\u200Cگیری، نیازی به تغییر دوباره تنظیمات ساعت نیست.";
            }
        }
    }
}
}
