/*
 * Holds counters and timestamps gathered from registration log lines, which callers fill in field
 * by field, and derives the current registration verdict from them. The derived properties compare
 * the latest rejection, the latest not-registered status and the latest acceptance, so whichever
 * happened last decides. Technical flattens everything into one key=value line with invariant
 * timestamps for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrilaVia {
    internal sealed class RegistrationScan {
        internal int Rejections, ConflictLines, TooFrequent, Accepted;
        internal readonly SortedSet<string> RejectionCodes = new SortedSet<string>(StringComparer.Ordinal);
        internal readonly SortedSet<string> RejectingServers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        internal int StatusNotRegistered, StatusRegistered;
        internal readonly Dictionary<string, DateTime> UdpReplies = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        internal int Failures;
        internal DateTime? FirstRejection, LastRejection, LastAccepted, LastTooFrequent;
        internal DateTime? LastHandshakeFailure;
        internal DateTime? LastStatusNotRegistered, LastStatus;
        internal bool? LastStatusRegistered;
        /// <summary>
        /// When both times exist the later one wins, e.g. rejection 10:00 and not-registered 10:05
        /// give 10:05. Otherwise it is the rejection time, or the not-registered time only if the
        /// last status seen was not-registered.
        /// </summary>
        internal DateTime? LastBad
        {
            get
            {
                return LastRejection != null && LastStatusNotRegistered != null
                    ? (LastRejection > LastStatusNotRegistered ? LastRejection : LastStatusNotRegistered)
                    : (LastRejection ?? (LastStatusRegistered == false ? LastStatusNotRegistered : null));
            }
        }
        /// <summary>
        /// True when there is any direct rejection or id-conflict evidence, whatever the time.
        /// </summary>
        internal bool Explicit { get { return Rejections > 0 || ConflictLines > 0; } }
        internal bool Rejected
        {
            // Strict comparison: an acceptance at exactly the rejection time does not clear the
            // rejection.
            get { return Explicit && LastRejection != null && (LastAccepted == null || LastAccepted.Value < LastRejection.Value); }
        }
        internal bool NotRegistered
        {
            get
            {
                // Requires !Rejected, so this and Rejected are never both true.
                return !Rejected && LastStatusRegistered == false && LastStatusNotRegistered != null
                    && (LastAccepted == null || LastAccepted.Value < LastStatusNotRegistered.Value);
            }
        }
        /// <summary>
        /// Counts gathered after the last acceptance; UdpBlockedTcpSilent reads them.
        /// </summary>
        internal int UdpTimeoutsSince, TcpConnectedSince, TcpRegisteredSince;
        internal string Id;
        /// <summary>
        /// Technical prints this form instead of Id.
        /// </summary>
        internal string MaskedId { get { return RegistrationLog.MaskId(Id); } }
        internal DateTime? KeyGenerated, IdGenerated;
        internal int HandshakeFailures, TcpReady;
        internal int FailuresBeforeChange, FailuresAfterChange;
        internal long HandshakeElapsedMs;
        internal string UpdateCurrent, UpdateLatest;
        internal int ConnectFailed;
        internal DateTime? AddressChangedAt;
        internal readonly List<double> ConnectSeconds = new List<double>();
        internal string AddressBefore, AddressAfter;
        /// <summary>
        /// A tie favours registered, e.g. accepted 10:05 and LastBad 10:05 gives true, while
        /// Rejected needs the acceptance strictly later to clear.
        /// </summary>
        internal bool RegisteredNow { get { return LastAccepted != null && (LastBad == null || LastAccepted.Value >= LastBad.Value); } }
        internal bool UpdateServerOlder
        {
            get
            {
                var current = RegistrationLog.ParseVersion(UpdateCurrent);
                var latest = RegistrationLog.ParseVersion(UpdateLatest);
                // False whenever either version fails to parse, so only a confirmed older latest
                // value counts.
                return current != null && latest != null && latest < current;
            }
        }
        /// <summary>
        /// UDP timed out and TCP connected, yet no TCP registration since the last acceptance.
        /// </summary>
        internal bool UdpBlockedTcpSilent { get { return UdpTimeoutsSince > 0 && TcpConnectedSince > 0 && TcpRegisteredSince == 0; } }
        internal DateTime? UpdateCheckedAt;
        internal string Technical()
        {
            // Address-change and update sections appear only when their fields are set; the
            // rejection-code list appears only when non-empty.
            return "Rejections=" + Rejections + "; IdConflictLines=" + ConflictLines + "; TooFrequent=" + TooFrequent
                + "; Accepted=" + Accepted + "; StatusRegistered=" + StatusRegistered
                + "; StatusNotRegistered=" + StatusNotRegistered
                + "; LastStatus=" + (LastStatusRegistered.HasValue ? (LastStatusRegistered.Value ? "registered" : "not-registered") + "@" + Stamp(LastStatus) : "-")
                + "; LastRejection=" + Stamp(LastRejection) + "; LastAccepted=" + Stamp(LastAccepted)
                + "; Rejected=" + Rejected + (RejectionCodes.Count > 0 ? "; RejectionCodes=" + string.Join(",", RejectionCodes.ToArray()) : "")
                + "; NotRegistered=" + NotRegistered
                + "; SinceLastAccepted: UdpTimeouts=" + UdpTimeoutsSince + ", TcpConnected=" + TcpConnectedSince + ", TcpRegistrations=" + TcpRegisteredSince
                + "; Id=" + (MaskedId ?? "-") + "; KeyGenerated=" + Stamp(KeyGenerated) + "; IdGenerated=" + Stamp(IdGenerated)
                + "; TcpHandshakeFailures=" + HandshakeFailures + "; TcpReady=" + TcpReady
                + "; UdpReplyServers=" + UdpReplies.Count
                + "; Failures=" + Failures
                + (AddressChangedAt != null ? "; AddressChanged=" + Stamp(AddressChangedAt) + " " + AddressBefore + "->" + AddressAfter + "; FailuresBefore=" + FailuresBeforeChange + "; FailuresAfter=" + FailuresAfterChange : "")
                + "; Connects=" + ConnectSeconds.Count + "; ConnectFailed=" + ConnectFailed
                + (UpdateLatest != null ? "; UpdateApi=" + UpdateCurrent + "->" + UpdateLatest : "");
        }
        internal static string Stamp(DateTime? when)
        {

            // A null time prints as "-", so the line keeps one field per key either way.
            return when != null ? when.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "-";
        }
    }
}
