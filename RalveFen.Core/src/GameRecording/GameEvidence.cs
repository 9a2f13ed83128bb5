/*
 * Pairs an event source and evidence kind with event ids; record equality compares the array by
 * reference, not contents.
 */
namespace RalveFen.Core.GameRecording;

public sealed record GameEvidence(
    GameEventSource Source,
    GameEvidenceKind Kind,
    string[] EventIds);
