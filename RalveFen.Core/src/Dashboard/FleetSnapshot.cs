using System;
using System.Linq;
using RalveFen.Core.GameRecording;

namespace RalveFen.Core.Dashboard;

/// <summary>
/// An ordered fleet. Order is meaningful: the position is the pin
/// number shown in the cockpit, so pilots arrange the vessel they fly
/// most often first.
/// </summary>
public sealed record FleetSnapshot(
    long Revision,
    int[] Ships)
{
    /// <summary>The fleet every pilot starts with: nothing.</summary>
    public static FleetSnapshot Empty { get; } = new(0, Array.Empty<int>());

    /// <summary>The most ships a fleet can hold.</summary>
    public const int Capacity = 100;

    /// <summary>The running ship the active pilot stepped into. Null
    /// while no one has reported a matching pilot.</summary>
    public int? SelectedShipId { get; init; }
}

/// <summary>
/// What the fleet read returns: the saved fleet, the token a client
/// must echo on a write, the pilot's current ship, and the
/// occasional-refresh hint.
/// </summary>
/// <remarks>The hint fields are set per request, never part of the
/// stored snapshot.</remarks>
public sealed record FleetView(
    FleetSnapshot Snapshot,
    string RequestToken)
{
    /// <summary>Header carrying the client's session hint on fleet
    /// reads.</summary>
    public const string SessionHeader = "X-RalveFen-Fleet-Session";

    /// <summary>Cookie the client keeps when it switches the active
    /// pilot by hand; value: <c>session.key</c> for a pilot,
    /// <c>session.none</c> for the explicit pilotless state. A
    /// different session invalidates it.</summary>
    public const string PilotOverrideCookie = "RalveFen.FleetManual";

    /// <summary>Splits <see cref="PilotOverrideCookie"/>'s value into
    /// session and key; none for the explicit pilotless value, null for
    /// a different session or a blank or wrongly shaped key.</summary>
    public static string ReadManualPilotKey(string cookie, string session)
    {
        // A cookie holding just the session, with no dot or key, counts as the explicit pilotless
        // state, the same as session.none.
        if (cookie == session)
        {
            return "none";
        }

        // The dot is part of the prefix, so a session that merely begins another session's value
        // cannot claim that cookie; the comparison is ordinal and case-sensitive.
        if (cookie is null || !cookie.StartsWith(session + ".", StringComparison.Ordinal))
        {
            return null;
        }

        // With session abc and cookie abc.none, the key is none.
        string key = cookie[(session.Length + 1)..];
        // A key is accepted only as the literal none or exactly 64 uppercase hex characters
        // (digits and A–F), so lowercase hex, an empty key after the dot, or any other length
        // yields null.
        return key == "none" || (key.Length == 64 && key.All(char.IsAsciiHexDigitUpper)) ? key : null;
    }

    /// <summary>
    /// Whether the pilot has stepped into one of these ships. Drives a
    /// boot-screen hint: a pilot whose running vessel is not one of
    /// their fleet slots is otherwise left wondering why the sidebar
    /// stopped following them.
    /// </summary>
    public GamePilotPresence PilotPresence { get; init; }

    /// <summary>Seconds an occasionally-refreshed page should wait
    /// before reading again.</summary>
    public int PilotPollSeconds { get; init; }

    /// <summary>Whether the active pilot is a manual choice, so a
    /// client's automatic switching must not override it.</summary>
    public bool ManualPilotSelection { get; init; }

    /// <summary>The manually chosen pilot, in effect only while
    /// <see cref="ManualPilotSelection"/> holds.</summary>
    public string ManualPilotKey { get; init; }
}

/// <summary>
/// Whether the active pilot's current ship belongs to the fleet.
/// </summary>
public sealed record FleetMembership(
    bool Included);

/// <summary>
/// The pilot's current ship, chosen from a client's local connection.
/// </summary>
public sealed record FleetSelection(
    int? ShipId);
