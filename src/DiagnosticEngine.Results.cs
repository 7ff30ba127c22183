using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        // The last progress a step reported; a row that is added later is sent with it, because the
        // window sets its progress bar and status line from every report.
        private int lastPercent;
        private string lastText;

        /// <summary>
        /// Adds one row to the run and hands it to the window at once. Sections run on several
        /// threads, so the list is changed only under resultsLock.
        /// </summary>
        private void Add(DiagnosticLevel level, string title, string finding, string solution, int order,
            string helpUrl = null, string helpLabel = null, bool showHelpImage = false,
            DiagnosticActionKind actionKind = DiagnosticActionKind.None, string actionText = null, string statusOverride = null)
        {
            var result = new DiagnosticResult
            {
                Level = level,
                Title = title,
                Finding = finding,
                // The same advice a log rule gets: the button that carries out the action is named.
                Solution = MilelixGuidance.ForResult(solution, actionKind, actionText),
                Order = order,
                HelpUrl = helpUrl,
                HelpLabel = helpLabel,
                ShowHelpImage = showHelpImage,
                ActionKind = actionKind,
                ActionLabel = actionText,
                StatusOverride = statusOverride
            };
            lock (resultsLock)
            {
                run.Results.Add(result);
                addCounter++;
            }
            Report(lastPercent, lastText, result);
        }

        private void AddTechnical(string name, object value)
        {
            var entry = new TechnicalEntry { Name = name, Value = Convert.ToString(value, CultureInfo.InvariantCulture) };
            lock (resultsLock)
                run.Technical.Add(entry);
        }

        private void Report(int percent, string text, DiagnosticResult result = null)
        {
            lastPercent = percent;
            if (!string.IsNullOrWhiteSpace(text)) lastText = text;
            Action<int, string, DiagnosticResult> callback = progress;
            if (callback != null) callback(percent, text ?? lastText, result);
        }

        /// <summary>
        /// Runs one step with its question-list section recorded for the thread. A step that
        /// throws is written to the technical list and does not stop the steps after it.
        /// </summary>
        private void Section(int section, Action step)
        {
            int previous = currentSection;
            currentSection = section;
            try
            {
                step();
            }
            catch (Exception ex)
            {
                AddTechnical("خطای بخش " + section.ToString(CultureInfo.InvariantCulture) + " (" + step.Method.Name + ")", ex.GetBaseException().Message);
            }
            finally
            {
                currentSection = previous;
            }
        }

        /// <summary>
        /// Every section gets a thread of its own, since they wait on the network and the disk rather
        /// than the processor; returns when all of them have finished.
        /// </summary>
        private void RunSectionsInParallel(params Action[] sections)
        {
            var threads = sections.Select(section => new Thread(() =>
            {
                try { section(); }
                catch (Exception ex) { AddTechnical("خطای اجرای موازی بخش‌ها", ex.GetBaseException().Message); }
            }) { IsBackground = true }).ToList();
            foreach (Thread thread in threads) thread.Start();
            foreach (Thread thread in threads) thread.Join();
        }

        internal static bool IsProtectedPlayer(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return false;
            string name = processName.ToLowerInvariant();
            return ProtectedPlayers.Any(player => name.Contains(player));
        }
    }
}
