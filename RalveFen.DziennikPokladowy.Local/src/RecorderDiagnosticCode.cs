/*
 * Diagnostic codes with fixed explicit values from one to seventeen, so reordering keeps each
 * number; zero, the default, names no member.
 */
namespace RalveFen.DziennikPokladowy.Local;

public enum RecorderDiagnosticCode
{
    GameStarted = 1,
    GameEnded = 2,
    Linked = 3,
    Unlinked = 4,
    PairingFailed = 5,
    SyncPaused = 6,
    SyncResumed = 7,
    ConnectionInterrupted = 8,
    ConnectionRestored = 9,
    SyncRejected = 10,
    RecordingUnavailable = 11,
    RecordingRestored = 12,
    StorageFull = 13,
    StorageRestored = 14,
    BackgroundStartFailed = 15,
    QueueConfirmed = 16,
    ApiSwitched = 17
}
