/*
 * Immutable record wrapping one event payload with its ids, observation time, build, source and
 * optional place, plus a schema version.
 */
using System;

namespace RalveFen.Core.GameRecording;

public sealed record GameEventEnvelope(
    string EventId,
    Guid InstallationId,
    string SessionId,
    DateTimeOffset ObservedAt,
    GameBuild Build,
    GameEventSource Source,
    GamePlaceContext? Place,
    GameEventPayload Payload)
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// JsonRequired makes System.Text.Json deserialization throw when this property is absent, so
    /// the default applies only to instances built in code.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
}
