using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaVia;
internal sealed partial class DiagnosticEngine
{
    internal const double SlowSetupSeconds = 3.0;
    public const string MinimumMilelixDeskVersionText = "10.8.5";

    // A second installation with the Update flow alone left several
    // files of the older build in place, the viewer could not open a remote
    // session, and a new build install was the fix.
    public const string WindowsX64InstallerUrl = "https://downloads.example/download/desk-windows-x86_64.msi?os=windows&arch=x86_64&ext=msi";
    public const string WindowsX86InstallerUrl = "https://downloads.example/download/desk-windows-x86.msi?os=windows&arch=x86&ext=msi";
    public const string ServiceGuideUrl = "";
    public const string CurrentVersion = "3.5.6";
    internal const string ReachEvidenceFile = "server-reach.txt";
    internal const string BrokenInstallStage = "نصب ناقص dalmeza‌دسک";
    internal const string ProtectedPlayerStage = "تصویر سیاه در پخش‌کنندهٔ محافظت‌شده";

    private readonly string serverAddress;
    private readonly int serverPort;
    /// <summary>
    /// Holds TCP and UDP endpoints; serverAddress and serverPort are always the first TCP one.
    /// </summary>
    private readonly List<ServerEndpoint> serverEndpoints;
    private readonly int timeoutMs;
    private readonly int logLookbackDays;
    private readonly LogScanBaseline freshLogBaseline;
    private readonly string overrideReportsRoot;
    private readonly string overrideLogFolder;
    private DiagnosticRun run;
    private Action<int, string, DiagnosticResult> progress;
    private readonly object resultsLock = new object();

    // Filled in by the service step, from Windows or from ServiceRunningOverride;
    // the log step reads it when the log shows the service was down.
    internal bool? ServiceRunningNow;

    // Every step records, before it does anything, the question list rule
    // section it is working on.
    [ThreadStatic] private static int currentSection;

    /// <summary>
    /// Rows added so far; counted under resultsLock.
    /// </summary>
    private int addCounter;

    // The repairs the unified fixer made just before it started this scan. Run takes the list once and
    // clears it, so this run's report lists them and a later run does not.
    internal static List<string> RepairsBeforeScan;

    private void AnalyzeConnectionPath(string text)
    {
        var summary = ConnectionPathSummary.Parse(text);
        // A log with no connections and no relay gives no finding at all, not even an Ok one.
        if (summary.Connections == 0 && summary.RelayServers.Count == 0) return;
        AddTechnical("مسیر اتصال در لاگ", summary.Technical());

        var blocked = new List<string>();
        int pathTested = 0;
        // At most four relays are probed, which bounds this step to eight TCP attempts even when
        // the log names many relays.
        foreach (var relay in summary.RelayServers.Take(4))
        {
            string address; int port;
            if (!ConnectionPathSummary.TrySplit(relay, out address, out port)) continue;
            var endpoint = new ServerEndpoint { ServerKind = "سرور واسط", Address = address, Port = port, Protocol = EndpointProtocol.Tcp };
            var path = TestTcpEndpoint(endpoint);
            // A failed probe is retried once, so a relay is reported blocked only after two failed
            // attempts in a row.
            if (!path.Success) path = TestTcpEndpoint(endpoint);
            // Counted whether or not the probe succeeded, it counts only relays that were probed;
            // the Ok text mentions reachability only when this is above zero.
            pathTested++;
            AddTechnical("سرور واسط استفاده‌شده " + relay, path.Detail);
            if (!path.Success) blocked.Add(relay);
        }

        string connects = summary.Connections == 0 ? ""
            : FreshRepairPlanner.Persian(summary.Connections) + " اتصال در لاگ پیدا شد؛ زمان برقراری معمولاً " + ConnectionPathSummary.Seconds(summary.MedianSeconds) + " بود.";

        // A blocked relay outranks slow setup: when both hold, only the reachability warning is
        // raised.
        if (blocked.Count > 0)
            Add(DiagnosticLevel.Warning, "دسترسی به سرور واسط اتصال",
                "سرور واسطی که dalmeza‌دسک برای اتصال‌ها استفاده کرده (" + string.Join("، ", blocked.ToArray()) + ") از این سیستم در دسترس نیست. " + connects,
                "فایروال، آنتی‌ویروس یا شبکهٔ فعلی ممکن است این پورت را بسته باشد. یک اینترنت دیگر (مثلاً هات‌اسپات گوشی) را امتحان کنید: اگر با آن وصل شد، مشکل از شبکهٔ فعلی است و باید پورت بالا باز شود؛ در غیر این صورت به پشتیبانی خبر دهید.",
                78);
        else if (summary.Connections > 0 && summary.MedianSeconds > SlowSetupSeconds)
            Add(DiagnosticLevel.Warning, "سرعت برقراری اتصال",
                "برقراری اتصال کند است: " + connects + " (کندترین: " + ConnectionPathSummary.Seconds(summary.SlowestSeconds) + ")",
                "اینترنت این سیستم یا طرف مقابل کند یا ناپایدار است. " + MilelixButtonNumbers.Ref(MilelixButtonId.CodecGuide) + " را بزنید تا سرعت اینترنت تا سرور dalmeza سنجیده شود.",
                78);
        else
            Add(DiagnosticLevel.Ok, "مسیر اتصال",
                (connects + (pathTested > 0 ? " سرور واسط dalmeza در دسترس است." : "")).Trim(),
                "اتصال‌های dalmeza‌دسک از سرور واسط dalmeza برقرار می‌شوند و این مسیر سالم است.",
                78);
    }

