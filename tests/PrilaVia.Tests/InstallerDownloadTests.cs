using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace PrilaVia.Tests {
public class InstallerDownloadTests : IDisposable {
    const string Url = "https://downloads.example/download/desk-windows-x86_64.msi?os=windows&arch=x86_64&ext=msi";
    readonly string temp = Path.Combine(Path.GetTempPath(), "InstallerDownload-" + Guid.NewGuid().ToString("N"));
    public InstallerDownloadTests() { Directory.CreateDirectory(temp); }
    public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

    // An installer server on 127.0.0.1: the file has an ETag and answers If-None-Match with 304,
    // Range with If-Range with 206 (200 when the ETag no longer matches). With Cut set, a full
    // answer breaks off half way once.
    sealed class InstallerServer : IDisposable {
        readonly LoopbackHttp server;
        internal readonly string Address;
        internal volatile byte[] Content; internal volatile string ETag = "\"v1\"";
        internal volatile bool Cut;
        internal readonly List<string> Requests = new List<string>();
        internal InstallerServer(byte[] content) {
            Content = content;
            server = new LoopbackHttp(Answer);
            Address = server.Root + "file";
        }
        void Answer(HttpListenerContext c) {
            string range = c.Request.Headers["Range"], ifRange = c.Request.Headers["If-Range"], none = c.Request.Headers["If-None-Match"];
            lock (Requests) Requests.Add((range ?? "-") + "|" + (ifRange ?? "-") + "|" + (none ?? "-"));
            var r = c.Response; r.AddHeader("ETag", ETag); r.AddHeader("Last-Modified", "Mon, 01 Jan 2024 00:00:00 GMT");
            if (c.Request.Url.AbsolutePath == "/moved") { r.StatusCode = 302; r.AddHeader("Location", "/file"); r.Close(); return; }
            if (none == ETag) { r.StatusCode = 304; r.Close(); return; }
            byte[] data = Content; long from = 0;
            if (range != null && ifRange == ETag) { from = long.Parse(range.Substring(6).TrimEnd('-')); r.StatusCode = 206; r.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length); }
            r.ContentLength64 = data.Length - from;
            if (Cut && from == 0) { Cut = false; r.OutputStream.Write(data, 0, data.Length / 2); r.OutputStream.Flush(); r.Abort(); return; }
            r.OutputStream.Write(data, (int)from, (int)(data.Length - from)); r.Close();
        }
        public void Dispose() { server.Dispose(); }
    }

    // The real transport's single requests, pointed at the test server instead of the fixed host
    // (the policy's host and redirect checks are tested on their own below).
    sealed class LoopbackTransport : IInstallerTransport, IInstallerRangeTransport {
        readonly InstallerHttpTransport http = new InstallerHttpTransport(10000); readonly string target;
        internal LoopbackTransport(string target) { this.target = target; }
        public InstallerHttpResponse Open(string address, InstallerCacheRecord conditional) { return http.Send(target, r => InstallerHttpTransport.Conditional(r, conditional)); }
        public InstallerHttpResponse OpenRange(string address, long offset, string etag, DateTime? modifiedUtc) { return http.Send(target, r => InstallerHttpTransport.Range(r, offset, etag, modifiedUtc)); }
    }

    static byte[] Bytes(int length, int seed) { var data = new byte[length]; new Random(seed).NextBytes(data); return data; }
    static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    string Root { get { return Path.Combine(temp, "cache"); } }
    string Destination(string name) { var folder = Path.Combine(temp, name); Directory.CreateDirectory(folder); return Path.Combine(folder, "MilelixDesk-windows-x86_64.msi"); }
    InstallerAcquisition Acquire(InstallerServer server, string name) { return InstallerCache.Acquire(Url, Destination(name), Root, new LoopbackTransport(server.Address), null, null); }

    // Every hop of a redirect is checked: only https on the one download host, default port, no
    // loops and at most five redirects; a relative Location is resolved against the hop that sent it.
    [Theory]
    [InlineData("/download/real.msi", null)]
    [InlineData("http://downloads.example/x.msi", "InvalidOperationException")]
    [InlineData("https://elsewhere.example/x.msi", "InvalidOperationException")]
    [InlineData("https://downloads.example:8443/x.msi", "InvalidOperationException")]
    [InlineData("https://user@downloads.example/x.msi", "InvalidOperationException")]
    [InlineData("LOOP", "IOException")]
    [InlineData("CHAIN", "IOException")]
    [InlineData("FINAL-OFF-HOST", "InvalidOperationException")]
    public void RedirectsFollowOnlyWhatThePolicyAllows(string location, string refused) {
        var opened = new List<string>(); var disposed = 0;
        Func<string, InstallerHttpResponse> open = address => {
            opened.Add(address);
            var response = new InstallerHttpResponse { Status = 200, FinalAddress = address, Source = new Disposer(() => disposed++) };
            if (location == "LOOP") { response.Status = 302; response.Location = opened.Count % 2 == 1 ? "/b" : Url; }
            else if (location == "CHAIN") { response.Status = 307; response.Location = "/hop" + opened.Count; }
            else if (location == "FINAL-OFF-HOST") response.FinalAddress = "https://elsewhere.example/x.msi";
            else if (opened.Count == 1) { response.Status = 301; response.Location = location; }
            return response;
        };
        if (refused == null) {
            using (var final = MilelixDownloadPolicy.Follow(Url, open)) Assert.Equal(200, final.Status);
            Assert.Equal(new[] { Url, "https://downloads.example/download/real.msi" }, opened);
            Assert.Equal(2, disposed);
            return;
        }
        var error = Assert.ThrowsAny<Exception>(() => MilelixDownloadPolicy.Follow(Url, open));
        Assert.Equal(refused, error.GetType().Name);
        Assert.True(opened.Count <= 6);
        Assert.Equal(opened.Count, disposed);
        Assert.All(opened, a => Assert.True(MilelixDownloadPolicy.Allowed(a)));
    }

    sealed class Disposer : IDisposable { readonly Action action; internal Disposer(Action action) { this.action = action; } public void Dispose() { action(); } }

    // One request each: an HTTP error or redirect comes back with its status instead of being
    // followed or thrown, and an address off the download host is refused before it is sent.
    [Fact]
    public void TransportKeepsStatusesAndRefusesOtherHosts() {
        using (var server = new InstallerServer(Bytes(1000, 1))) {
            var http = new InstallerHttpTransport(10000);
            using (var moved = http.Send(server.Address.Replace("/file", "/moved"), null)) { Assert.Equal(302, moved.Status); Assert.Equal("/file", moved.Location); }
            using (var same = http.Send(server.Address, r => InstallerHttpTransport.Conditional(r, new InstallerCacheRecord { ETag = "\"v1\"" }))) Assert.Equal(304, same.Status);
            using (var rest = http.Send(server.Address, r => InstallerHttpTransport.Range(r, 600, "\"v1\"", null))) {
                Assert.Equal(206, rest.Status); Assert.Equal(600L, rest.RangeStart); Assert.Equal(400L, rest.Length);
                Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), rest.LastModifiedUtc);
            }
            int before = server.Requests.Count;
            Assert.Throws<InvalidOperationException>(() => http.OpenWithoutRedirect(server.Address));
            Assert.Throws<InvalidOperationException>(() => http.Open(server.Address, null));
            Assert.Equal(before, server.Requests.Count);
        }
    }

    // A download enters the cache only once the package passed its checks; then the same address
    // finds it again, and a file changed on disk is no longer offered.
    [Fact]
    public void DownloadIsCachedOnlyAfterCommitAndFoundWhileIntact() {
        var content = Bytes(300000, 2);
        using (var server = new InstallerServer(content)) {
            string destination;
            using (var first = Acquire(server, "one")) {
                destination = Destination("one");
                Assert.False(first.Reused);
                Assert.Equal(Sha(content), first.Record.Sha256);
                Assert.Equal(content, File.ReadAllBytes(destination));
                Assert.Null(InstallerCache.FindSavedInstaller(Root, Url));
                first.CommitValidated(true);
            }
            string saved = InstallerCache.FindSavedInstaller(Root, Url);
            Assert.Equal(content, File.ReadAllBytes(saved));
            Assert.Equal("MilelixDesk-windows-x86_64.msi", Path.GetFileName(saved));
            Assert.Null(InstallerCache.FindSavedInstaller(Root, Url.Replace("x86_64", "x86")));
            File.WriteAllBytes(saved, Bytes(300000, 3));
            Assert.Null(InstallerCache.FindSavedInstaller(Root, Url));
            // A copy that no longer matches its record is not offered to the server as current.
            using (var again = Acquire(server, "two")) Assert.False(again.Reused);
            Assert.Equal("-|-|-", server.Requests.Last());
        }
    }

    // With the cache current the server answers 304 and the saved copy is used; when the file
    // changed on the server (new ETag) it is downloaded again.
    [Fact]
    public void CacheIsReusedOnlyWhileTheServerFileIsUnchanged() {
        var content = Bytes(200000, 4);
        using (var server = new InstallerServer(content)) {
            using (var first = Acquire(server, "one")) first.CommitValidated(true);
            using (var second = Acquire(server, "two")) {
                Assert.True(second.Reused);
                Assert.Equal(content, File.ReadAllBytes(Destination("two")));
                Assert.Equal("-|-|\"v1\"", server.Requests.Last());
            }
            var changed = Bytes(150000, 5); server.Content = changed; server.ETag = "\"v2\"";
            using (var third = Acquire(server, "three")) {
                Assert.False(third.Reused);
                Assert.Equal(changed, File.ReadAllBytes(Destination("three")));
                Assert.Equal(Sha(changed), third.Record.Sha256);
                third.CommitValidated(true);
            }
            Assert.Equal(changed, File.ReadAllBytes(InstallerCache.FindSavedInstaller(Root, Url)));
        }
    }

    // A download that broke off resumes from its last byte when the server file is unchanged,
    // and starts over when it changed in between.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BrokenDownloadResumesByRangeOnlyWhileUnchanged(bool changedMeanwhile) {
        var content = Bytes(400000, 6);
        using (var server = new InstallerServer(content) { Cut = true }) {
            Assert.ThrowsAny<IOException>(() => Acquire(server, "one"));
            Assert.False(File.Exists(Destination("one")));
            var expected = content;
            if (changedMeanwhile) { expected = Bytes(380000, 7); server.Content = expected; server.ETag = "\"v2\""; }
            using (var resumed = Acquire(server, "two")) {
                Assert.Equal(expected, File.ReadAllBytes(Destination("two")));
                Assert.Equal(Sha(expected), resumed.Record.Sha256);
            }
            string last = server.Requests.Last();
            Assert.StartsWith("bytes=", last);
            Assert.EndsWith("|\"v1\"|-", last);
        }
    }
}
}
