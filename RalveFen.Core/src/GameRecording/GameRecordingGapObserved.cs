using System;

namespace RalveFen.Core.GameRecording;

// Marks missing history in a recording: why the gap exists and when ground
// truth was last confirmed, if known.
public sealed record GameRecordingGapObserved(
    GameRecordingGapReason Reason,
    DateTimeOffset? LastConfirmedAt) : GameEventPayload;

// An observed character activity with its ordinal.
public sealed record GameCharacterActivityObserved(
    GameCharacterActivity Activity,
    int Ordinal) : GameEventPayload;
