/*
 * Identifies which log source a collected log belongs to.
 */
namespace PrilaVia {
    enum LogKind { Server, Service, ServiceRoot, Ui, Cm, Tray, HwcodecUser, HwcodecService, OtherUser, OtherService }
}