    internal List<TechnicalEntry> MaintenanceNotes { get; set; }

    public DiagnosticEngine()
        : this(1)
    {
    }

    public DiagnosticEngine(int selectedLogLookbackDays)
        : this(selectedLogLookbackDays, null)
    {
    }

    /// <summary>
    /// 3500 ms timeout and the current network settings are used for normal runs.
    /// </summary>
    public DiagnosticEngine(int selectedLogLookbackDays, LogScanBaseline selectedFreshLogBaseline)
        : this(MilelixNetworkSettings.Snapshot().Endpoints, 3500, null, null, selectedLogLookbackDays, selectedFreshLogBaseline)
    {
    }

    internal DiagnosticEngine(string address, int port, int timeout, string reportsRoot, string logFolder)
        : this(address, port, timeout, reportsRoot, logFolder, null)
    {
    }

    /// <summary>
    /// Test constructor: one TCP endpoint and a one-day lookback.
    /// </summary>
    internal DiagnosticEngine(string address, int port, int timeout, string reportsRoot, string logFolder, LogScanBaseline selectedFreshLogBaseline)
        : this(new List<ServerEndpoint> { new ServerEndpoint { ServerKind = "سرور آزمایشی", Address = address, Port = port, Protocol = EndpointProtocol.Tcp } },
               timeout, reportsRoot, logFolder, 1, selectedFreshLogBaseline)
    {
    }

    private DiagnosticEngine(List<ServerEndpoint> endpoints, int timeout, string reportsRoot, string logFolder, int selectedLogLookbackDays, LogScanBaseline selectedFreshLogBaseline)
    {
        if (endpoints == null || endpoints.Count == 0)
            throw new ArgumentException("At least one endpoint is required.", "endpoints");
        // Endpoints and baseline are copied, so later changes to the caller's list or baseline do
        // not reach a running engine.
        serverEndpoints = endpoints.Select(item => item.Copy()).ToList();
        // First throws when no endpoint is TCP; the list check above only rules out an empty list,
        // so a UDP-only list fails here.
        var firstTcp = serverEndpoints.First(item => item.Protocol == EndpointProtocol.Tcp);
        serverAddress = firstTcp.Address;
        serverPort = firstTcp.Port;
        timeoutMs = timeout;
        // Clamped to 1..90 days: 0 or a negative count becomes 1, and 365 becomes 90.
        logLookbackDays = Math.Max(1, Math.Min(90, selectedLogLookbackDays));
        freshLogBaseline = selectedFreshLogBaseline == null ? null : selectedFreshLogBaseline.Copy();
        overrideReportsRoot = reportsRoot;
        overrideLogFolder = logFolder;
    }

