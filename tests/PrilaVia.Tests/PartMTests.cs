using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PrilaVia.Tests
{
    // The service-hosts mapping is process-wide, so these tests run alone.
    [CollectionDefinition("PartM service hosts", DisableParallelization = true)]
    public sealed class PartMServiceHostsCollection { }

    [Collection("PartM service hosts")]
    public sealed class PartMTests
    {
        private static Dictionary<string, string> Map(string host, string to)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { host, to } };
        }

        [Fact]
        public void DownloadHostIsTheMappedOneStillOverHttps()
        {
            Dictionary<string, string> saved = MilelixNetworkSettings.Hosts;
            try
            {
                MilelixNetworkSettings.Hosts = new Dictionary<string, string>();
                Assert.True(MilelixDownloadPolicy.Allowed("https://downloads.example/download/a.msi"));
                Assert.False(MilelixDownloadPolicy.Allowed("https://downloads.example:8443/download/a.msi"));
                Assert.Equal("https://downloads.example/download/desk-windows-x86.msi?os=windows&arch=x86&ext=msi", DiagnosticEngine.SelectWindowsInstallerUrl(false));

                MilelixNetworkSettings.Hosts = Map("downloads.example", "localhost:8443");
                Assert.True(MilelixDownloadPolicy.Allowed("https://localhost:8443/download/a.msi"));
                Assert.False(MilelixDownloadPolicy.Allowed("http://localhost:8443/download/a.msi"));
                Assert.False(MilelixDownloadPolicy.Allowed("https://localhost/download/a.msi"));
                Assert.False(MilelixDownloadPolicy.Allowed("https://downloads.example/download/a.msi"));
                Assert.Equal("https://localhost:8443/download/desk-windows-x86.msi?os=windows&arch=x86&ext=msi", DiagnosticEngine.SelectWindowsInstallerUrl(false));

                // Without a port the scheme's default port is the allowed one.
                MilelixNetworkSettings.Hosts = Map("downloads.example", "localhost");
                Assert.True(MilelixDownloadPolicy.Allowed("https://localhost/a.msi"));
                Assert.False(MilelixDownloadPolicy.Allowed("https://localhost:8443/a.msi"));

                // A bare host:port keeps its port.
                MilelixNetworkSettings.Hosts = Map("203.0.113.107", "127.0.0.1");
                Assert.Equal("127.0.0.1:21116", MilelixNetworkSettings.Service("203.0.113.107:21116"));
                Assert.Equal("203.0.113.109:21116", MilelixNetworkSettings.Service("203.0.113.109:21116"));
            }
            finally { MilelixNetworkSettings.Hosts = saved; }
        }

        [Theory]
        [InlineData("<MilelixServiceHosts version=\"2\"><Host name=\"a.example\" address=\"localhost\"/></MilelixServiceHosts>")]
        [InlineData("<MilelixServiceHosts version=\"1\"><Host name=\"a.example\" address=\"localhost:8443/x\"/></MilelixServiceHosts>")]
        [InlineData("<MilelixServiceHosts version=\"1\"><Host name=\"a.example\" address=\"user@localhost\"/></MilelixServiceHosts>")]
        [InlineData("<MilelixServiceHosts version=\"1\"><Host name=\"a.example\" address=\"203.0.113.5:8443\"/></MilelixServiceHosts>")] // not this machine
        public void ServiceHostsFileRefusesWhatIsNotAPlainHostAndPort(string xml)
        {
            Assert.Throws<IOException>(() => MilelixNetworkSettings.ParseHosts(xml));
        }

        // A bad service-hosts.xml leaves only the mapping empty: the network settings beside it stay in force.
        [Fact]
        public void BadServiceHostsFileKeepsTheNetworkSettings()
        {
            string temp = Path.Combine(Path.GetTempPath(), "PartM-" + Guid.NewGuid().ToString("N"));
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            try
            {
                MilelixNetworkOptions local = MilelixNetworkSettings.Defaults();
                for (int i = 0; i < local.Endpoints.Count; i++) { local.Endpoints[i].Address = "127.0.0.1"; local.Endpoints[i].Port = 41000 + i; }
                local.ExpectedDnsAddress = "127.0.0.1"; local.Resolvers = new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.4" };
                Directory.CreateDirectory(Path.GetDirectoryName(MilelixNetworkSettings.SettingsPath));
                File.WriteAllText(MilelixNetworkSettings.SettingsPath, MilelixNetworkSettings.Serialize(local));
                File.WriteAllText(MilelixNetworkSettings.HostsPath, "<MilelixServiceHosts version=\"2\"/>");
                MilelixNetworkSettings.Load();
                Assert.All(MilelixNetworkSettings.Snapshot().Endpoints, e => Assert.Equal("127.0.0.1", e.Address));
                Assert.Equal("127.0.0.4", MilelixNetworkSettings.Resolvers[3]);
                Assert.Empty(MilelixNetworkSettings.Hosts);
                Assert.StartsWith("فایل نشانی سرویس‌ها", MilelixNetworkSettings.LoadWarning);
            }
            finally
            {
                try { Directory.Delete(temp, true); } catch (IOException) { }
                MilelixNetworkSettings.Load();
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
        }

        [Fact]
        public void ShippedServiceHostsFileParses()
        {
            Dictionary<string, string> hosts = MilelixNetworkSettings.ParseHosts(File.ReadAllText(Path.Combine(Root(), "stubs", "service-hosts.xml")));
            Assert.Equal("localhost:8443", hosts["downloads.example"]);
        }

        /// <summary>
        /// Version check, site release, tool release and speed test against stubs/services.py, whose
        /// CA `.ci/run` (the README's setup step) makes this machine trust.
        /// </summary>
        [Fact]
        public void JobsReachTheStandInThroughTheServiceHosts()
        {
            int port;
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            Dictionary<string, string> saved = MilelixNetworkSettings.Hosts;
            string endpoint = UnifiedUpdate.Endpoint;
            using (Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root(), "stubs", "services.py") + "\" serve " + port + " 0") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    Assert.StartsWith("stand-in:", server.StandardOutput.ReadLine());
                    string to = "localhost:" + port;
                    MilelixNetworkSettings.Hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        { { "api.dorsandesk.example", to }, { "downloads.example", to }, { "api.remote-desk.example", to } };
                    UnifiedUpdate.Endpoint = "https://api.dorsandesk.example/api/version";

                    UnifiedVersionResponse answer = UnifiedUpdate.Check(UnifiedUpdate.Request("3.5.6", "10.0", true));
                    Assert.Equal("3.6.0", answer.version);
                    Assert.Equal("https://" + to + "/download/files/desk-3.6.0-x86_64.msi", answer.url);
                    SiteRelease site = UnifiedSiteUpdate.Discover(a => new InstallerHttpTransport(8000).OpenWithoutRedirect(a), false, false);
                    Assert.Equal("https://" + to + "/download/files/desk-3.6.0-x86.msi", site.Url);

                    ToolRelease tool = ToolUpdater.Check();
                    Assert.Equal("3.5.7", tool.Version);
                    // The hash matches; the stand-in file is then refused as no Windows program.
                    Assert.Contains("برنامهٔ ویندوز نیست", Assert.Throws<InvalidDataException>(() => ToolUpdater.Download(tool, null)).Message);

                    SpeedResult speed = MilelixSpeedProbe.Run(MilelixNetworkSettings.Service(MilelixSpeedProbe.DefaultEndpoint), CancellationToken.None, null);
                    Assert.Equal("", speed.Error);
                    Assert.True(speed.DownloadMbps > 0 && speed.UploadMbps > 0);
                }
                finally
                {
                    MilelixNetworkSettings.Hosts = saved; UnifiedUpdate.Endpoint = endpoint;
                    server.Kill();
                }
            }
        }

        private static string Root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PrilaVia.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
