/*
 * Builds the troubleshooting window: an accent header docked above a scrolling viewport that holds
 * one single-column table of footer actions, maintenance tools, a progress bar, status labels, the
 * results grid, a details pane and a privacy note. The constructor only creates, styles and wires
 * controls. Scans run on a BackgroundWorker, and the click and worker handlers it hooks up live in
 * other parts of the partial class. On Shown the window registers with Program.Instance and
 * shrinks to fit the screen. It then runs a queued startup maintenance action, auto-starts the
 * reinstall, or focuses the run button and checks for a tool update. User closes are refused while
 * updateInProgress is set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PrilaVia {
  sealed partial class DiagnosticForm : Form {
    public DiagnosticForm(bool autoStartReinstall = false) {
      // Layout is suspended so the many style and child changes below are laid out once, by the
      // ResumeLayout and PerformLayout pair at the end.
      SuspendLayout();
      this.autoStartReinstall = autoStartReinstall;
      Text = "عیب\u200cیاب درسان\u200cدسک";
      StartPosition = FormStartPosition.CenterScreen;
      Size = new Size(1080, 790);
      MinimumSize = new Size(400, 360);
      BackColor = PageBackground;
      Font = MilelixTheme.UiFont(9F);
      RightToLeft = RightToLeft.Yes;
      // Text reads right to left, but RightToLeftLayout is off, so the form's own coordinates and
      // non-client area are not mirrored.
      RightToLeftLayout = false;
      AutoScaleDimensions = new SizeF(96F, 96F);
      // Sizes here are design values at 96 DPI and are scaled to the monitor's DPI when the form
      // is created.
      AutoScaleMode = AutoScaleMode.Dpi;
      // A failure to read the executable's icon is ignored and the form keeps the default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

      var header = BuildHeader();

      var body = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        BackColor = PageBackground,
        Padding = new Padding(18, 13, 18, 10),
        ColumnCount = 1,
        RowCount = 9,
        RightToLeft = RightToLeft.Yes,
      };
      mainBody = body;
      // Dock is cleared right after the initializer set Fill, so the body's size is not tied to
      // the viewport. The AutoScroll viewport can then show scroll bars when the body is larger
      // than the visible area. The body is sized by ApplyResponsiveLayout on viewport resize.
      body.Dock = DockStyle.None;
      body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      // Row map, as filled below: 0 footer actions, 1 maintenance tools, 2 progress bar, 3 status
      // labels, 4 results grid, 5 details header, 6 details box, 8 note. The two percent rows
      // split the leftover height 56 to 44 between the grid and the details box.
      body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
      body.RowStyles.Add(new RowStyle(SizeType.Absolute, 156F));
      body.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
      body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
      body.RowStyles.Add(new RowStyle(SizeType.Percent, 56F));
      body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
      body.RowStyles.Add(new RowStyle(SizeType.Percent, 44F));
      body.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
      body.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));

      var maintenance = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 3,
        GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
        Margin = Padding.Empty,
        RightToLeft = RightToLeft.Yes,
      };
      mainMaintenance = maintenance;
      maintenance.ColumnStyles.Add(
        new ColumnStyle(SizeType.Percent, 100F));
      maintenance.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
      maintenance.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      // This row starts at zero height, so the data actions placed in it take no space unless this
      // row style is changed.
      maintenance.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
      helpToolTip = new ToolTip();
      var repairs = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 1,
        RightToLeft = RightToLeft.Yes,
        Margin = Padding.Empty,
      };
      mainRepairs = repairs;
      SetSingleRowLayout(repairs);
      reinstallButton = MakeButton(ReinstallButtonCaption, 240);
      fullUninstallButton = MakeButton(
        MilelixButtonNumbers.Label(MilelixButtonId.FullUninstall), 260);
      fullUninstallButton.Click += FullUninstallClick;
      // The reinstall button gets the accent border, text and hover colours on a card background
      // so it stands apart from the other MakeButton buttons.
      reinstallButton.Enabled = true;
      reinstallButton.BackColor = MilelixTheme.Card;
      reinstallButton.ForeColor = MilelixTheme.AccentText;
      reinstallButton.Font = MilelixTheme.UiFont(9F, FontStyle.Bold);
      reinstallButton.FlatAppearance.BorderColor = MilelixTheme.Accent;
      reinstallButton.AccessibleDescription =
        "دریافت یا استفاده از فایل نصب معتبر و اجرای نصب نسخه جدید";
      reinstallButton.FlatAppearance.MouseOverBackColor =
        MilelixTheme.AccentSoft;
      reinstallButton.FlatAppearance.MouseDownBackColor =
        MilelixTheme.OnAccentMuted;
      helpToolTip.SetToolTip(reinstallButton,
        "بک\u200cآپ config، حذف نسخه\u200cهای قبلی و باقی\u200cمانده\u200cها، نصب نسخه جدید و بازیابی خودکار config؛ فقط config پشتیبان\u200cگیری می\u200cشود.");
      helpToolTip.SetToolTip(fullUninstallButton,
        "بک\u200cآپ config، سپس حذف همه نسخه\u200cها، سرویس و پوشه\u200cهای داده درسان\u200cدسک؛ برای نصب دوباره از "
        + MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + " استفاده کنید.");
      repairTimeButton = MakeButton(
        MilelixButtonNumbers.Label(MilelixButtonId.RepairClock), 240);
      repairTimeButton.Enabled = true;
      helpToolTip.SetToolTip(repairTimeButton,
        "با تأیید شما: انتخاب تهران، فعال\u200cکردن همگام\u200cسازی ساعت ویندوز و بررسی اختلاف زمان؛ تنظیمات سازمانی تغییر نمی\u200cکنند.");
      dnsButton = MakeButton(
        MilelixButtonNumbers.Label(MilelixButtonId.CheckDns), 230);
      dnsButton.Click += DnsClick;
      networkSettingsButton = MakeButton(
        MilelixButtonNumbers.Label(MilelixButtonId.NetworkTargets), 230);
      networkSettingsButton.Click += NetworkSettingsClick;
      codecGuideButton = MakeButton(
        MilelixButtonNumbers.Label(MilelixButtonId.CodecGuide), 250);
      codecGuideButton.Click += CodecGuideClick;
      helpToolTip.SetToolTip(codecGuideButton,
        "تشخیص کدک توسط درسان، تست سرعت تا سایت درسان و پیشنهاد جداگانه برای ارسال و دریافت تصویر.");
      installerFolderButton = MakeButton(
        MilelixButtonNumbers.Label(MilelixButtonId.InstallerFolder), 200);
      installerFolderButton.Click += InstallerFolderClick;
      helpToolTip.SetToolTip(installerFolderButton,
        "پوشهٔ فایل نصبی را که دانلود شده باز می\u200cکند. اگر نصب نیمه\u200cکاره ماند، روی همین فایل دوبار کلیک کنید تا نصب انجام شود.");

      // This is built by hand rather than with MakeButton so it can be borderless on the page
      // background and read as a toggle link. UseMnemonic is off so an ampersand in the caption
      // shows literally.
      moreToolsButton = new Button {
        Dock = DockStyle.Fill,
        FlatStyle = FlatStyle.Flat,
        RightToLeft = RightToLeft.Yes,
        TextAlign = ContentAlignment.MiddleLeft,
        UseCompatibleTextRendering = true,
        UseVisualStyleBackColor = false,
        UseMnemonic = false,
        BackColor = PageBackground,
        ForeColor = AccentColor,
        Font = MilelixTheme.UiFont(9F, FontStyle.Bold),
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 3, 0, 3),
        TabIndex = 4,
      };
      moreToolsButton.FlatAppearance.BorderSize = 0;
      moreToolsButton.FlatAppearance.MouseOverBackColor =
        MilelixTheme.AccentSoft;
      // Each click flips toolsOpen, refreshes the caption to match, and re-runs the responsive
      // layout that decides how the tool area is shown.
      moreToolsButton.Click += (s, e) => {
        toolsOpen = !toolsOpen;
        UpdateMoreToolsCaption();
        ApplyResponsiveLayout();
      };
      helpToolTip.SetToolTip(moreToolsButton,
        "ابزارهای جداگانه با شماره ۵ تا ۱۳؛ پشتیبانی ممکن است شمارهٔ یکی از آن\u200cها را به شما بگوید.");
      // Called once here so the caption matches the initial toolsOpen value before the first
      // click.
      UpdateMoreToolsCaption();
      // Starts hidden. It is styled like the more-tools toggle, but in amber and right-aligned,
      // and is shown only when there is a DNS or hosts change to revert.
      undoDnsButton = new Button {
        Dock = DockStyle.Fill,
        FlatStyle = FlatStyle.Flat,
        RightToLeft = RightToLeft.Yes,
        TextAlign = ContentAlignment.MiddleRight,
        UseCompatibleTextRendering = true,
        UseVisualStyleBackColor = false,
        UseMnemonic = false,
        BackColor = PageBackground,
        ForeColor = Color.FromArgb(128, 78, 0),
        Font = MilelixTheme.UiFont(9F),
        Cursor = Cursors.Hand,
        Margin = new Padding(0, 3, 0, 3),
        Text = "↶  برگرداندن تغییر DNS / hosts",
        Visible = false,
      };
      // The accessible name is copied from the caption, arrow glyph included.
      undoDnsButton.AccessibleName = undoDnsButton.Text;
      undoDnsButton.FlatAppearance.BorderSize = 0;
      undoDnsButton.FlatAppearance.MouseOverBackColor =
        Color.FromArgb(255, 239, 209);
      undoDnsButton.Click += UndoDnsClick;
      helpToolTip.SetToolTip(undoDnsButton,
        "آخرین تغییری که عیب\u200cیاب در DNS کارت شبکه یا فایل hosts داده است برگردانده می\u200cشود.");
      var secondaryActions = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        ColumnCount = 2,
        RowCount = 1,
        Margin = Padding.Empty,
        RightToLeft = RightToLeft.Yes,
      };
      secondaryActions.ColumnStyles.Add(
        new ColumnStyle(SizeType.Percent, 55F));
      secondaryActions.ColumnStyles.Add(
        new ColumnStyle(SizeType.Percent, 45F));
      // This row holds the more-tools toggle in the 55% column and the undo button in the 45%
      // column. It sits in maintenance row 0, above the repair buttons and the data actions.
      SetSingleRowLayout(secondaryActions);
      secondaryActions.Controls.Add(moreToolsButton, 0, 0);
      secondaryActions.Controls.Add(undoDnsButton, 1, 0);
      maintenance.Controls.Add(secondaryActions, 0, 0);
      maintenance.Controls.Add(repairs, 0, 1);
      maintenance.Controls.Add(BuildDataActions(), 0, 2);
      body.Controls.Add(maintenance,
        0, 1);

      // The bar runs 0 to 100 and, with RightToLeftLayout on, fills from the right.
      progressBar = new ProgressBar {
        Dock = DockStyle.Fill,
        Minimum = 0,
        Maximum = 100,
        RightToLeft = RightToLeft.Yes, RightToLeftLayout = true,
        Style = ProgressBarStyle.Continuous,
      };
      body.Controls.Add(progressBar, 0, 2);

      var status = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        ColumnCount = 2,
        RowCount = 1,
        Margin = Padding.Empty,
        RightToLeft = RightToLeft.Yes,
      };
      mainStatus = status;
      // The progress text gets roughly two thirds of the status row and the bold summary the rest.
      // Both ellipsize rather than wrap.
      status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 66F));
      status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
      SetSingleRowLayout(status);
      progressLabel = new Label {
        Text = "آماده شروع بررسی",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        UseCompatibleTextRendering = true,
        ForeColor = MutedColor,
        AutoEllipsis = true,
      };
      summaryLabel = new Label {
        Text = string.Empty,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        UseCompatibleTextRendering = true,
        Font = MilelixTheme.UiFont(9F, FontStyle.Bold),
        AutoEllipsis = true,
      };
      status.Controls.Add(progressLabel, 0, 0);
      status.Controls.Add(summaryLabel, 1, 0);
      body.Controls.Add(status, 0, 3);

      resultsGrid = BuildResultsGrid();
      body.Controls.Add(resultsGrid, 0, 4);
      var detailsHeader = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        ColumnCount = 2,
        RowCount = 1,
        Margin = Padding.Empty,
        RightToLeft = RightToLeft.Yes,
      };
      detailsHeader.ColumnStyles.Add(
        new ColumnStyle(SizeType.Percent, 72F));
      detailsHeader.ColumnStyles.Add(
        new ColumnStyle(SizeType.Percent, 28F));
      SetSingleRowLayout(detailsHeader);
      detailsTitle = new Label {
        Text = "جزئیات نتیجه و راهکار پیشنهادی",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        UseCompatibleTextRendering = true,
        AutoEllipsis = true,
        Font = MilelixTheme.UiFont(9.5F, FontStyle.Bold),
        ForeColor = TextColor,
      };
      // Hidden until a selected result offers a related settings action. OpenSelectedAction, wired
      // below, handles its click.
      actionButton = MakeButton("باز کردن تنظیمات مربوط", 205);
      actionButton.Dock = DockStyle.Fill;
      actionButton.Margin = new Padding(0, 3, 8, 3);
      actionButton.Visible = false;
      detailsHeader.Controls.Add(detailsTitle, 0, 0);
      detailsHeader.Controls.Add(actionButton, 1, 0);
      resultActionsPanel = detailsHeader;
      body.Controls.Add(detailsHeader, 0, 5);
      detailsBox = new RichTextBox {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        BackColor = Color.White,
        BorderStyle = BorderStyle.FixedSingle,
        Font = MilelixTheme.UiFont(9.5F),
        RightToLeft = RightToLeft.Yes,
        Text = "پس از انتخاب هر ردیف، نتیجه و راهکار آن در این بخش نمایش داده می\u200cشود.",
        HideSelection = true,
        DetectUrls = true,
      };
      // Every text change re-applies the alignment. The explicit call after it covers the initial
      // text, which was set in the initializer before this handler was attached.
      detailsBox.TextChanged += (s, e) => { AlignDetailsText(); };
      AlignDetailsText();
      body.Controls.Add(detailsBox, 0, 6);

      var footer = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        RightToLeft = RightToLeft.Yes,
        ColumnCount = 5,
        RowCount = 1,
        Padding = new Padding(0, 0, 0, 6),
        Margin = Padding.Empty,
      };
      runButton = MakeButton(
        MilelixButtonNumbers.Label(MilelixButtonId.Run), 155, primary: true);
      helpToolTip.SetToolTip(runButton,
        "بررسی برنامه، سرویس، لاگ\u200cها و شبکه؛ سپس برای هر مشکل پیداشده، اقدام مناسب با تأیید شما اجرا می\u200cشود. دفعات بعد فقط رخدادهای تازه لاگ بررسی می\u200cشوند.");
      saveButton = MakeButton(MilelixButtonNumbers.Label(MilelixButtonId.SaveSupport), 174);
      helpToolTip.SetToolTip(saveButton,
        "فایل گزارش آخرین بررسی را روی دسکتاپ ذخیره و خلاصهٔ نتیجه را کپی می\u200cکند تا برای پشتیبانی بفرستید.");
      var mainActions = new[] {
        runButton,
        reinstallButton,
        fullUninstallButton,
        saveButton
      };
      // Five columns: one per main action plus a trailing filler. Percent styles are shared out in
      // proportion to their total of 4×20+100 = 180. Each button therefore gets about 20/180 ≈ 11%
      // of the footer width and the filler the remaining ≈ 56%.
      footer.ColumnCount = mainActions.Length + 1;
      SetSingleRowLayout(footer);
      for (int i = 0; i < mainActions.Length; i++) {
        footer.ColumnStyles.Add(
          new ColumnStyle(SizeType.Percent, 20F));
        mainActions[i].Dock = DockStyle.Fill;
        mainActions[i].Margin = new Padding(i == 4 ? 0 : 6, 0, 0, 0);
        // Tab order follows the array: run 0, reinstall 1, full uninstall 2, save 3. The
        // more-tools toggle was given 4.
        mainActions[i].TabIndex = i;
        footer.Controls.Add(mainActions[i], i, 0);
      }
      footer.ColumnCount = mainActions.Length + 1;
      footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      footerActionsPanel = footer;
      body.Controls.Add(footer, 0, 0);

      var note = new Label {
        Text = "هیچ فایلی خودکار ارسال نمی\u200cشود. در بستهٔ پشتیبانی آی\u200cپی\u200cهای عمومی و نام کاربری ویندوز پنهان می\u200cشوند؛ شناسهٔ اتصال برای پشتیبانی می\u200cماند.",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        UseCompatibleTextRendering = true,
        ForeColor = MutedColor,
        Font = MilelixTheme.UiFont(8.25F),
        AutoEllipsis = true,
      };
      body.Controls.Add(note, 0, 8);

      // The viewport opts out of right-to-left, unlike its children. It is the scrolling host for
      // the body table.
      mainViewport = new Panel {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        RightToLeft = RightToLeft.No,
        Margin = Padding.Empty,
        BackColor = PageBackground,
      };
      mainViewport.Controls.Add(body);
      // The order of these two adds matters. WinForms docks from the last-added control first, so
      // the header claims the top 68 pixels and the Fill viewport gets what remains below it.
      Controls.Add(mainViewport);
      Controls.Add(header);
      mainViewport.SizeChanged += (s, e) => ApplyResponsiveLayout();
      resultsGrid.SelectionChanged += ResultsGridSelectionChanged;
      runButton.Click += (s, e) => StartScan(true);
      saveButton.Click += SavePackage;
      reinstallButton.Click += ReinstallButtonClick;
      repairTimeButton.Click += RepairTimeClick;
      detailsBox.LinkClicked += OpenHelpLink;
      actionButton.Click += OpenSelectedAction;
      NumberMainButtons();

      // Scans run off the UI thread. Progress reports arrive through ProgressChanged on the UI
      // thread, and WorkerCompleted finishes the run.
      worker = new BackgroundWorker { WorkerReportsProgress = true };
      worker.DoWork += WorkerDoWork;
      worker.ProgressChanged += WorkerProgressChanged;
      worker.RunWorkerCompleted += WorkerCompleted;
      InitializeActionAvailability();

      // A network-settings load warning is queued with BeginInvoke, so the notice opens after the
      // form has finished showing rather than inside the Shown event.
      Shown += (s, e) => {
        if (!string.IsNullOrEmpty(MilelixNetworkSettings.LoadWarning)) {
          BeginInvoke(new Action(() =>
            MilelixDialogs.Notice(this, "تنظیمات شبکه", MilelixNetworkSettings.LoadWarning,
              DialogTone.Warning)));
        }
      };
      // Pressing Enter anywhere in the form triggers the run button.
      AcceptButton = runButton;
      Shown += DiagnosticFormShown;
      FormClosing += DiagnosticFormClosing;
      ResumeLayout(false);
      PerformLayout();
    }

    /// <summary>
    /// Handles the form's first display. It registers the form with Program.Instance when one
    /// exists, fits the window to the screen, then chooses exactly one startup path.
    /// </summary>
    void DiagnosticFormShown(object sender, EventArgs e) {
      if (Program.Instance != null) { Program.Instance.Attach(this); }
      var work = Screen.FromControl(this).WorkingArea;
        // MinimumSize is clamped first because the form would raise a smaller Size back up to its
        // MinimumSize. Both are capped at the working area less 16 pixels. On a 1366×728 working
        // area, the 1080×790 size becomes 1080×712, and the 400×360 minimum is unchanged.
        MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width - 16),
          Math.Min(MinimumSize.Height, work.Height - 16));
        Size = new Size(Math.Min(Width, work.Width - 16),
          Math.Min(Height, work.Height - 16));
        MilelixLayout.FitWindow(this);
        ApplyResponsiveLayout();
      // A startup action is dispatched by exact string match. A value matching none of the cases
      // does nothing. In that case, and in every other case of this branch, the run button is not
      // focused and no tool update check starts.
      if (StartupMaintenanceAction != null) {
        BeginInvoke(new Action(() => {
          if (StartupMaintenanceAction == "fix") {
            // The fix scope is copied into presetFixScope before StartScan, so the scan it starts
            // can use it.
            presetFixScope = StartupFixScope;
            StartScan(true);
          } else if (StartupMaintenanceAction
            == "restart-service") {
            RestartServiceClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction
            == "repair-service") {
            RepairServiceClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction == "dns") {
            DnsClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction == "dns-restore") {
            UndoDnsClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction == "full-uninstall") {
            FullUninstallClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction == "time") {
            RepairTimeClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction == "random-id") {
            RandomIdClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction == "cache") {
            CacheClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction
            == "connections-backup") {
            BackupConnectionsClick(this, EventArgs.Empty);
          } else if (StartupMaintenanceAction
            == "connections-restore") {
            RestoreConnectionsClick(this, EventArgs.Empty);
          }
        }));
      } else if (!autoStartReinstall) {
        runButton.Focus();
        CheckToolUpdateAsync();
      } else {
        // The reinstall click is queued with reinstallButton as sender. The status line set just
        // before it is visible first.
        progressLabel.Text = "ابزار با دسترسی مدیر باز شد؛ در حال آماده\u200cسازی نصب مجدد...";
        BeginInvoke(new Action(() => ReinstallButtonClick(reinstallButton, EventArgs.Empty)));
      }
    }

    /// <summary>
    /// While updateInProgress is true, only user-initiated closes are cancelled, and the status
    /// line tells the user to wait. Closes for any other CloseReason, such as Windows shutting
    /// down, go ahead.
    /// </summary>
    void DiagnosticFormClosing(object sender, FormClosingEventArgs e) {
      if (!updateInProgress || e.CloseReason != CloseReason.UserClosing) { return; }
      e.Cancel = true;
      progressLabel.Text = "تا پایان عملیات اصلاح، پنجره عیب\u200cیاب را نبندید.";
    }

    /// <summary>
    /// Builds the accent header strip: title and subtitle stacked on the left, and the version label
    /// spanning both rows on the right.
    /// </summary>
    Panel BuildHeader() {
      // The panel is 68 pixels high. After 7 pixels of padding above and below, the grid gets 54
      // pixels, split 58/42 into rows of about 31 and 23 pixels.
      var header = new Panel {
        Dock = DockStyle.Top,
        Height = 68,
        BackColor = AccentColor,
        Padding = new Padding(18, 7, 18, 7),
      };
      var grid = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        ColumnCount = 2,
        RowCount = 2,
        BackColor = AccentColor,
        Margin = Padding.Empty,
        RightToLeft = RightToLeft.Yes,
      };
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 84F));
      grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
      grid.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
      grid.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
      // The title is bottom-aligned and the subtitle below it top-aligned, so the two lines meet
      // at the row boundary.
      var title = new Label {
        Text = "ابزار عیب\u200cیابی درسان\u200cدسک",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.BottomLeft,
        UseCompatibleTextRendering = true,
        ForeColor = Color.White,
        Font = MilelixTheme.UiFont(14F, FontStyle.Bold),
        AutoEllipsis = true,
      };
      var subtitle = new Label {
        Text = "بررسی اجرای برنامه، لاگ\u200cها، شبکه و ارتباط با سرور",
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.TopLeft,
        UseCompatibleTextRendering = true,
        ForeColor = MilelixTheme.OnAccentMuted,
        Font = MilelixTheme.UiFont(9.5F),
        AutoEllipsis = true,
      };
      var meta = new Label {
        Text = "نسخه " + new string(DiagnosticEngine.CurrentVersion.Select(c =>
          c >= '0' && c <= '9' ? (char)('\u06F0' + (c - '0')) : c).ToArray()),
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleRight,
        UseCompatibleTextRendering = true,
        ForeColor = Color.White,
        Font = MilelixTheme.UiFont(9F),
      };
      grid.Controls.Add(title, 0, 0);
      grid.Controls.Add(subtitle, 0, 1);
      grid.Controls.Add(meta, 1, 0);
      // The version label spans both rows of the 16% column, so it is vertically centred against
      // the title and subtitle together.
      grid.SetRowSpan(meta, 2);
      header.Controls.Add(grid);
      return header;
    }
  }
}
