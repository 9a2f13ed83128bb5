/*
 * Converts one JSON telemetry frame into an optional actor, vehicle and activity list, leaving
 * each null when its source object is missing or not an object. FromJson reaches nested values
 * through Property and Text, which return null instead of throwing for absent properties or
 * non-object inputs, so one null passes through a whole chain of lookups. The other helpers map
 * fixed strings to game enums and filter numbers, giving null for anything they do not recognise.
 * All methods are static and keep no state.
 */
using RalveFen.Core.GameRecording;
using System.Linq;
using System.Text.Json;

namespace RalveFen.DziennikPokladowy.Telemetry;

internal readonly record struct TelemetryFrame(
    TelemetryActor? Actor,
    TelemetryVehicle? Vehicle,
    GameCharacterActivity?[]? Activities)
{
    internal static TelemetryFrame FromJson(JsonElement frame)
    {
        // If "actor" is absent, every lookup along this chain yields null and the frame gets a
        // null Actor.
        var actor = Property(Property(frame, "actor"), "state");
        var vehicle = Property(Property(frame, "vehicle"), "state");
        var flight = Property(vehicle, "flight");
        var flightState = Property(flight, "state");
        var instruments = Property(flight, "instruments");
        var events = Property(Property(frame, "events"), "events");

        // At most 64 events are read, and an unrecognised event type stays in the array as a null
        // entry rather than being dropped.
        return new(
            actor?.ValueKind == JsonValueKind.Object
                ? new(ReadRole(actor), ReadBalance(Property(actor, "uecBalance")))
                : null,
            vehicle?.ValueKind == JsonValueKind.Object
                ? new(
                    Ship(Text(vehicle, "className")),
                    Text(vehicle, "type") == "VEHICLE_TYPE_SPACESHIP",
                    ProtoBool(Property(vehicle, "power"), "engines"),
                    ProtoBool(flightState, "isLanded"),
                    ReadGear(Text(flightState, "gear")),
                    Reading(instruments, "speed"),
                    Reading(instruments, "radarAltitude"))
                : null,
            events is { ValueKind: JsonValueKind.Array } values
                ? values.EnumerateArray()
                    .Take(64)
                    .Select(activity => ReadActivity(Text(activity, "type")))
                    .ToArray()
                : null);
    }

    /// <summary>
    /// Returns null when the element is null, is not an object, or lacks the property; an explicit
    /// JSON null is still returned, as an element of kind Null.
    /// </summary>
    internal static JsonElement? Property(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var output)
            ? output
            : null;

    /// <summary>
    /// Only string values give text; numbers, booleans and JSON null all give null.
    /// </summary>
    internal static string? Text(JsonElement? element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits or underscores, so "ABC_01" passes while "ABC-01" or
    /// a 129-character name gives null.
    /// </summary>
    internal static GameEntityReference? Ship(string? name) =>
        name is { Length: > 0 and <= 128 } value && value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character == '_')
                ? new GameEntityReference("game-ship-class", name, default, default)
                : null;

    /// <summary>
    /// An absent property reads as false, but only when the message object exists; a missing
    /// message, an explicit JSON null or any other non-boolean value gives null.
    /// </summary>
    private static bool? ProtoBool(JsonElement? message, string name) =>
        message is { ValueKind: JsonValueKind.Object }
            ? Property(message, name)?.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False or null => false,
                _ => null,
            }
            : null;

    /// <summary>
    /// Gunner and crew both map to Crew; any other or missing crewRole gives null.
    /// </summary>
    private static GameCrewRole? ReadRole(JsonElement? actor)
    {
        var locomotion = Text(actor, "locomotion");

        // Being on foot or in EVA takes precedence over crewRole, so a pilot who steps out reads
        // as OnFoot.
        return locomotion is "ACTOR_LOCOMOTION_STATE_ON_FOOT" or "ACTOR_LOCOMOTION_STATE_EVA"
            ? GameCrewRole.OnFoot
            : Text(actor, "crewRole") switch
            {
                "ACTOR_CREW_ROLE_PILOT" => GameCrewRole.Pilot,
                "ACTOR_CREW_ROLE_CREW" or "ACTOR_CREW_ROLE_GUNNER" => GameCrewRole.Crew,
                _ => null,
            };
    }

    /// <summary>
    /// Takes a decimal string with an optional sign, such as "-250", or a JSON integer; a fraction,
    /// surrounding spaces, an out-of-range value or any other kind gives null.
    /// </summary>
    private static long? ReadBalance(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.String } text
        && long.TryParse(text.GetString(), System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number
            : value is { ValueKind: JsonValueKind.Number } integerValue && integerValue.TryGetInt64(out var integer)
                ? integer
                : null;

    private static GameCharacterActivity? ReadActivity(string? value) => value switch
    {
        "GAME_EVENT_TYPE_ACTOR_SPAWN" => GameCharacterActivity.Spawned,
        "GAME_EVENT_TYPE_ACTOR_DEAD" => GameCharacterActivity.Died,
        "GAME_EVENT_TYPE_ACTOR_ENTER_SEAT" => GameCharacterActivity.EnteredSeat,
        "GAME_EVENT_TYPE_ACTOR_LEAVE_SEAT" => GameCharacterActivity.LeftSeat,
        "GAME_EVENT_TYPE_ACTOR_RESPAWN" => GameCharacterActivity.Respawned,
        "GAME_EVENT_TYPE_ACTOR_DOWNED" => GameCharacterActivity.Downed,
        _ => null,
    };

    /// <summary>
    /// Any other or missing gear state gives null.
    /// </summary>
    private static GameLandingGearState? ReadGear(string? state) => state switch
    {
        "VEHICLE_COMPONENT_DEPLOYMENT_STATE_RETRACTED" => GameLandingGearState.Retracted,
        "VEHICLE_COMPONENT_DEPLOYMENT_STATE_DEPLOYING" => GameLandingGearState.Deploying,
        "VEHICLE_COMPONENT_DEPLOYMENT_STATE_DEPLOYED" => GameLandingGearState.Deployed,
        "VEHICLE_COMPONENT_DEPLOYMENT_STATE_RETRACTING" => GameLandingGearState.Retracting,
        _ => null,
    };

    /// <summary>
    /// Keeps numbers from 0 up to, but not including, float.MaxValue. For example, 0 and 340.5
    /// pass, while -1 or the string "12" gives null.
    /// </summary>
    private static double? Reading(JsonElement? instruments, string name) =>
        Property(instruments, name) is { ValueKind: JsonValueKind.Number } value
        && value.TryGetDouble(out var number)
        && number is >= 0 and < float.MaxValue
            ? number
            : null;
}
