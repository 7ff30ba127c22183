/*
 * Plain data holders: PeerRecord keeps per-peer counters, timestamps and last result, and
 * PeerFinding carries one flagged result with its warning state and text.
 */
using System;

namespace PrilaVia {
    internal sealed class PeerRecord {
        internal string Id; internal int Attempts; internal int Failures; internal int OldHost; internal int RelayFail;
        internal DateTime? LastFailure; internal DateTime? LastOk; internal DateTime? LastOldHost; internal DateTime? Last;
        internal string LastResult; internal string Version; internal bool LanOld;
    }
    internal sealed class PeerFinding { internal string Id; internal bool Old; internal bool Warning; internal string Text; }
}
