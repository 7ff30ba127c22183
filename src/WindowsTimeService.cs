/*
 * Windows time service sync states and time verification outcomes, each defaulting to its zero
 * member.
 */
namespace PrilaVia {
    enum WindowsTimeSyncState {Unknown = 0, Synchronized, Unsynchronized, ServiceUnavailable, AccessDenied, CommandFailed}

    enum TimeVerificationState {
        Verified = 0, OffsetTooLarge, NoResponse, InsufficientSamples, UnrecognizedOutput, UnstableSamples,
        AccessDenied, CommandFailed, NameResolutionFailed
    }
}
