/*
 * Checks SupportRedactor on a single text and on a folder of log files. Profile paths, secret
 * values and public addresses that are not servers are masked. Server addresses given by the
 * caller, private and loopback addresses, and four-part version numbers stay readable.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace PrilaVia.Tests
{
    public class SupportRedactorTests
    {
        [Fact]
        public void RedactionRemovesTheUserSecretsAndOtherAddressesButKeepsWhatTheReportIsReadAgainst()
        {
            // Mixes the current user's profile path, other profiles, a service profile and the
            // shared Public profile. It also holds secrets written as key=value, key: value and a
            // quoted JSON pair, and several kinds of address and version.
            string text = @"[2025-01-01 10:00:00] INFO open C:\Users\Ali\AppData\Roaming\MilelixDesk\config and C:\Users\Alireza\Desktop\x.txt
service wrote C:\Windows\ServiceProfiles\x to C:\Users\Reza\AppData and C:\Users\Public\Documents
login password=hunter2; ""token"": ""abc def"" secret: s3cr3t
peer 198.51.100.23 via 203.0.113.107:21116 lan 192.168.1.20 loop 127.0.0.1 version 10.9.9.204 build 6.1.7601.24545";
            // The second argument lists addresses to keep as written; the third is the current
            // profile prefix, which becomes %USERPROFILE%.
            string result = SupportRedactor.Redact(text, new[] { "203.0.113.107" }, @"C:\Users\Ali\");

            Assert.Contains(@"%USERPROFILE%\AppData\Roaming\MilelixDesk\config", result);
            // Another profile keeps its shape but not its name; the shared profile stays.
            Assert.Contains(@"C:\Users\%USERNAME%\Desktop\x.txt", result);
            Assert.Contains(@"C:\Users\%USERNAME%\AppData", result);
            Assert.Contains(@"C:\Users\Public\Documents", result);
            // The profile prefix ends in a backslash, so a longer user name that begins with the
            // current one is treated as another profile and masked.
            Assert.DoesNotContain("Alireza", result);
            Assert.DoesNotContain("Reza", result);
            Assert.DoesNotContain("hunter2", result);
            Assert.DoesNotContain("abc def", result);
            Assert.DoesNotContain("s3cr3t", result);
            // The key stays and only the value becomes ***; the quoted value is removed whole,
            // including its space.
            Assert.Contains("password=***", result);
            // A public peer keeps its first two octets and loses the last two.
            Assert.Contains("198.51.x.x", result);
            Assert.DoesNotContain("198.51.100.23", result);
            // The server address keeps its port, and the LAN, loopback and version numbers are
            // left alone.
            Assert.Contains("203.0.113.107:21116", result);
            Assert.Contains("192.168.1.20", result);
            Assert.Contains("127.0.0.1", result);
            Assert.Contains("10.9.9.204", result);
            Assert.Contains("6.1.7601.24545", result);
        }

        [Fact]
        public void RedactingAFolderRewritesEveryFileUnderItInPlace()
        {
            string root = Path.Combine(Path.GetTempPath(), "Redactor-" + Guid.NewGuid().ToString("N"));
            try
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                Directory.CreateDirectory(Path.Combine(root, "sub"));
                // RedactFolder takes no profile argument; the assertion below shows it masks the
                // real profile path of the user running the test.
                File.WriteAllText(Path.Combine(root, "a.log"), "home " + profile + "/x peer 198.51.100.23 server 203.0.113.30", new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(root, "sub", "b.log"), "token=abc", new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(root, "c.log"), "nothing private", new UTF8Encoding(false));

                SupportRedactor.RedactFolder(root, new[] { "203.0.113.30" });

                // Files are rewritten in place, subfolders included, and a file with nothing to
                // mask keeps its text.
                Assert.Equal("home %USERPROFILE%/x peer 198.51.x.x server 203.0.113.30", File.ReadAllText(Path.Combine(root, "a.log")));
                Assert.Equal("token=***", File.ReadAllText(Path.Combine(root, "sub", "b.log")));
                Assert.Equal("nothing private", File.ReadAllText(Path.Combine(root, "c.log")));
                // A run that copied no logs has no folder to redact.
                SupportRedactor.RedactFolder(Path.Combine(root, "missing"), new string[0]);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
