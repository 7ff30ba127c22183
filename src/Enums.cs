/*
 * Shared vocabulary for dialog tones and data kinds, selections and replace outcomes, plus a
 * four-step contract for complete removal.
 */
namespace PrilaVia {
    enum DialogTone { Information, Warning, Error, Success }
    enum MilelixDataKind { Install, Roaming, Local, Shared }
    enum MilelixDataSelection { Backup, Cache, Reset, All }
    interface IMilelixFullRemoval { void PrepareAndBackup(); void RemoveInstallations(); void RemoveRemainders(); void VerifyAbsent(); }
    enum MilelixReplaceResult { NotOlder, Replaced, Blocked }
}
