/*
 * Wrong-card repair contract. It supplies a clock, log lines since a given time, TCP reachability,
 * encrypted configuration access with backup, service stop and start, and adapter and version
 * queries. The enums grade the fix result, the UDP probe response and whether a version is
 * affected.
 */
using System;
using System.Collections.Generic;
namespace PrilaVia {
    enum WrongCardState { NotFound = 0, Unrelated, Fixed, Unverified, Failed }
    enum UdpProbeState { ResponseReceived = 0, NoResponse, Rejected, ProbeError }
    enum CardVersionGate { Affected = 0, NotAffected, Unknown }
    interface IWrongCardOps {
        /// <summary>
        /// Now is read through the interface rather than from the system clock, so time can be
        /// supplied.
        /// </summary>
        DateTime Now {get;}bool Administrator {get;}
        List<string>LogLines(DateTime since);List<string>ServiceLogLines(DateTime since);
        bool TcpReachable(string server);
        List<AppConfigLocation> Locations();byte[] Key();byte[] Read(string path);
        void Write(string path,byte[] data);
        string Backup(IList<AppConfigLocation> files);void StopService();void StartService();
        void Wait(int milliseconds);void Log(string text);
        List<CardAdapter>Adapters();string AppVersion();
    }
}
