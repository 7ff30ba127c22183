using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // Opens installer addresses one request at a time. Redirects are never followed by the
    // request itself: Open and OpenRange follow them through MilelixDownloadPolicy.Follow, which
    // checks every hop, and OpenWithoutRedirect hands them back to its caller.
    internal sealed class InstallerHttpTransport : IInstallerTransport, IInstallerRangeTransport
    {
        private readonly int timeout;

        internal InstallerHttpTransport(int timeoutMilliseconds) { timeout = timeoutMilliseconds; }

        public InstallerHttpResponse Open(string address, InstallerCacheRecord conditional)
        {
            return MilelixDownloadPolicy.Follow(address, a => Send(a, request => Conditional(request, conditional)));
        }

        public InstallerHttpResponse OpenRange(string address, long offset, string etag, DateTime? modifiedUtc)
        {
            return MilelixDownloadPolicy.Follow(address, a => Send(a, request => Range(request, offset, etag, modifiedUtc)));
        }

        internal InstallerHttpResponse OpenWithoutRedirect(string address)
        {
            MilelixDownloadPolicy.Require(address);
            return Send(address, null);
        }

        // A cached copy is reused only when the server answers 304 to these.
        internal static void Conditional(HttpWebRequest request, InstallerCacheRecord record)
        {
            if (record == null) return;
            if (!string.IsNullOrEmpty(record.ETag)) request.Headers["If-None-Match"] = record.ETag;
            if (record.LastModifiedUtc.HasValue) request.IfModifiedSince = record.LastModifiedUtc.Value.ToLocalTime();
        }

        // If-Range makes the server send the whole file (200) instead of the rest (206) when it
        // changed since the partial download began.
        internal static void Range(HttpWebRequest request, long offset, string etag, DateTime? modifiedUtc)
        {
            request.AddRange(offset);
            if (!string.IsNullOrEmpty(etag)) request.Headers["If-Range"] = etag;
            else if (modifiedUtc.HasValue) request.Headers["If-Range"] = modifiedUtc.Value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
        }

        // One request, no redirect followed. An HTTP error still comes back as a response with its
        // status; only a failure to get any answer throws (WebException/IOException).
        internal InstallerHttpResponse Send(string address, Action<HttpWebRequest> prepare)
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (NotSupportedException) { }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            UnifiedDirect.Prepare(request);
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = timeout;
            if (prepare != null) prepare(request);
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null) throw;
            }
            try { return Read(response, address); }
            catch { response.Close(); throw; }
        }

        private static InstallerHttpResponse Read(HttpWebResponse response, string address)
        {
            InstallerHttpResponse result = new InstallerHttpResponse
            {
                Status = (int)response.StatusCode,
                Location = response.Headers["Location"],
                FinalAddress = response.ResponseUri == null ? address : response.ResponseUri.AbsoluteUri,
                ETag = response.Headers["ETag"],
                Length = response.ContentLength >= 0 ? response.ContentLength : (long?)null,
                Source = response
            };
            DateTime modified;
            string lastModified = response.Headers["Last-Modified"];
            if (!string.IsNullOrEmpty(lastModified) && DateTime.TryParse(lastModified, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out modified))
                result.LastModifiedUtc = modified;
            Match range = Regex.Match(response.Headers["Content-Range"] ?? "", @"\Abytes\s+([0-9]+)-");
            if (range.Success) result.RangeStart = long.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
            result.Body = response.GetResponseStream();
            return result;
        }
    }
}
