/*
 * Tests the process-wide service-host mapping in MilelixNetworkSettings. They check how a mapped
 * download host changes which URLs MilelixDownloadPolicy accepts and which installer URL
 * DiagnosticEngine.SelectWindowsInstallerUrl builds. They check that ParseHosts refuses malformed
 * files, and that a bad hosts file on Load empties only the mapping. Each test saves the static it
 * changes (Hosts, or the XDG_DATA_HOME variable) and restores it in finally, because other classes
 * read the same statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PrilaVia.Tests
{
    // The service-hosts mapping is process-wide, so these tests run alone.
    [CollectionDefinition("Service hosts", DisableParallelization = true)]
    public sealed class ServiceHostsCollection { }

    [Collection("Service hosts")]
    public sealed class ServiceHostsTests
    {
        /// <summary>
        /// Builds a one-entry mapping with a case-insensitive comparer, so a lookup of the host in
        /// other letter case still finds the entry.
        /// </summary>
        private static Dictionary<string, string> Map(string host, string to)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { host, to } };
        }

        [Fact]
        public void DownloadHostIsTheMappedOneStillOverHttps()
        {
            // Saved before any change and put back in finally, so a failing assertion does not
            // leave a mapping behind for later tests.
            Dictionary<string, string> saved = MilelixNetworkSettings.Hosts;
            try
            {
                // With no mapping, only the original host on the scheme's default port is allowed;
                // the same host with an explicit 8443 port is refused, so the port is part of the
                // match.
                MilelixNetworkSettings.Hosts = new Dictionary<string, string>();
                Assert.True(MilelixDownloadPolicy.Allowed("https://downloads.example/download/a.msi"));
                Assert.False(MilelixDownloadPolicy.Allowed("https://downloads.example:8443/download/a.msi"));
                Assert.Equal("https://downloads.example/download/desk-windows-x86.msi?os=windows&arch=x86&ext=msi", DiagnosticEngine.SelectWindowsInstallerUrl(false));

                // Once the host is mapped to localhost:8443, the allowed origin is exactly https,
                // localhost and port 8443: plain http, the default port and the original host are
                // all refused. The installer URL keeps its path and query but moves to the mapped
                // host and port.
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
                // Service looks up only the host part of a host:port string, so the mapped address
                // keeps port 21116 and an address absent from the mapping comes back unchanged.
                Assert.Equal("127.0.0.1:21116", MilelixNetworkSettings.Service("203.0.113.107:21116"));
                Assert.Equal("203.0.113.109:21116", MilelixNetworkSettings.Service("203.0.113.109:21116"));
            }
            finally { MilelixNetworkSettings.Hosts = saved; }
        }

        /// <summary>
        /// Each case must fail as IOException: a version other than 1, an address with a path, an
        /// address with a user part, and an address elsewhere than this machine. ParseHosts
        /// therefore accepts only version 1 and a plain host or host:port.
        /// </summary>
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
            // A fresh folder per run; the settings and hosts paths are resolved under
            // XDG_DATA_HOME, so redirecting the variable keeps the real settings files untouched.
            string temp = Path.Combine(Path.GetTempPath(), "ServiceHosts-" + Guid.NewGuid().ToString("N"));
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
            try
            {
                MilelixNetworkOptions local = MilelixNetworkSettings.Defaults();
                // Every endpoint is moved to loopback with ports 41000 plus its index (the third
                // gets 41002), and the resolvers are changed too. Values read back from the file
                // can then be told apart from Defaults().
                for (int i = 0; i < local.Endpoints.Count; i++) { local.Endpoints[i].Address = "127.0.0.1"; local.Endpoints[i].Port = 41000 + i; }
                local.ExpectedDnsAddress = "127.0.0.1"; local.Resolvers = new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.4" };
                // File.WriteAllText does not create folders, so the settings folder is made first;
                // the hosts file is written beside it.
                Directory.CreateDirectory(Path.GetDirectoryName(MilelixNetworkSettings.SettingsPath));
                File.WriteAllText(MilelixNetworkSettings.SettingsPath, MilelixNetworkSettings.Serialize(local));
                // A version-2 root is refused by ParseHosts, as in the first theory case above, so
                // this hosts file counts as bad.
                File.WriteAllText(MilelixNetworkSettings.HostsPath, "<MilelixServiceHosts version=\"2\"/>");
                // Load reads both files. The settings from the file must apply while the mapping
                // stays empty, and LoadWarning must begin with the hosts-file message.
                MilelixNetworkSettings.Load();
                Assert.All(MilelixNetworkSettings.Snapshot().Endpoints, e => Assert.Equal("127.0.0.1", e.Address));
                Assert.Equal("127.0.0.4", MilelixNetworkSettings.Resolvers[3]);
                Assert.Empty(MilelixNetworkSettings.Hosts);
                Assert.StartsWith("فایل نشانی سرویس‌ها", MilelixNetworkSettings.LoadWarning);
            }
            finally
            {
                // The folder is removed before the second Load, so that Load finds no files in the
                // redirected location; the variable is restored only afterwards. A failed delete
                // is ignored so cleanup continues.
                try { Directory.Delete(temp, true); } catch (IOException) { }
                MilelixNetworkSettings.Load();
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
        }
    }
}
