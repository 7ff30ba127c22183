namespace PrilaVia
{
    /// <summary>
    /// One row of a scan. Status is the word shown beside the title: the override when a step set
    /// one, otherwise the word for the level that the unified window also colours.
    /// </summary>
    internal sealed class DiagnosticResult
    {
        public DiagnosticLevel Level { get; set; }
        public string Title { get; set; }
        public string Finding { get; set; }
        public string Solution { get; set; }
        public int Order { get; set; }
        public string HelpUrl { get; set; }
        public string HelpLabel { get; set; }
        public bool ShowHelpImage { get; set; }
        public DiagnosticActionKind ActionKind { get; set; }
        public string ActionLabel { get; set; }
        public string StatusOverride { get; set; }

        public string Status
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(StatusOverride)) return StatusOverride;
                switch (Level)
                {
                    case DiagnosticLevel.Error:
                        return "مشکل شناسایی شد";
                    case DiagnosticLevel.Warning:
                        return "نیازمند بررسی";
                    case DiagnosticLevel.Ok:
                        return "سالم";
                    default:
                        return "اطلاع";
                }
            }
        }
    }

    /// <summary>
    /// A name and value line of Technical.txt.
    /// </summary>
    internal sealed class TechnicalEntry
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
