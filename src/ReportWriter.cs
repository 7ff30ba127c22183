/*
 * Turns a finished diagnostic run into four files in the run's folder: a plain-text report, an
 * HTML report, a technical key-value dump and a short readme. The text and HTML builders read the
 * run's results in display order. Both place one network-targets block before the results when
 * some TCP endpoint did not connect or no TCP endpoint is expected, and after the results when
 * every TCP endpoint connected. Endpoint rows are sorted by the severity of their matching probe.
 * Each endpoint is paired with its probe by protocol, port, address and server kind. Write also
 * stores the HTML file's path on the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace PrilaVia
{
    internal static class ReportWriter
    {
        /// <summary>
        /// UTF-8 without a byte-order mark, shared by every file written here, so each file starts
        /// directly with its first character.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Needs run.RunFolder to be set. The four writes happen in sequence, so if one throws, the
        /// files after it are not written and the exception propagates to the caller. ReportPath is
        /// assigned before any file is written, so it is set even when the HTML write later fails.
        /// </summary>
        public static void Write(DiagnosticRun run)
        {
            // CreateDirectory does nothing when the folder already exists, and WriteAllText
            // replaces existing files, so writing a second time into the same folder overwrites
            // all four files.
            Directory.CreateDirectory(run.RunFolder);
            run.ReportPath = Path.Combine(run.RunFolder, "Report.html");
            File.WriteAllText(Path.Combine(run.RunFolder, "Report.txt"), BuildText(run), Utf8NoBom);
            File.WriteAllText(run.ReportPath, BuildHtml(run), Utf8NoBom);
            File.WriteAllText(Path.Combine(run.RunFolder, "Technical.txt"), BuildTechnical(run), Utf8NoBom);
            // The readme is built with literal CRLF line breaks on every platform, while the other
            // reports use AppendLine and so use Environment.NewLine. It embeds the lookback days
            // and which log-scan mode was used.
            File.WriteAllText(Path.Combine(run.RunFolder, "README.txt"),
                "بسته پشتیبانی درسان‌دسک\r\n\r\nابتدا Report.html یا Report.txt را بررسی کنید.\r\nTechnical.txt برای بررسی فنی پشتیبانی تهیه شده است.\r\nبازه انتخاب‌شده برای لاگ‌ها: " + run.LogLookbackDays + " روز اخیر.\r\nحالت بررسی لاگ: " + (run.FreshLogScan ? "فقط رخدادهای جدید پس از پاک‌سازی" : "کل بازه انتخاب‌شده") + ".\r\nپوشه logs فقط در صورت دسترسی شامل محتوای مشمول همین بررسی است.\r\n\r\nاین ابزار هیچ فایلی را خودکار ارسال نکرده است.\r\nلاگ‌ها ممکن است شامل شناسه اتصال و اطلاعات فنی باشند.\r\n",
                Utf8NoBom);
        }

        /// <summary>
        /// The header lines come first, then the network block if not every TCP endpoint connected,
        /// then the summary and one block per result, then the network block if every TCP endpoint
        /// connected, and finally the change footer.
        /// </summary>
        private static string BuildText(DiagnosticRun run)
        {
            var text = new StringBuilder();
            text.AppendLine("گزارش عیب‌یابی درسان‌دسک");
            text.AppendLine("نسخه ابزار: " + run.Version);
            text.AppendLine("شناسه گزارش: " + run.ReportId);
            text.AppendLine("زمان اجرا: " + run.StartedAt.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            text.AppendLine("بازه بررسی لاگ: " + run.LogLookbackDays + " روز اخیر (از " + run.LogWindowStart.ToString("yyyy-MM-dd HH:mm:ss") + " تا " + run.LogWindowEnd.ToString("yyyy-MM-dd HH:mm:ss") + ")");
            // Precondition: when FreshLogScan is true, FreshLogBaselineAt must have a value, or
            // .Value throws InvalidOperationException. The technical report guards this case, but
            // this line does not.
            text.AppendLine("حالت بررسی لاگ: " + (run.FreshLogScan ? "فقط رخدادهای جدید پس از پاک‌سازی از " + run.FreshLogBaselineAt.Value.ToString("yyyy-MM-dd HH:mm:ss") : "کل بازه انتخاب‌شده"));
            text.AppendLine("فایل‌های لاگ: موجود در بازه=" + run.LogFilesInWindow + "، دارای محتوای جدید=" + run.LogFilesWithNewContent + "، تحلیل‌شده=" + run.LogFilesAnalyzed + "، کپی‌شده=" + run.LogFilesCopied);
            text.AppendLine();

            // AreAllTcpEndpointsConnected returns false when no TCP endpoint is expected, so a run
            // with no TCP targets also gets the network block at the top.
            bool allConnected = AreAllTcpEndpointsConnected(run);
            if (!allConnected)
                AppendNetworkText(text, run);

            text.AppendLine(run.SummaryText);
            text.AppendLine();
            foreach (var item in run.ResultsInDisplayOrder())
            {
                text.AppendLine("[" + item.Status + "] " + item.Title);
                text.AppendLine("نتیجه: " + item.Finding);
                text.AppendLine("راهکار: " + item.Solution);
                // A help line is written only for a non-blank URL. A blank HelpLabel falls back to
                // a fixed label.
                if (!string.IsNullOrWhiteSpace(item.HelpUrl))
                    text.AppendLine((string.IsNullOrWhiteSpace(item.HelpLabel) ? "راهنمای تصویری" : item.HelpLabel) + ": " + item.HelpUrl);
                // Rows with an action get a hint that names the selected-action button number.
                // Rows whose ActionKind is None get no hint line.
                if (item.ActionKind != DiagnosticActionKind.None)
                    text.AppendLine("دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.SelectedAction) + " برای ردیف انتخاب‌شده: " + (string.IsNullOrWhiteSpace(item.ActionLabel) ? "باز کردن تنظیمات مربوط" : item.ActionLabel));
                text.AppendLine();
            }

            // This mirrors the check above, so the network block is written exactly once, either
            // before or after the results.
            if (allConnected)
                AppendNetworkText(text, run);
            text.AppendLine(ChangesFooter(run));
            text.AppendLine("لاگ‌های بسته ممکن است شامل شناسه اتصال و اطلاعات فنی باشند.");
            return text.ToString();
        }

        /// <summary>
        /// Picks one of three closing sentences. If repairs were recorded, it lists them. If
        /// nothing is known about repairs, it says no setting was changed. If repairs are known and
        /// none were made, it says nothing was changed in this run. Distinct collapses duplicate
        /// entries, so RepairsDone of A, B, A prints two bullet lines.
        /// </summary>
        internal static string ChangesFooter(DiagnosticRun run)
        {
            if (run.RepairsDone.Count > 0)
                return "تغییراتی که ابزار در همین اجرا انجام داد:" + Environment.NewLine +
                    string.Join(Environment.NewLine, run.RepairsDone.Distinct().Select(r => "• " + r)) + Environment.NewLine +
                    "هیچ فایلی خودکار ارسال نشده است.";
            // This branch is reached only with an empty RepairsDone list, so the RepairsKnown flag
            // only chooses between the two "nothing changed" wordings.
            if (!run.RepairsKnown)
                return "این ابزار هیچ تنظیمی را تغییر نداده و هیچ فایلی را خودکار ارسال نکرده است.";
            return "ابزار در این اجرا تنظیمی را تغییر نداد و هیچ فایلی را خودکار ارسال نکرد.";
        }

        /// <summary>
        /// The TCP total is counted from the configured endpoints, but the connected and
        /// disconnected counts come from the probes. For example, 3 TCP endpoints with 2 connected
        /// probes and none disconnected prints "2 connected, 0 disconnected, of 3". TCP probes that
        /// are neither connected nor disconnected appear in neither count.
        /// </summary>
        private static void AppendNetworkText(StringBuilder text, DiagnosticRun run)
        {
            int totalTcp = run.ServerEndpoints.Count(item => item.Protocol == EndpointProtocol.Tcp);
            int connectedTcp = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Tcp && item.ConnectionState == EndpointConnectionState.Connected);
            int disconnectedTcp = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Tcp && item.ConnectionState == EndpointConnectionState.Disconnected);
            int udpConnected = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Udp && item.ConnectionState == EndpointConnectionState.Connected);
            int udpDisconnected = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Udp && item.ConnectionState == EndpointConnectionState.Disconnected);
            int udpIndeterminate = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Udp && item.ConnectionState == EndpointConnectionState.Indeterminate);

            text.AppendLine("مقاصد بررسی شبکه (" + run.ServerEndpoints.Count + "):");
            text.AppendLine("وضعیت TCP: " + connectedTcp + " وصل، " + disconnectedTcp + " قطع، از " + totalTcp + " مقصد");
            text.AppendLine("وضعیت UDP: " + udpConnected + " پاسخ‌دار، " + udpDisconnected + " قطع صریح، " + udpIndeterminate + " نامشخص");
            // Rows follow the severity order from EndpointsInReportOrder. An endpoint with no
            // matching probe is shown as not run in both its status and details columns.
            foreach (var endpoint in EndpointsInReportOrder(run))
            {
                var probe = FindEndpointProbe(run, endpoint);
                text.AppendLine(" - " + endpoint.DisplayText + " => وضعیت: " + (probe == null ? "اجرا نشده" : probe.ConnectionLabel) + " | جزئیات: " + (probe == null ? "آزمون اجرا نشد" : probe.Outcome));
            }
            // When there is no endpoint list but a single server address is known, that address is
            // printed as a TCP line with no status.
            if (run.ServerEndpoints.Count == 0 && !string.IsNullOrWhiteSpace(run.ServerAddress))
                text.AppendLine(" - TCP | " + run.ServerAddress + ":" + run.ServerPort);
            text.AppendLine("توجه: UDP اتصال اولیه ندارد؛ «نامشخص» یعنی بی‌پاسخ و به‌تنهایی باز یا بسته بودن پورت را ثابت نمی‌کند.");
            text.AppendLine();
        }

        /// <summary>
        /// Returns true only when at least one TCP endpoint is expected, the number of TCP probes
        /// equals that count, and every TCP probe is Connected. For example, 2 expected with 2
        /// connected probes gives true, but 2 expected with 3 connected probes (one duplicate)
        /// gives false.
        /// </summary>
        private static bool AreAllTcpEndpointsConnected(DiagnosticRun run)
        {
            int expected = run.ServerEndpoints.Count(item => item.Protocol == EndpointProtocol.Tcp);
            if (expected == 0)
                return false;
            var tcpProbes = run.EndpointProbes.Where(item => item.Endpoint.Protocol == EndpointProtocol.Tcp).ToList();
            return tcpProbes.Count == expected && tcpProbes.All(item => item.ConnectionState == EndpointConnectionState.Connected);
        }

        /// <summary>
        /// Keys are fixed English names and timestamps use the round-trip "o" format, so this file
        /// reads the same whatever the report language. A missing FreshLogBaselineAt is written as
        /// an empty value instead of being dereferenced.
        /// </summary>
        private static string BuildTechnical(DiagnosticRun run)
        {
            var tech = new StringBuilder();
            tech.AppendLine("MilelixDesk Diagnostic Technical Report");
            tech.AppendLine("Version: " + run.Version);
            tech.AppendLine("ReportId: " + run.ReportId);
            tech.AppendLine("StartedAt: " + run.StartedAt.ToString("o"));
            tech.AppendLine("CompletedAt: " + run.CompletedAt.ToString("o"));
            tech.AppendLine("LogLookbackDays: " + run.LogLookbackDays);
            tech.AppendLine("LogWindowStart: " + run.LogWindowStart.ToString("o"));
            tech.AppendLine("LogWindowEnd: " + run.LogWindowEnd.ToString("o"));
            tech.AppendLine("FreshLogScan: " + run.FreshLogScan);
            tech.AppendLine("FreshLogBaselineAt: " + (run.FreshLogBaselineAt.HasValue ? run.FreshLogBaselineAt.Value.ToString("o") : string.Empty));
            tech.AppendLine("LogFilesInWindow: " + run.LogFilesInWindow);
            tech.AppendLine("LogFilesWithNewContent: " + run.LogFilesWithNewContent);
            tech.AppendLine("LogFilesAnalyzed: " + run.LogFilesAnalyzed);
            tech.AppendLine("LogFilesCopied: " + run.LogFilesCopied);
            // A non-null UpdatePlan is what marks an update as available. Its detail lines are
            // written only in that case.
            tech.AppendLine("MilelixDeskUpdateAvailable: " + (run.UpdatePlan != null));
            if (run.UpdatePlan != null)
            {
                tech.AppendLine("MilelixDeskDetectedVersion: " + run.UpdatePlan.DetectedVersion);
                tech.AppendLine("MilelixDeskMinimumVersion: " + run.UpdatePlan.MinimumVersion);
                tech.AppendLine("MilelixDeskInstallerArchitecture: " + run.UpdatePlan.ArchitectureLabel);
                tech.AppendLine("MilelixDeskInstallerUrl: " + run.UpdatePlan.InstallerUrl);
                tech.AppendLine("MilelixDeskOldInstallEntries: " + run.UpdatePlan.OldInstallations.Count);
            }
            tech.AppendLine("EndpointCount: " + run.ServerEndpoints.Count);
            // Unlike the user-facing reports, endpoints here keep their configured order and
            // probes keep their recorded order, with no severity sorting or pairing.
            foreach (var endpoint in run.ServerEndpoints)
                tech.AppendLine("Endpoint: " + endpoint.DisplayText);
            foreach (var probe in run.EndpointProbes)
                tech.AppendLine("EndpointOutcome: " + probe.Endpoint.DisplayText + " | " + probe.Level + " | ConnectionState=" + probe.ConnectionState + " (" + probe.ConnectionLabel + ") | " + probe.Outcome);
            if (run.ServerEndpoints.Count == 0 && !string.IsNullOrWhiteSpace(run.ServerAddress))
                tech.AppendLine("Endpoint: TCP | " + run.ServerAddress + ":" + run.ServerPort);
            tech.AppendLine();
            // Free-form technical entries follow after a blank line, as "name: value" lines
            // written exactly as stored.
            foreach (var entry in run.Technical)
                tech.AppendLine(entry.Name + ": " + entry.Value);
            return tech.ToString();
        }

        /// <summary>
        /// The endpoint counts are computed the same way as in AppendNetworkText, with a UDP total
        /// added. The result is one self-contained page with an inline stylesheet.
        /// </summary>
        private static string BuildHtml(DiagnosticRun run)
        {
            int totalTcp = run.ServerEndpoints.Count(item => item.Protocol == EndpointProtocol.Tcp);
            int totalUdp = run.ServerEndpoints.Count(item => item.Protocol == EndpointProtocol.Udp);
            int connectedTcp = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Tcp && item.ConnectionState == EndpointConnectionState.Connected);
            int disconnectedTcp = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Tcp && item.ConnectionState == EndpointConnectionState.Disconnected);
            int udpConnected = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Udp && item.ConnectionState == EndpointConnectionState.Connected);
            int udpDisconnected = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Udp && item.ConnectionState == EndpointConnectionState.Disconnected);
            int udpIndeterminate = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Udp && item.ConnectionState == EndpointConnectionState.Indeterminate);
            bool allConnected = AreAllTcpEndpointsConnected(run);
            bool hasTcpTargets = totalTcp > 0;
            // This flag needs at least one TCP target. With zero targets, both it and allConnected
            // are false, so the section falls to the warning style.
            bool noTcpConnected = hasTcpTargets && connectedTcp == 0;

            var endpointRows = new StringBuilder();
            foreach (var endpoint in EndpointsInReportOrder(run))
            {
                var probe = FindEndpointProbe(run, endpoint);
                string outcome = probe == null ? "اجرا نشده" : probe.Outcome;
                string stateLabel = probe == null ? "اجرا نشده" : probe.ConnectionLabel;
                // Maps the probe level to a CSS suffix. Missing probes and any level other than
                // Ok, Warning or Error map to "info".
                string levelClass = probe == null ? "info" : probe.Level == DiagnosticLevel.Ok ? "ok" : probe.Level == DiagnosticLevel.Warning ? "warning" : probe.Level == DiagnosticLevel.Error ? "error" : "info";
                // Only Connected and Disconnected get their own style. Indeterminate, any other
                // state and missing probes all map to "unknown".
                string stateClass = probe == null ? "unknown" : probe.ConnectionState == EndpointConnectionState.Connected ? "connected" : probe.ConnectionState == EndpointConnectionState.Disconnected ? "disconnected" : "unknown";
                // Every text value placed in a cell is HTML-encoded. The class suffixes come only
                // from the fixed strings chosen above.
                endpointRows.Append("<tr>")
                    .Append("<td>").Append(WebUtility.HtmlEncode(endpoint.ServerKind)).Append("</td>")
                    .Append("<td dir=\"ltr\">").Append(WebUtility.HtmlEncode(endpoint.ProtocolLabel)).Append("</td>")
                    .Append("<td dir=\"ltr\">").Append(WebUtility.HtmlEncode(endpoint.AddressAndPort)).Append("</td>")
                    .Append("<td class=\"state-").Append(stateClass).Append("\">").Append(WebUtility.HtmlEncode(stateLabel)).Append("</td>")
                    .Append("<td class=\"endpoint-").Append(levelClass).Append("\">").Append(WebUtility.HtmlEncode(outcome)).Append("</td>")
                    .Append("</tr>");
            }

            // Examples: with 3 TCP targets and 0 connected, the class is "error". With 3 of 3
            // connected, it is "ok". With 2 of 3 connected, or with 0 targets, it is "warning",
            // and the summary reads as a connected/disconnected count.
            string networkClass = noTcpConnected ? "error" : (allConnected ? "ok" : "warning");
            string networkSummary = noTcpConnected ? "هیچ مقصد TCP وصل نشد" : (allConnected ? "همه مقصدهای TCP وصل هستند" : connectedTcp + " مقصد وصل و " + disconnectedTcp + " مقصد قطع");
            string networkSection = "<section id=\"network-targets\" class=\"note network " + networkClass + "\">"
                + "<h2>مقاصد بررسی شبکه</h2>"
                + "<p class=\"network-summary\"><strong>وضعیت TCP: " + WebUtility.HtmlEncode(networkSummary) + "</strong> — " + connectedTcp + " وصل، " + disconnectedTcp + " قطع، از " + totalTcp + " مقصد</p>"
                + "<p>وضعیت UDP: " + udpConnected + " پاسخ‌دار، " + udpDisconnected + " قطع صریح، " + udpIndeterminate + " نامشخص، از " + totalUdp + " مقصد</p>"
                + "<div class=\"table-wrap\"><table><thead><tr><th>نوع سرور</th><th>پروتکل</th><th>نشانی و پورت</th><th>وضعیت</th><th>جزئیات</th></tr></thead><tbody>" + endpointRows + "</tbody></table></div>"
                + "<p class=\"udp-note\">UDP اتصال اولیه ندارد؛ «نامشخص» یعنی پاسخی دریافت نشده و به‌تنهایی باز یا بسته بودن پورت را ثابت نمی‌کند.</p>"
                + "</section>";

            var cardHtml = new StringBuilder();
            foreach (var item in run.ResultsInDisplayOrder())
            {
                // Maps the result level to the card's CSS class, with any unlisted level shown as
                // "info".
                string level = item.Level == DiagnosticLevel.Ok ? "ok" : item.Level == DiagnosticLevel.Warning ? "warning" : item.Level == DiagnosticLevel.Error ? "error" : "info";
                cardHtml.Append("<section class=\"card ").Append(level).Append("\">");
                cardHtml.Append("<span class=\"badge\">").Append(WebUtility.HtmlEncode(item.Status)).Append("</span>");
                cardHtml.Append("<h2>").Append(WebUtility.HtmlEncode(item.Title)).Append("</h2>");
                cardHtml.Append("<p>").Append(WebUtility.HtmlEncode(item.Finding)).Append("</p>");
                cardHtml.Append("<p><strong>راهکار پیشنهادی: </strong>").Append(WebUtility.HtmlEncode(item.Solution)).Append("</p>");
                if (!string.IsNullOrWhiteSpace(item.HelpUrl))
                {
                    // HtmlEncode escapes quotes and angle brackets, so the URL cannot end the href
                    // or src attribute early. The same encoded value is used for both the link and
                    // the image.
                    string href = WebUtility.HtmlEncode(item.HelpUrl);
                    string label = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(item.HelpLabel) ? "مشاهده راهنمای تصویری" : item.HelpLabel);
                    cardHtml.Append("<div class=\"help-guide\">");
                    // When ShowHelpImage is set, the help URL is also used as an image source,
                    // wrapped in a link that opens a new tab. The text button is added either way.
                    if (item.ShowHelpImage)
                        cardHtml.Append("<a href=\"").Append(href).Append("\" target=\"_blank\" rel=\"noopener noreferrer\">")
                            .Append("<img src=\"").Append(href).Append("\" alt=\"").Append(label).Append("\" loading=\"lazy\"></a>");
                    cardHtml.Append("<a class=\"help-button\" href=\"").Append(href).Append("\" target=\"_blank\" rel=\"noopener noreferrer\">").Append(label).Append("</a></div>");
                }
                // This is the HTML form of the text report's action line, with the same fallback
                // label when ActionLabel is blank.
                if (item.ActionKind != DiagnosticActionKind.None)
                    cardHtml.Append("<div class=\"action-hint\">در برنامه عیب‌یاب، این ردیف را انتخاب و دکمه ")
                        .Append(MilelixButtonNumbers.Number(MilelixButtonId.SelectedAction)).Append(" «")
                        .Append(WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(item.ActionLabel) ? "باز کردن تنظیمات مربوط" : item.ActionLabel))
                        .Append("» را بزنید.</div>");
                cardHtml.Append("</section>");
            }

            // Counts come from run.Count per level. Results at other levels are not shown in this
            // header line.
            string headerSummary = "مشکل شناسایی‌شده: " + run.Count(DiagnosticLevel.Error) + " | نیازمند بررسی: " + run.Count(DiagnosticLevel.Warning) + " | بررسی سالم: " + run.Count(DiagnosticLevel.Ok);
            // Exactly one of these strings holds the network section, which puts it before the log
            // note when something did not connect and after the cards when everything did.
            string networkMiddle = allConnected ? string.Empty : networkSection;
            string networkEnd = allConnected ? networkSection : string.Empty;
            // Sets lang="fa" and dir="rtl" for a right-to-left layout. The StringBuilders for
            // cards and rows are concatenated through their ToString. FreshLogBaselineAt.Value has
            // the same precondition as in BuildText.
            return "<!doctype html><html lang=\"fa\" dir=\"rtl\"><head>"
                + "<meta charset=\"utf-8\">"
                + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
                + "<title>گزارش عیب‌یابی درسان‌دسک</title>"
                + "<style>"
                + "*{box-sizing:border-box}body{margin:0;background:#f4f6f7;color:#263238;font-family:Tahoma,Arial,sans-serif;line-height:1.95}"
                + "main{width:100%;max-width:980px;margin:auto;padding:18px}header{background:#0AA391;color:#fff;padding:24px;border-radius:16px;box-shadow:0 8px 24px rgba(10,163,145,.18)}"
                + "h1{font-size:25px;margin:0 0 10px}h2{font-size:18px;margin:9px 0}.card,.note{width:100%;max-width:100%;background:#fff;border:1px solid #dfe4e7;border-radius:13px;padding:18px;margin-top:14px;overflow-wrap:anywhere}"
                + ".card{border-right:6px solid #60717b}.card.ok{border-right-color:#0AA391}.card.warning{border-right-color:#da9712}.card.error{border-right-color:#c63737}.network{border-right:7px solid #da9712}"
                + ".network.error{border-right-color:#c63737;background:#fff8f8}.network.ok{border-right-color:#0AA391}.network-summary{font-size:16px}.badge{display:inline-block;background:#eef2f3;color:#37474f;padding:3px 10px;border-radius:8px;font-size:12px}"
                + "p{margin:8px 0}.meta{opacity:.95;font-size:13px}.table-wrap{overflow-x:auto;margin-top:10px}table{width:100%;border-collapse:collapse;background:#fff}th,td{padding:8px 10px;border:1px solid #e0e5e7;text-align:right}th{background:#eef4f4}"
                + ".endpoint-ok{color:#087f71;font-weight:bold}.endpoint-warning{color:#9a6700;font-weight:bold}.endpoint-error{color:#b42323;font-weight:bold}.endpoint-info{color:#60717b}"
                + ".state-connected{color:#087f71;font-weight:bold}.state-disconnected{color:#b42323;font-weight:bold}.state-unknown{color:#60717b;font-weight:bold}.udp-note,.action-hint{font-size:13px;color:#53656f}.action-hint{margin-top:12px;padding:9px 12px;background:#f2f7f7;border-radius:8px}"
                + ".help-guide{margin-top:14px;padding-top:14px;border-top:1px solid #e3e8ea}.help-guide img{display:block;width:100%;max-width:760px;height:auto;margin:0 auto 12px;border:1px solid #dfe4e7;border-radius:12px}"
                + ".help-button{display:inline-block;background:#0AA391;color:#fff;text-decoration:none;padding:8px 14px;border-radius:9px;font-weight:bold}"
                + "@media(max-width:480px){main{padding:10px}header,.card,.note{padding:14px}h1{font-size:20px}}"
                + "</style></head><body><main>"
                + "<header><h1>گزارش عیب‌یابی درسان‌دسک</h1><p>" + WebUtility.HtmlEncode(headerSummary) + "</p>"
                + "<p class=\"meta\">شناسه گزارش: " + WebUtility.HtmlEncode(run.ReportId) + " | زمان اجرا: " + WebUtility.HtmlEncode(run.StartedAt.ToString("yyyy-MM-dd HH:mm:ss zzz")) + "</p></header>"
                + networkMiddle
                + "<div class=\"note\"><strong>حالت بررسی لاگ:</strong> " + WebUtility.HtmlEncode(run.FreshLogScan ? "فقط رخدادهای جدید پس از پاک‌سازی از " + run.FreshLogBaselineAt.Value.ToString("yyyy-MM-dd HH:mm:ss") : "کل بازه انتخاب‌شده")
                + "<br><strong>بازه بررسی لاگ:</strong> " + run.LogLookbackDays + " روز اخیر؛ از " + WebUtility.HtmlEncode(run.LogWindowStart.ToString("yyyy-MM-dd HH:mm:ss")) + " تا " + WebUtility.HtmlEncode(run.LogWindowEnd.ToString("yyyy-MM-dd HH:mm:ss"))
                + ". فایل موجود در بازه: " + run.LogFilesInWindow + "، دارای محتوای جدید: " + run.LogFilesWithNewContent + "، تحلیل‌شده: " + run.LogFilesAnalyzed + "، کپی‌شده: " + run.LogFilesCopied + ".</div>"
                + "<div class=\"note\">این گزارش نتیجه بررسی همین رایانه در زمان اجرا است. هیچ فایلی خودکار ارسال نشده است.</div>" + cardHtml + networkEnd
                + "<div class=\"note\"><strong>برای پشتیبانی:</strong> فایل فشرده شامل این گزارش، اطلاعات فنی و در صورت دسترسی، آخرین لاگ‌های برنامه است.</div>"
                + "</main></body></html>";
        }

        /// <summary>
        /// Address matching ignores case, while server kind must match exactly with ordinal
        /// comparison. The first matching probe wins, and null is returned when none matches. Probe
        /// endpoints need non-null Address and ServerKind, because Equals is called on them.
        /// </summary>
        private static EndpointProbeResult FindEndpointProbe(DiagnosticRun run, ServerEndpoint endpoint)
        {
            return run.EndpointProbes.FirstOrDefault(item => item.Endpoint.Protocol == endpoint.Protocol
                && item.Endpoint.Port == endpoint.Port
                && item.Endpoint.Address.Equals(endpoint.Address, StringComparison.OrdinalIgnoreCase)
                && item.Endpoint.ServerKind.Equals(endpoint.ServerKind, StringComparison.Ordinal));
        }

        /// <summary>
        /// Sorts endpoints by the priority of their matched probe, keeping configured order within
        /// each priority. For example, endpoints A (probe Ok), B (no probe) and C (probe Error)
        /// come out as C, A, B.
        /// </summary>
        private static IEnumerable<ServerEndpoint> EndpointsInReportOrder(DiagnosticRun run)
        {
            return run.ServerEndpoints
                .Select((endpoint, index) => new { Endpoint = endpoint, Index = index, Probe = FindEndpointProbe(run, endpoint) })
                .OrderBy(item => item.Probe == null ? 4 : ReportPriority(item.Probe.Level))
                .ThenBy(item => item.Index)
                .Select(item => item.Endpoint);
        }

        /// <summary>
        /// Lower numbers sort first: Error 0, Warning 1, Ok 2, and any other level 3. Endpoints
        /// with no probe are given 4 by the caller, so they always come after probed ones.
        /// </summary>
        private static int ReportPriority(DiagnosticLevel level)
        {
            switch (level)
            {
                case DiagnosticLevel.Error: return 0;
                case DiagnosticLevel.Warning: return 1;
                case DiagnosticLevel.Ok: return 2;
                default: return 3;
            }
        }
    }
}
