/*
 * Diagnostic severities and the follow-up actions a finding can offer. Ok and None are zero, so an
 * unset value reads as healthy with no action.
 */
namespace PrilaVia {
    enum DiagnosticLevel { Ok = 0, Warning, Error, Info }
    enum DiagnosticActionKind {
        None = 0, NetworkSettings, ProxySettings, DateTimeSettings, GraphicsDeviceManager, CodecGuide, FirewallSettings,
        InstalledApps, DownloadMilelixDeskInstaller, UpdateMilelixDesk, CleanupRegistry, RepairTime, RecheckTime, RepairService, CheckDns
    }
}
