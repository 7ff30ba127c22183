/*
 * Holds the state and findings of one diagnostic run: run settings, log-scan counters, clock and
 * registration results, repairs done, and lists of endpoints, probe results, diagnostic results
 * and technical entries. The constructor creates every list-valued property empty, so callers can
 * add to them without null checks, and the private setters keep the lists from being replaced.
 * Results can be counted per level, ordered for display with errors first, and condensed by
 * SummaryText into a multi-line Persian summary. ProgressUpdate pairs a progress text with a
 * result, and DiagnosticRequest carries the lookback days and a fresh-scan baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed class DiagnosticRun
    {
        public string Version { get; set; }
        public string ReportId { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime CompletedAt { get; set; }
        public string ReportsRoot { get; set; }
        public string RunFolder { get; set; }
        public string ReportPath { get; set; }
        public string PackagePath { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public int LogLookbackDays { get; set; }
        public DateTime LogWindowStart { get; set; }
        public DateTime LogWindowEnd { get; set; }
        public int LogFilesInWindow { get; set; }
        public int LogFilesWithNewContent { get; set; }
        public int LogFilesAnalyzed { get; set; }
        public int LogFilesCopied { get; set; }
        public bool FreshLogScan { get; set; }
        public DateTime? FreshLogBaselineAt { get; set; }
        public LogScanBaseline CompletionLogBaseline { get; set; }
        public MilelixUpdatePlan UpdatePlan { get; set; }
        internal TimeVerificationResult ClockVerification;
        internal RegistrationScan Registration;
        /// <summary>
        /// The field is readonly, so this one list is kept for the life of the run and entries are
        /// only added to or removed from it.
        /// </summary>
        internal readonly List<string> RepairsDone = new List<string>();
        internal Version InstalledVersion;
        internal bool RepairsKnown;
        public List<ServerEndpoint> ServerEndpoints { get; private set; }
        public List<EndpointProbeResult> EndpointProbes { get; private set; }
        public List<DiagnosticResult> Results { get; private set; }
        public List<TechnicalEntry> Technical { get; private set; }
        public List<int> MilelixProcessIds { get; private set; }

        public DiagnosticRun()
        {
            ServerEndpoints = new List<ServerEndpoint>();
            EndpointProbes = new List<EndpointProbeResult>();
            Results = new List<DiagnosticResult>();
            Technical = new List<TechnicalEntry>();
            MilelixProcessIds = new List<int>();
        }

        public int Count(DiagnosticLevel level)
        {
            return Results.Count(item => item.Level == level);
        }

        /// <summary>
        /// OrderBy is a stable sort, so results of the same level keep the order they were added
        /// in. For example, Ok, Error, Warning, Error comes out as Error, Error, Warning, Ok.
        /// </summary>
        public IEnumerable<DiagnosticResult> ResultsInDisplayOrder()
        {
            return Results.OrderBy(item => DisplayPriority(item.Level));
        }

        /// <summary>
        /// Any level other than Error, Warning and Ok gets priority 3 and sorts after all of them.
        /// </summary>
        private static int DisplayPriority(DiagnosticLevel level)
        {
            switch (level)
            {
                case DiagnosticLevel.Error:
                    return 0;
                case DiagnosticLevel.Warning:
                    return 1;
                case DiagnosticLevel.Ok:
                    return 2;
                default:
                    return 3;
            }
        }

        public string SummaryText
        {
            get
            {
                // Only TCP probes are counted. A probe in a state other than Connected or
                // Disconnected is in neither total, so the two numbers need not add up to the TCP
                // probe count.
                int connected = EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Tcp && item.ConnectionState == EndpointConnectionState.Connected);
                int disconnected = EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Tcp && item.ConnectionState == EndpointConnectionState.Disconnected);
                // Lines come in a fixed order: error, warning and ok counts, TCP connected and
                // disconnected, lookback days, a log-mode text chosen by FreshLogScan, endpoint
                // count, and ReportId last.
                return "نتیجه عیب‌یابی نوین‌یار" + Environment.NewLine +
                    "مشکل شناسایی‌شده: " + Count(DiagnosticLevel.Error) + Environment.NewLine +
                    "نیازمند بررسی: " + Count(DiagnosticLevel.Warning) + Environment.NewLine +
                    "بررسی سالم: " + Count(DiagnosticLevel.Ok) + Environment.NewLine +
                    "وضعیت TCP: " + connected + " وصل، " + disconnected + " قطع" + Environment.NewLine +
                    "بازه بررسی لاگ: " + LogLookbackDays + " روز اخیر" + Environment.NewLine +
                    "حالت بررسی لاگ: " + (FreshLogScan ? "فقط رخدادهای جدید پس از پاک‌سازی" : "کل بازه انتخاب‌شده") + Environment.NewLine +
                    "مقاصد شبکه: " + ServerEndpoints.Count + Environment.NewLine +
                    "شناسه گزارش: " + ReportId;
            }
        }
    }

    internal sealed class ProgressUpdate
    {
        public string Text { get; set; }
        public DiagnosticResult Result { get; set; }
    }

    internal sealed class DiagnosticRequest
    {
        public int LogLookbackDays { get; set; }
        public LogScanBaseline FreshLogBaseline { get; set; }
    }
}