    internal static List<ServerEndpoint> CreateDefaultEndpoints()
    {
        var endpoints = new List<ServerEndpoint>();
        AddEndpointSet(endpoints, "سرور عادی", "203.0.113.107", new int[] { 21116, 11116, 31116 }, new int[] { 21116, 11116, 31116 });
        // 30 and 107 serve the same identity; the parallel 12116
        // relay on 30 seats were lost, so
        // the check stops probing the dead port and sends it to the healthy twin.
        AddEndpointSet(endpoints, "سرور عادی", "203.0.113.30", new int[] { 21116, 12116, 22116, 32116 }, new int[] { 21116, 12116, 22116, 32116 });
        AddEndpointSet(endpoints, "سرور عادی", "203.0.113.109", new int[] { 21117 }, new int[0]);
        AddEndpointSet(endpoints, "سرور حرفه‌ای", "203.0.113.29", new int[] { 21116, 11116, 31116 }, new int[] { 21116, 11116, 31116 });
        foreach (var item in endpoints)
            if (item.Address == "203.0.113.30" && item.Port == 12116)
                item.Address = "203.0.113.107";
        return endpoints;
    }

    // Every file in the log folders at this moment. Taken before the candidates are decided, because a repair
    // creates a new log file while its status is being written, and that file is exactly what the report has
    // to read.
    internal static LogScanBaseline CaptureCurrentLogBaseline()
    {
        // Always the default user folder, never the engine's override.
        return CaptureLogBaseline(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "log"));
    }

    private static LogScanBaseline CaptureLogBaseline(string logFolder)
    {
        // Local time is stored; comparisons against file times must also use local time.
        var baseline = new LogScanBaseline { CapturedAt = DateTime.Now };
        try
        {
            // A baseline from a folder that cannot be read is empty, not null, so callers always
            // get an object.
            foreach (var file in AllLogFiles(logFolder))
            {
                try
                {
                    baseline.Files[file.FullName] = new LogFileBaseline
                    {
                        Length = file.Length,
                        CreationTime = file.CreationTime,
                        LastWriteTime = file.LastWriteTime
                    };
                }
                catch (Exception)
                {
                    // A file that disappears halfway contributes no baseline.
                }
            }
        }
        catch (Exception)
        {
            // An unreadable folder contributes no baseline.
        }
        return baseline;
    }

    // A file written by the service runs in Windows session 0, where no
    // program can look at %APPDATA%\MilelixDesk: the profile that folder is
    // built from belongs to the person who is logged in on the desktop, and
    // the service has no profile of its own in the personal sense of the
    // word. This is the folder by default, which is why a problem recorded
    // by the service used to go unread and the workstation saw nothing
    // wrong with it.
    internal static IEnumerable<string> ServiceLogFolders()
    {
        return HostFileProbe.ServiceFolders(@"\MilelixDesk", HostFileProbe.LogFolder);
    }

    // Every log file in the folder a person's application essentially uses, together
    // with the files the service wrote. Descends into subfolders too, because a
    // rolled day of logs may sit in a subfolder of either.
    internal static List<FileInfo> AllLogFiles(string userFolder)
    {
        var found = new List<FileInfo>();
        // The user folder comes first, then every service folder; a folder that is missing or
        // fails to list is skipped without stopping the others.
        foreach (var folder in new[] { userFolder }.Concat(ServiceLogFolders()))
        {
            try
            {
                if (!Directory.Exists(folder)) continue;
                found.AddRange(new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories)
                    .Where(f => !MilelixCrashRecords.IsRecord(f))

                    // A listing's sizes can be stale (a file still being written, a network drive that has gone
                    // away), so each file is read again as it is now; one that is gone or empty is left out.
                    .Select(LiveInfo).Where(f => f != null && f.Length > 0));
            }
            catch (Exception) { }
        }
        return found;
    }

    // The same file with its statistics as they are now, or nothing when it is gone.
    internal static FileInfo LiveInfo(FileInfo file)
    {
        try
        {
            // Refresh discards cached statistics, so Length and Exists reflect the file now, not
            // when the folder was listed.
            file.Refresh();
            return file.Exists ? file : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The file as a person thinks of it: out of which folder it comes, so that "id_server.log" of the
    // service cannot be mistaken for the one a program wrote: several folders carry that very name.
    internal static string LogOutputName(string userFolder, FileInfo log)
    {
        string full = log.FullName;
        string origin = "";
        foreach (var folder in new[] { userFolder }.Concat(ServiceLogFolders()))
        {
            string root = folder.TrimEnd(Path.DirectorySeparatorChar);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            string within = full.Substring(root.Length + 1);
            // Service files get a "service-" prefix, so service id_server.log becomes
            // "service-id_server.log" and stays apart from the user's file of that name.
            origin = folder == userFolder ? "" : "service-";
            // Subfolders are flattened with dashes: "2024\\a.log" under the user folder becomes
            // "2024-a.log".
            return origin + within.Replace(Path.DirectorySeparatorChar, '-');
        }
        // A file under none of the known folders keeps its bare name.
        return log.Name;
    }

    // One file, classified. Content is read only for the two kinds that can ever establish a unique
    // identity: for a tray copy or the portable client that read would be a permanently wasted cost on every log
    // folder they draw.
    internal static LogCandidate Candidate(string userFolder, FileInfo log, bool inWindow, bool lookForIdentity)
    {
        string full = log.FullName;
        string name = log.Name;
        bool service = false;
        foreach (var folder in new[] { userFolder }.Concat(ServiceLogFolders()))
        {
            string root = folder.TrimEnd(Path.DirectorySeparatorChar);
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            // Kind is decided from the path relative to its root, while Name keeps the full path.
            name = full.Substring(root.Length + 1);
            service = folder != userFolder;
            break;
        }
        var candidate = new LogCandidate
        {
            File = log,
            Name = full,
            Kind = MilelixLogSelection.KindOf(name, service),
            Written = log.LastWriteTime,
            InWindow = inWindow
        };
        // Content is read only when the caller asks for it and the kind is a service kind or Ui.
        if (lookForIdentity && (MilelixLogSelection.IsServiceKind(candidate.Kind) || candidate.Kind == LogKind.Ui))
            if (log.Length <= 20 * 1024 * 1024)
                candidate.Identity = MentionsIdentity(full);
        return candidate;
    }

    // Signals that a silent first launch created the local ID material.
    internal static bool MentionsIdentity(string path)
    {
        // Shared reader: the plain reader opened every file without FileShare, so a log the service still had
        // open was skipped, which made the same machine read differently between runs.
        try
        {
            // Sharing read, write and delete lets a file still held open by the service or client
            // be read instead of throwing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(stream, new UTF8Encoding(false, false), false))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    if (line.IndexOf("Generated id ", StringComparison.Ordinal) >= 0 ||
                        line.IndexOf("Generated new keypair", StringComparison.Ordinal) >= 0)
                        return true;
            }
        }
        catch (Exception) { }
        return false;
    }

    private string ResolveLogFolder()
    {
        // A blank override counts as none and falls back to the user's roaming log folder.
        if (!string.IsNullOrWhiteSpace(overrideLogFolder)) return overrideLogFolder;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "log");
    }

    private static void AddEndpointSet(List<ServerEndpoint> endpoints, string serverKind, string address, IEnumerable<int> tcpPorts, IEnumerable<int> udpPorts)
    {
        foreach (var port in tcpPorts)
            endpoints.Add(new ServerEndpoint { ServerKind = serverKind, Address = address, Port = port, Protocol = EndpointProtocol.Tcp });
        foreach (var port in udpPorts)
            endpoints.Add(new ServerEndpoint { ServerKind = serverKind, Address = address, Port = port, Protocol = EndpointProtocol.Udp });
    }
}
