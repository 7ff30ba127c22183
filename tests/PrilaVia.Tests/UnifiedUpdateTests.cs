/*
 * Exercises the unified updater. The version request and answer go through a loopback
 * VersionServer, the announced package is validated into a plan, and UnifiedFlow decides with fake
 * operations. The file also covers the reinstall guard, the choice of a site release, signer
 * checks, installed-version detection through a fake probe, and install log lines. xUnit builds a
 * new instance per test, so every test gets its own server and empty answer queue. The constructor
 * points UnifiedUpdate at that server and fixes the architecture and edition flags, and Dispose
 * undoes this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PrilaVia.Tests {
// UnifiedUpdate's statics (Endpoint, TargetX64, the edition flags) are shared by these tests.
[Collection("UnifiedUpdate")]
public class UnifiedUpdateTests : IDisposable {
    // A version API on 127.0.0.1: answers each POST with the next queued (status, body) and keeps
    // the request bodies it received.
    sealed class VersionServer : IDisposable {
        readonly LoopbackHttp server;
        /// <summary>
        /// Answers are served first in, first out; when the queue is empty the server replies 404
        /// with an empty body.
        /// </summary>
        internal readonly Queue<KeyValuePair<int, string>> Answers = new Queue<KeyValuePair<int, string>>();
        internal readonly List<string> Requests = new List<string>();
        internal readonly string Endpoint;
        internal VersionServer() {
            server = new LoopbackHttp(context => {
                // Records the method and body under a lock, since the listener may handle a
                // request on another thread.
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) lock (Requests) Requests.Add(context.Request.HttpMethod + " " + reader.ReadToEnd());
                KeyValuePair<int, string> answer;
                lock (Answers) answer = Answers.Count > 0 ? Answers.Dequeue() : new KeyValuePair<int, string>(404, "");
                byte[] body = Encoding.UTF8.GetBytes(answer.Value);
                context.Response.StatusCode = answer.Key;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            Endpoint = server.Root + "api/version";
        }
        /// <summary>
        /// Must be called before the call that sends the POST it answers.
        /// </summary>
        internal void Answer(int status, string body) { lock (Answers) Answers.Enqueue(new KeyValuePair<int, string>(status, body)); }
        public void Dispose() { server.Dispose(); }
    }

    /// <summary>
    /// Current Unix seconds as text, used as server_time_unix so the answer shows no clock skew.
    /// </summary>
    static string Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(); }
    static string Answer(string version, string url, string time) { return "{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"is_force\":false,\"server_time_unix\":" + time + "}"; }
    /// <summary>
    /// An x86_64 installer on the expected download host, which fits TargetX64 = true.
    /// </summary>
    const string X64Package = "https://downloads.example/download/dorsandesk-10.9.9-x86_64.msi";

    readonly VersionServer server = new VersionServer();
    /// <summary>
    /// A field initializer runs before the constructor body, so this captures the endpoint before
    /// it is replaced.
    /// </summary>
    readonly string endpointBefore = UnifiedUpdate.Endpoint;

    public UnifiedUpdateTests() {
        // The way the program reaches a test server: its own command-line argument.
        UnifiedUpdate.Endpoint = UnifiedUpdate.EndpointFromArguments(new[] { "--run", "--update-endpoint=" + server.Endpoint });
        // Server-edition packages are not allowed, and none is required.
        UnifiedUpdate.TargetX64 = true; UnifiedUpdate.AllowServerEdition = false; UnifiedUpdate.RequireServerEdition = false;
    }
    /// <summary>
    /// TargetX64 goes back to null, not to an earlier value.
    /// </summary>
    public void Dispose() { server.Dispose(); UnifiedUpdate.Endpoint = endpointBefore; UnifiedUpdate.TargetX64 = null; }

    // The flow's view of the machine: what is installed, what was installed before without being
    // confirmed, and what it asked to repair or install.
    sealed class Ops : IUnifiedOperations {
        internal InstalledState State = new InstalledState();
        internal string Earlier;
        internal int ClockRepairs, Checks;
        internal readonly List<string> Installs = new List<string>();
        public InstalledState Installed() { return State; }
        /// <summary>
        /// NoUser marks an unattended run with no one to confirm.
        /// </summary>
        public InstallChoice ConfirmInstall(bool installed) { return InstallChoice.NoUser; }
        public string UnconfirmedInstall() { return Earlier; }
        public void RememberUnconfirmedInstall(string version) { Earlier = version; }
        public MaintenanceResult ConfigureDns() { return new MaintenanceResult { Success = true }; }
        public MaintenanceResult PrepareClock() { return new MaintenanceResult { Success = true }; }
        public void WaitRetry() { }
        /// <summary>
        /// Does the real HTTP check, so flow tests consume the queued answers and Checks counts the
        /// round trips.
        /// </summary>
        public UnifiedVersionResponse Check(string version) { Checks++; return UnifiedUpdate.Check(UnifiedUpdate.Request(version, "10.0.19045", true)); }
        /// <summary>
        /// Records the version asked for and returns a result holding only a message.
        /// </summary>
        public MilelixUpdateResult Install(string current, UnifiedVersionResponse response) { Installs.Add(response.version); return new MilelixUpdateResult { Message = "stopped here" }; }
        /// <summary>
        /// This and the other throwing members make a test fail if the flow ever reaches them.
        /// </summary>
        public DiagnosticRun Scan() { throw new InvalidOperationException("no scan here"); }
        public MaintenanceResult RepairTime() { ClockRepairs++; return new MaintenanceResult { Success = true, Changed = true, Message = "clock set" }; }
        public MilelixFinishOutcome Finish() { throw new InvalidOperationException(); }
        public MaintenanceResult CleanLeftovers() { throw new InvalidOperationException(); }
        public MaintenanceResult FixFirewall() { throw new InvalidOperationException(); }
        public WrongCardOutcome FixWrongCard() { return null; }
        public bool ServerOs() { return false; }
        public EditionVerdict Edition() { throw new InvalidOperationException(); }
        public UnifiedVersionResponse Check64(string version) { throw new InvalidOperationException(); }
        public MilelixUpdateResult Install64(string current, UnifiedVersionResponse response) { throw new InvalidOperationException(); }
        public void Report(string stage, string status, string detail) { }
    }

    [Fact]
    public void VersionAnswerBecomesAPlanForTheAnnouncedPackage() {
        server.Answer(200, Answer("10.9.9", X64Package, Now()));
        UnifiedVersionResponse answer = UnifiedUpdate.Check(UnifiedUpdate.Request("10.9.7+190", "10.0.19045", true));
        string sent = server.Requests.Single();
        Assert.StartsWith("POST ", sent);
        Assert.Contains("\"arch\":\"x86_64\"", sent);
        Assert.Contains("\"current_version\":\"10.9.7+190\"", sent);
        Assert.Contains("\"typ\":\"dorsandesk-client\"", sent);
        // device_id must be an array of exactly 32 numbers.
        Assert.Matches("\"device_id\":\\[\\d+(,\\d+){31}\\]", sent);
        Assert.True(UnifiedUpdate.NeedsUpdate(UnifiedUpdate.NormalizeVersion("10.9.7+190"), answer));
        MilelixUpdatePlan plan = UnifiedUpdate.CreatePlan("10.9.7", answer);
        Assert.Equal(X64Package, plan.InstallerUrl);
        // The file name is the URL's last path segment, and the minimum version is the announced
        // one.
        Assert.Equal("dorsandesk-10.9.9-x86_64.msi", plan.InstallerFileName);
        Assert.Equal(new Version(10, 9, 9), plan.MinimumVersion);
        Assert.Equal("10.9.7", plan.DetectedVersion);
        Assert.False(plan.SiteRelease);
    }

    [Theory]
    [InlineData("http://downloads.example/download/dorsandesk-10.9.9-x86_64.msi")]         // not https
    [InlineData("https://downloads.example.evil/download/dorsandesk-10.9.9-x86_64.msi")]    // another host
    [InlineData("https://downloads.example/download/dorsandesk-10.9.9-x86.msi")]            // the other architecture
    [InlineData("https://downloads.example/download/dorsandesk-server-10.9.9-x86_64.msi")]  // a server edition not allowed here
    [InlineData("https://downloads.example/download/dorsandesk-10.9.9-x86_64.zip")]         // not an installer
    public void PlanRefusesAPackageThatDoesNotFit(string url) {
        // ThrowsAny accepts any exception type, so each row only needs the plan to be refused.
        Assert.ThrowsAny<Exception>(() => UnifiedUpdate.CreatePlan("10.9.7", new UnifiedVersionResponse { version = "10.9.9", url = url }));
    }

    [Theory]
    [InlineData(200, "{\"version\":\"10.9.9\"}", typeof(InvalidDataException), false)]             // no url
    [InlineData(200, "<html>busy</html>", typeof(InvalidDataException), false)]                     // not JSON
    [InlineData(200, "{\"version\":\"latest\",\"url\":\"" + X64Package + "\"}", typeof(InvalidDataException), false)]
    [InlineData(200, "SKEW", typeof(UnifiedClockSkewException), false)]                             // an hour apart
    [InlineData(503, "", typeof(WebException), true)]
    public void MalformedSkewedOrFailedAnswerThrowsItsKind(int status, string body, Type kind, bool transient) {
        // The SKEW row sends a well-formed answer whose server time is an hour behind; only the
        // 503 failure counts as transient.
        server.Answer(status, body == "SKEW" ? Answer("10.9.9", X64Package, (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 3600).ToString()) : body);
        Exception error = Assert.ThrowsAny<Exception>(() => UnifiedUpdate.Check(UnifiedUpdate.Request("10.9.7", "10.0", true)));
        Assert.IsType(kind, error);
        Assert.Equal(transient, UnifiedUpdate.IsTransient(error));
    }

    [Fact]
    public void SkewedAnswerRepairsTheClockOnceThenInstallsTheAnnouncedVersion() {
        // The first answer is two hours ahead, the second is current. The flow repairs the clock
        // once and checks again, then installs 10.9.9. Install returns only a message, so the
        // outcome is blocked.
        server.Answer(200, Answer("10.9.9", X64Package, (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 7200).ToString()));
        server.Answer(200, Answer("10.9.9", X64Package, Now()));
        var ops = new Ops { State = new InstalledState { Installed = true, Version = "10.9.7" } };
        UnifiedOutcome outcome = UnifiedFlow.Run(ops, true);
        Assert.Equal(1, ops.ClockRepairs);
        Assert.Equal(2, ops.Checks);
        Assert.Equal(new[] { "10.9.9" }, ops.Installs);
        Assert.True(outcome.Blocked);
    }

    [Theory]
    [InlineData("10.9.9", "10.9.9", false)]    // installed before and still not readable: not again
    [InlineData("۱۰.۹.۹", "10.9.9", false)]    // the same version in Persian digits
    [InlineData("10.9.8", "10.9.9", true)]     // a newer release is tried
    [InlineData(null, "10.9.9", true)]
    public void ReinstallGuardStopsAnUnattendedLoopOnTheSameVersion(string earlier, string announced, bool installs) {
        server.Answer(200, Answer(announced, X64Package, Now()));
        var ops = new Ops { Earlier = earlier };
        // Ops starts with nothing installed. The same version, also written in Persian digits, is
        // not installed again, while AvailableVersion still reports the announcement.
        UnifiedOutcome outcome = UnifiedFlow.Run(ops, true);
        Assert.Equal(installs, ops.Installs.Count == 1);
        Assert.Equal(announced, outcome.AvailableVersion);
    }

    [Fact]
    public void ReinstallMarkerIsKeptNormalizedAndCleared() {
        string before = UnifiedReinstallGuard.StorePath, folder = Path.Combine(Path.GetTempPath(), "UnifiedUpdate-" + Guid.NewGuid().ToString("N"));
        // The guard file is moved into a fresh temp folder; Write creates the nested folders, and
        // Read returns null while no file exists.
        UnifiedReinstallGuard.StorePath = Path.Combine(folder, "Unified", "UnconfirmedInstall.txt");
        try {
            Assert.Null(UnifiedReinstallGuard.Read());
            UnifiedReinstallGuard.Write("10.9.7+190");
            // Write stores the normalized form, turning +190 into .190, and Write(null) clears the
            // marker.
            Assert.Equal("10.9.7.190", UnifiedReinstallGuard.Read());
            UnifiedReinstallGuard.Write(null);
            Assert.Null(UnifiedReinstallGuard.Read());
        } finally { UnifiedReinstallGuard.StorePath = before; if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("--update-endpoint=https://api.example.net/api/version", "https://api.example.net/api/version")]
    [InlineData("--update-endpoint=http://127.0.0.1:8080/api/version", "http://127.0.0.1:8080/api/version")]
    [InlineData("--update-endpoint=http://api.example.net/api/version", null)]   // plain http off this machine
    [InlineData("--update-endpoint=/api/version", null)]
    public void EndpointArgumentAcceptsHttpsOrLoopbackOnly(string argument, string expected) {
        // https is accepted for any host, plain http only for a loopback address, and a path with
        // no host is refused, each refusal as InvalidDataException.
        if (expected == null) Assert.Throws<InvalidDataException>(() => UnifiedUpdate.EndpointFromArguments(new[] { argument }));
        else Assert.Equal(expected, UnifiedUpdate.EndpointFromArguments(new[] { argument }));
    }

    [Theory]
    [InlineData("10.9.7", "10.9.8", true, "10.9.9", "10.9.9")]   // the site is newer than both
    [InlineData("10.9.7", "10.9.9", true, "10.9.8", "api")]      // the server's answer is newer
    [InlineData("10.9.7", "10.9.9", false, "10.9.8", "10.9.8")]  // the answer does not fit this edition
    [InlineData("10.9.9", null, true, "10.9.9", "none")]         // nothing newer than installed
    public void SiteReleaseIsChosenOnlyWhenNewerOrTheAnswerCannotBeUsed(string current, string api, bool fits, string site, string chosen) {
        var answer = api == null ? null : new UnifiedVersionResponse { version = api, url = X64Package };
        var release = new SiteRelease { Version = site, Url = "https://downloads.example/download/dorsandesk-" + site + "-x86_64.msi" };
        UnifiedVersionResponse result = UnifiedSiteUpdate.Choose(current, answer, fits, release);
        if (chosen == "none") Assert.Null(result);
        else if (chosen == "api") Assert.Same(answer, result);
        else { Assert.True(result.FromSite); Assert.Equal(chosen, result.version); Assert.Equal(release.Url, result.url); }
        // A site release on another host is refused in every row, including rows where the site
        // would not be chosen.
        Assert.Throws<InvalidDataException>(() => UnifiedSiteUpdate.Choose(current, answer, fits, new SiteRelease { Version = site, Url = "https://elsewhere.example/x.msi" }));
    }

    [Fact]
    public void SignerMustBeTheMakersAndASiteReleaseMustBeSigned() {
        // Null means no problem. A missing signer is accepted only when the package is not a site
        // release, and a different signer is never accepted.
        Assert.Null(UnifiedSiteUpdate.SignerProblem(new MilelixPackageInfo { Signer = "CN=Dorsan Desk Co" }, true));
        Assert.Null(UnifiedSiteUpdate.SignerProblem(new MilelixPackageInfo(), false));
        Assert.NotNull(UnifiedSiteUpdate.SignerProblem(new MilelixPackageInfo(), true));
        Assert.NotNull(UnifiedSiteUpdate.SignerProblem(new MilelixPackageInfo { Signer = "CN=Someone Else" }, false));
    }

    // A machine as the installed-product probe sees it.
    sealed class Probe : IInstalledProbe {
        internal string Registered;
        internal string[] Candidates = new string[0];
        internal MilelixInstallationInfo[] Uninstall = new MilelixInstallationInfo[0];
        internal Dictionary<string, string> Versions = new Dictionary<string, string>();
        public string RegisteredExecutable() { return Registered; }
        public IEnumerable<string> CandidateExecutables() { return Candidates; }
        public IEnumerable<MilelixInstallationInfo> Entries() { return Uninstall; }
        /// <summary>
        /// FileVersion indexes the map directly, so it is only meant for paths ProgramFile has
        /// accepted.
        /// </summary>
        public bool ProgramFile(string path) { return Versions.ContainsKey(path); }
        public string FileVersion(string path) { return Versions[path]; }
    }

    [Fact]
    public void InstalledIsTheServiceExecutableFirstThenCandidatesThenUninstallEntries() {
        // A plain product entry and one with a localized name and Persian digits. Next, an entry
        // uninstalled through a browser app id and one for a diagnostic tool, which has the
        // highest version.
        var entries = new[] {
            new MilelixInstallationInfo { DisplayName = "dorsandesk", DisplayVersion = "10.8.5", RegistrySource = "a" },
            new MilelixInstallationInfo { DisplayName = "درسان‌دسک", DisplayVersion = "۱۰.۹.۱", RegistrySource = "b" },
            new MilelixInstallationInfo { DisplayName = "dorsandesk", DisplayVersion = "11.0", UninstallString = "\"C:\\Edge\\msedge.exe\" --uninstall-app-id=abc", RegistrySource = "web" },
            new MilelixInstallationInfo { DisplayName = "dorsandesk Diagnostic", DisplayVersion = "12.0", RegistrySource = "tool" } };
        // The registered service executable wins even though a candidate has the higher 10.9.9, so
        // order decides, not the highest version; its +190 build suffix is normalized.
        var probe = new Probe { Registered = @"C:\svc\dorsandesk.exe", Candidates = new[] { @"C:\pf\dorsandesk.exe", @"C:\other\dorsandesk.exe" }, Uninstall = entries };
        probe.Versions[@"C:\svc\dorsandesk.exe"] = "10.9.7+190";
        probe.Versions[@"C:\pf\dorsandesk.exe"] = "10.9.9";
        var lines = new List<string>();
        InstalledState state = UnifiedInstalled.Detect(probe, lines.Add);
        Assert.Equal(@"C:\svc\dorsandesk.exe", state.Executable);
        Assert.Equal("10.9.7.190", state.Version);
        Assert.True(state.Installed);
        Assert.Contains(lines, l => l.Contains("10.9.7.190"));
        // Without a readable file version the highest product entry counts; web apps and other tools do not.
        probe.Versions[@"C:\svc\dorsandesk.exe"] = ""; probe.Versions.Remove(@"C:\pf\dorsandesk.exe");
        state = UnifiedInstalled.Detect(probe, null);
        Assert.Equal(@"C:\svc\dorsandesk.exe", state.Executable);
        Assert.Equal("10.9.1", state.Version);
        Assert.StartsWith("uninstall entry b", state.Source);
        // Only a web app and another tool: nothing is installed.
        state = UnifiedInstalled.Detect(new Probe { Uninstall = entries.Skip(2).ToArray() }, null);
        Assert.False(state.Installed);
        Assert.Null(state.Version);
    }

    [Fact]
    public void InstallSequenceLinesReachTheRunLog() {
        // A plan for a .zip installer; running the native steps on it must fail, and the log must
        // name the stage where it stopped.
        var plan = new MilelixUpdatePlan { InstallerUrl = "https://downloads.example/download/dorsandesk-10.9.9-x86_64.zip", InstallerFileName = "dorsandesk.zip", MinimumVersion = new Version(10, 9, 9) };
        var lines = new List<string>();
        MilelixUpdateResult result = UnifiedInstall.Run(new NativeInstallSteps(plan, null, lines.Add));
        Assert.False(result.Success);
        Assert.Contains(lines, l => l.StartsWith("Install stopped; stage=" + result.FailureStage));
    }
}
}
