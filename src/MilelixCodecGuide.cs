/*
 * Asks four multiple-choice questions about device power, network, symptom and confirmed hardware
 * codec support, and turns the chosen option indices into codec advice. Recommend checks each
 * index against its option list, starts from an Auto default and applies early returns for two
 * symptoms. Otherwise the first matching branch of an ordered chain picks the codec, and network
 * notes are appended afterwards. The dialog shows one combo box per question and passes each
 * SelectedIndex straight into Recommend. It prints the advice with the answers echoed back, clears
 * that output whenever an answer changes, and resizes its rows through a scale-aware layout
 * callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace PrilaVia
{
internal static class MilelixCodecGuide
{
    /// <summary>
    /// Parallel to Options by position: Recommend checks answer i against Options[i], and the
    /// dialog labels combo box i with Questions[i], so both arrays must keep four entries in the
    /// same order.
    /// </summary>
    internal static readonly string[] Questions = new string[] {
        "۱. توان دستگاه ضعیف‌ترِ دو طرف اتصال چطور است؟",
        "۲. وضعیت اینترنتِ طرفی که اتصال ضعیف‌تری دارد چیست؟",
        "۳. مشکل اصلی شما چیست؟",
        "۴. پشتیبانی سخت‌افزاری کدام کدک در این اتصال تأیید شده است؟"
    };
    /// <summary>
    /// Each combo box SelectedIndex is used as the answer value, so the numeric checks in Recommend
    /// depend on this order; for example, hardware index 4 is the entry that confirms both codecs.
    /// </summary>
    internal static readonly string[][] Options = new string[][] {
        new string[] { "نمی‌دانم", "ضعیف یا قدیمی؛ با کار عادی هم کند می‌شود", "متوسط؛ کارهای عادی روان است", "قوی؛ هر دو دستگاه توان پردازشی خوبی دارند" },
        new string[] { "نمی‌دانم", "مناسب و پایدار", "سرعت کم یا حجم اینترنت محدود", "ناپایدار؛ قطع‌ووصلی یا نوسان زیاد" },
        new string[] { "انتخاب اولیه؛ مشکل مشخصی ندارم", "تصویر یا حرکت ماوس تأخیر دارد", "فشار پردازنده، داغی یا کندشدن دستگاه", "تصویر سیاه، خراب یا خطای کدک", "اتصال برقرار نمی‌شود یا قطع می‌شود" },
        new string[] { "نمی‌دانم؛ فقط نام کدک را در منو دیده‌ام", "هیچ‌کدام؛ شتاب‌دهی در دسترس نیست", "H264 در فرستنده و گیرنده تأیید شده", "H265 در فرستنده و گیرنده تأیید شده", "هر دو H264 و H265 تأیید شده‌اند" }
    };

    /// <summary>
    /// Arguments are zero-based option indices in question order; the result always starts from the
    /// Auto default built below and is only changed by the branches that match.
    /// </summary>
    internal static MilelixCodecAdvice Recommend(int power, int network, int symptom, int hardware)
    {
        int[] answers = new int[] { power, network, symptom, hardware };
        for (int index = 0; index < answers.Length; index++)
        {
            // An index of -1 means that combo box has nothing selected, and it fails here; the
            // dialog catches this ArgumentException and shows its message in place of advice.
            if (answers[index] < 0 || answers[index] >= Options[index].Length)
                throw new ArgumentException("لطفاً به هر چهار سؤال پاسخ دهید؛ اگر مطمئن نیستید، «نمی‌دانم» را انتخاب کنید.");
        }

        // Indices 0 (don't know) and 1 (none) set neither flag, so hardware codecs are suggested
        // only when support was explicitly confirmed.
        bool h264Hardware = hardware == 2 || hardware == 4;
        bool h265Hardware = hardware == 3 || hardware == 4;
        bool limitedNetwork = network == 2;
        bool weakDevices = power == 1;

        MilelixCodecAdvice advice = new MilelixCodecAdvice {
            Codec = "خودکار (Auto)",
            Reason = "برای شروع، انتخاب خودکار مناسب است؛ به‌ویژه وقتی توان سیستم یا شرایط اینترنت مشخص نیست.",
            Alternative = "VP8",
            Quality = "متعادل",
            Fps = weakDevices || limitedNetwork || network == 3 ? 15 : 30,
            Extra = "توان دستگاهِ ارسال‌کنندهٔ تصویر و دستگاهِ دریافت‌کننده هر دو مهم است. دیدن نام H264 یا H265 در منو، فعال‌بودن شتاب‌دهی سخت‌افزاری را ثابت نمی‌کند."
        };

        // For connection failures only Extra is replaced, keeping the Auto codec and the computed
        // Fps, and the return skips the network notes added at the end.
        if (symptom == 4)
        {
            advice.Extra = "تغییر کدک معمولاً مشکل برقرارنشدن یا قطع اتصال را حل نمی‌کند. ابتدا " +
                MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را اجرا کنید تا شبکه و سرویس بررسی شوند. پس از پایدارشدن اتصال، کدک را مقایسه کنید.";
            return advice;
        }
        // Image or codec errors return before the codec chain and the trailing notes, so the
        // unstable-network remark has to be appended inside this block.
        if (symptom == 3)
        {
            advice.Codec = "VP8";
            advice.Alternative = "خودکار (Auto)؛ اگر VP8 از قبل مشکل دارد، VP9 را هم آزمایش کنید";
            advice.Reason = "برای بررسی مشکل تصویر، ابتدا مسیر نرم‌افزاری VP8 را به‌عنوان یک آزمون سازگاری امتحان کنید.";
            advice.Extra = "تصویر سیاه الزاماً از کدک نیست؛ اگر تغییر کدک کمکی نکرد، وضعیت نمایشگر، دریافت تصویر و درایور گرافیک باید بررسی شود.";
            if (network == 3) advice.Extra += " ناپایداری و قطع اینترنت هم جداگانه باید بررسی شود.";
            return advice;
        }

        // Branch order sets priority: limited network with confirmed H265 wins over the CPU-relief
        // branches. For example, power 1, network 2 and hardware 4 give H265 with H264 as the
        // alternative.
        if (limitedNetwork && h265Hardware)
        {
            advice.Codec = "H265";
            advice.Reason = "با اینترنت محدود و پشتیبانی سخت‌افزاری تأییدشده، H265 برای مقایسهٔ مصرف اینترنت و روانی تصویر ارزش آزمایش دارد.";
            advice.Alternative = h264Hardware ? "H264" : (weakDevices ? "VP8" : "VP9");
        }
        else if ((weakDevices || symptom == 2 || symptom == 1) && h264Hardware)
        {
            advice.Codec = "H264";
            advice.Reason = "با شتاب‌دهی سخت‌افزاری تأییدشده، H264 می‌تواند فشار پردازنده را کاهش دهد؛ روانی تصویر را با حالت قبلی مقایسه کنید.";
            advice.Alternative = "VP8";
        }
        else if ((weakDevices || symptom == 2) && h265Hardware)
        {
            advice.Codec = "H265";
            advice.Reason = "چون شتاب‌دهی H265 را در دو طرف تأیید کرده‌اید، آن را برای کاهش فشار پردازنده آزمایش کنید.";
            advice.Alternative = "VP8";
        }
        else if (weakDevices || symptom == 2)
        {
            advice.Codec = "VP8";
            advice.Reason = "وقتی سیستم ضعیف است یا پردازنده زیر فشار می‌رود و شتاب‌دهی تأیید نشده، VP8 نقطهٔ شروع سبک‌تری برای آزمایش است.";
            advice.Fps = 15;
            advice.Alternative = "خودکار (Auto)";
        }
        else if (limitedNetwork && power == 3)
        {
            advice.Codec = "AV1";
            advice.Reason = "برای دو دستگاه قوی و اینترنت محدود، AV1 را برای فشرده‌سازی بیشتر آزمایش کنید؛ AV1 پردازندهٔ هر دو طرف را زیاد درگیر می‌کند؛ اگر دستگاه داغ یا کند شد، به VP9 برگردید.";
            advice.Alternative = "VP9";
        }
        else if (limitedNetwork && power == 2)
        {
            advice.Codec = "VP9";
            advice.Reason = "برای سیستم متوسط و اینترنت محدود، VP9 نقطهٔ شروع مناسبی برای مقایسهٔ مصرف داده است؛ فشار پردازنده را هم کنترل کنید.";
            advice.Alternative = "VP8";
        }

        // Each note starts with CRLF so it begins on a new line in the multi-line output box.
        if (network == 3)
            advice.Extra += "\r\nنوسان و قطع‌ووصلی اینترنت با انتخاب کدک برطرف نمی‌شود؛ " +
                MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را اجرا کنید و اتصال پایدارتر را هم آزمایش کنید.";
        if (limitedNetwork)
        {
            if (weakDevices)
                advice.Extra += "\r\nچون هم سیستم و هم اینترنت محدودند، از ۱۵ فریم و کیفیت متعادل شروع کنید؛ در صورت نیاز وضوح تصویر را یک مرحله کمتر کنید و خوانایی متن را بسنجید.";
        }
        return advice;
    }
}

internal sealed class MilelixCodecGuideDialog : Form
{
    /// <summary>
    /// Index i holds the answer to Questions[i]; the recommend handler reads the four boxes in this
    /// order.
    /// </summary>
    private readonly ComboBox[] answers = new ComboBox[4];
    private readonly TextBox output;
    private readonly Button recommendButton;
    private readonly Button copyButton;
    private readonly Button resetButton;

    internal MilelixCodecGuideDialog()
    {
        Text = "راهنمای کدک و شتاب‌دهی سخت‌افزاری — " + DiagnosticEngine.CurrentVersion;
        Font = MilelixTheme.UiFont(9.5f, FontStyle.Regular);
        BackColor = MilelixDialogs.Background;
        ForeColor = MilelixDialogs.Ink;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(820, 850);
        MinimumSize = new Size(360, 300);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        // Text reads right to left while RightToLeftLayout is false, so the form's layout is not
        // mirrored.
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = false;

        TableLayoutPanel body = MilelixDialogs.Table(1);
        body.Padding = new Padding(24);
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows are the intro (0), four label/combo pairs (1–8), the output (9) and the buttons
        // (10); the layout callback indexes RowStyles by these positions, so the Add calls must
        // keep this order.
        body.RowCount = 11;
        body.RowStyles.Clear();
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));

        Label intro = new Label {
            Text = "راهنمای کدک نرم‌افزاری و شتاب‌دهی سخت‌افزاری H264 / H265. با چهار پاسخ، گزینه‌ای برای آزمایش پیشنهاد می‌دهیم. سؤال چهارم مربوط به سخت‌افزار هر دو طرف است؛ اگر پشتیبانی تأیید نشده، «نمی‌دانم» را انتخاب کنید.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            UseCompatibleTextRendering = true
        };
        body.Controls.Add(intro, 0, 0);
        Label[] labels = new Label[4];
        for (int index = 0; index < answers.Length; index++)
        {
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            labels[index] = new Label {
                Text = MilelixCodecGuide.Questions[index],
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = true
            };
            answers[index] = new ComboBox {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = MilelixCodecGuide.Questions[index]
            };
            answers[index].Items.AddRange(MilelixCodecGuide.Options[index]);
            // Starting unselected makes Recommend reject the form until every question has been
            // answered.
            answers[index].SelectedIndex = -1;
            // Any change clears the shown advice so that output never describes answers that are
            // no longer selected.
            answers[index].SelectedIndexChanged += (s, a) => InvalidateAdvice();
            body.Controls.Add(labels[index], 0, 1 + index * 2);
            body.Controls.Add(answers[index], 0, 2 + index * 2);
        }

        output = new TextBox {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            AccessibleName = "پیشنهاد کدک و روش آزمایش"
        };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
        body.Controls.Add(output, 0, 9);

        TableLayoutPanel actions = MilelixDialogs.Table(1);
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        body.Controls.Add(actions, 0, 10);
        recommendButton = MilelixDialogs.Button("نمایش پیشنهاد", true);
        copyButton = MilelixDialogs.Button("کپی پیشنهاد", false);
        resetButton = MilelixDialogs.Button("پاسخ دوباره", false);
        Button close = MilelixDialogs.Button("بستن", false);
        recommendButton.Click += (s, a) => {
            try
            {
                MilelixCodecAdvice advice = MilelixCodecGuide.Recommend(
                    answers[0].SelectedIndex, answers[1].SelectedIndex,
                    answers[2].SelectedIndex, answers[3].SelectedIndex);
                // The output is the advice text followed by each question with the visible text of
                // its chosen option.
                output.Text = advice.Text() + "\r\n\r\nپاسخ‌های شما:\r\n" +
                    string.Join("\r\n", answers.Select((answer, index) => MilelixCodecGuide.Questions[index] + " " + answer.Text).ToArray());
                // Moves the caret to the start and scrolls, so the top of a long result is what
                // shows.
                output.SelectionStart = 0;
                output.SelectionLength = 0;
                output.ScrollToCaret();
                copyButton.Enabled = true;
            }
            catch (ArgumentException caught)
            {
                output.Text = caught.Message;
                copyButton.Enabled = false;
            }
        };
        copyButton.Click += (s, a) => {
            // The Enabled check stops placeholder or error text from being copied; a clipboard
            // failure is reported as a warning notice instead of escaping the handler.
            try { if (copyButton.Enabled) Clipboard.SetText(output.Text); }
            catch (Exception caught) { MilelixDialogs.Notice(this, "کپی انجام نشد", caught.Message, DialogTone.Warning); }
        };
        resetButton.Click += (s, a) => {
            // Setting -1 raises SelectedIndexChanged only for boxes that had a selection, so the
            // explicit call also covers a reset when nothing was chosen.
            foreach (ComboBox answer in answers) answer.SelectedIndex = -1;
            InvalidateAdvice();
            answers[0].Focus();
        };
        close.Click += (s, a) => Close();
        CancelButton = close;
        AcceptButton = recommendButton;
        Controls.Add(body);
        // Shows the placeholder text and disables copy before the first recommendation.
        InvalidateAdvice();

        // The scale is the current left padding divided by the 24 set above, at least 1. The
        // callback rebuilds every row height for the given width and returns the total height the
        // body needs.
        new MilelixDialogFrame(this, body, () => Math.Max(1f, body.Padding.Left / 24f), (width, scale) => {
            // Usable text width inside the padding, less 10 more pixels, and never below 1, so
            // text measurement always gets a positive width.
            int contentWidth = Math.Max(1, width - body.Padding.Horizontal - 10);
            // The intro row is at least 72 scaled pixels, and taller when its word-wrapped text
            // plus a margin needs more space.
            body.RowStyles[0].Height = Math.Max(72f * scale, System.Windows.Forms.TextRenderer.MeasureText(intro.Text, intro.Font, new Size(contentWidth, int.MaxValue), System.Windows.Forms.TextFormatFlags.WordBreak).Height + 16 * scale);
            for (int index = 0; index < 4; index++)
            {
                body.RowStyles[1 + index * 2].Height = Math.Max(35f * scale, System.Windows.Forms.TextRenderer.MeasureText(labels[index].Text, labels[index].Font, new Size(contentWidth, int.MaxValue), System.Windows.Forms.TextFormatFlags.WordBreak).Height + 12 * scale);
                body.RowStyles[2 + index * 2].Height = 38f * scale;
                // The drop-down list may be wider than the box: at least the content width, and
                // otherwise up to 850 pixels or the screen working width less 40, whichever is
                // smaller.
                answers[index].DropDownWidth = Math.Max(contentWidth, Math.Min(850, Screen.FromControl(this).WorkingArea.Width - 40));
            }
            body.RowStyles[9].Height = 330f * scale;
            body.RowStyles[10].Height = MilelixDialogFrame.Wrap(actions, new Button[] { recommendButton, copyButton, resetButton, close }, new Button[] { recommendButton, copyButton, resetButton, close }, contentWidth, scale);
            // Sums all row heights plus the vertical padding and rounds up to whole pixels.
            return (int)Math.Ceiling(body.RowStyles.Cast<RowStyle>().Sum(r => r.Height) + body.Padding.Vertical);
        });
    }
    /// <summary>
    /// The null checks allow this to run before output and copyButton have been assigned in the
    /// constructor.
    /// </summary>
    private void InvalidateAdvice()
    {
        if (output != null) output.Text = "به چهار سؤال پاسخ دهید و «نمایش پیشنهاد» را بزنید. تنظیمات برنامه با این راهنما خودکار تغییر نمی‌کنند.";
        if (copyButton != null) copyButton.Enabled = false;
    }
}
}
