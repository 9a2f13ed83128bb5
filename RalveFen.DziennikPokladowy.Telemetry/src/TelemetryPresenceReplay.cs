/*
 * Replays newline-delimited JSON telemetry samples as game event envelopes, but only for a context
 * whose build matches the single verified patch. Read checks each line's schema version and
 * timestamp, accepts either a frame or a tick/disconnect marker, and passes it to a Samples
 * instance. Samples sends each frame to presence, wallet and flight reducers that compare it with
 * earlier samples, dropping any baseline older than the 90-second expiry. Wallet deltas wait until
 * a later timestamp arrives or the input ends, and Read then calls Flush. Envelope identities are
 * SHA-256 hashes of each event's serialized content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Telemetry;

public static class TelemetryPresenceReplay
{
    public const int ReplaySchemaVersion = 1;
    private const int MaximumLineCharacters = 65_536;
    private static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Expiry = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Returns a patch string only for that exact channel and client build pair, and null for every
    /// other pair.
    /// </summary>
    public static string? VerifiedPatch(string channel, int clientBuild) => channel == "LIVE" && clientBuild == 13_220_821 ? "4.10.3" : null;

    /// <summary>
    /// A null build, a missing client build or a patch different from the verified one all return
    /// false.
    /// </summary>
    public static bool Supports(GameBuild? build) =>
        build?.ClientBuild is int clientBuild && VerifiedPatch(build.Channel, clientBuild) is { } patch && build.Patch == patch;


    public static IEnumerable<GameEventEnvelope> Read(TextReader source, GameLogReplayContext context)
    {
        // Read is an iterator, so this exception is raised on the first enumeration, not when Read
        // is called.
        if (!context.IsValid || !Supports(context.Build))
            throw new NotSupportedException("Odtwarzanie telemetrii obsługuje sprawdzoną próbkę LIVE 4.10.3, build 13220821.");

        var reducer = new Samples(context);
        // ReadBoundedLine returns null only at end of input, so empty lines between newlines reach
        // the whitespace check and are skipped.
        while (ReadBoundedLine(source) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Malformed JSON, or nesting deeper than 24 levels, makes Parse throw and stops the
            // replay.
            using var json = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 24 });
            var root = json.RootElement;
            // schemaVersion must be a JSON number that fits in an int and equals
            // ReplaySchemaVersion; observedAt must be a string that parses as a DateTimeOffset.
            if ((TelemetryFrame.Property(root, "schemaVersion") is not { } schemaElement ||
                schemaElement.ValueKind != JsonValueKind.Number ||
                !schemaElement.TryGetInt32(out int schemaVersion) ||
                schemaVersion != ReplaySchemaVersion) ||
                TelemetryFrame.Property(root, "observedAt") is not { } observedElement ||
                observedElement.ValueKind != JsonValueKind.String ||
                !observedElement.TryGetDateTimeOffset(out var observedAt))
                throw new JsonException("Nieprawidłowa wersja lub czas próbki telemetrii.");

            // Converting to UTC means envelope timestamps and hashed identities do not depend on
            // the offset written in the source.
            var observed = observedAt.ToUniversalTime();
            var frame = TelemetryFrame.Property(root, "frame");
            string? stream = TelemetryFrame.Text(root, "stream");
            bool disconnected = frame is null && stream == "disconnected";
            // Accepted shapes are: an object frame with no stream; no frame with stream "tick"; no
            // frame with stream "disconnected". A frame together with a stream, or neither of
            // them, is rejected.
            if (frame is { ValueKind: not JsonValueKind.Object } ||
                !((frame is null || stream is null) && (frame is not null || stream == "tick" || disconnected)))
                throw new JsonException("Próbka wymaga ramki albo jawnego znacznika przerwy.");

            foreach (var envelope in reducer.Accept(observed, frame is { } presence ? TelemetryFrame.FromJson(presence) : null, disconnected))
                yield return envelope;
        }

        // Accept only flushes when time advances, so the wallet sample still pending from the last
        // timestamp must be emitted here.
        if (reducer.Flush() is { } finalWallet)
            yield return finalWallet;
    }

    internal static GameEventEnvelope Envelope<T>(
        GameLogReplayContext context, DateTimeOffset observed, T payload, string source)
        where T : GameEventPayload
    {
        // The same source, session, build, time and payload always hash to the same identity, so
        // replaying a log reproduces its identities. Two different payloads at one instant still
        // get different identities.
        string identity = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            source,
            eventSchemaVersion = 1,
            context.SessionId,
            context.Build,
            observed,
            payload,
        })));
        return new(identity, context.InstallationId, context.SessionId, observed, context.Build, GameEventSource.LocalTelemetry, null, payload);
    }

    private static string? ReadBoundedLine(TextReader reader)
    {
        StringBuilder line = new();
        int value;
        // Reads one character at a time up to '\n'. A preceding '\r' stays in the line, and JSON
        // parsing treats it as trailing whitespace.
        while ((value = reader.Read()) >= 0 && value != '\n')
        {
            // Lines of up to 65,536 characters are allowed; the exception is raised only when one
            // more character would be appended.
            if (line.Length == MaximumLineCharacters)
                throw new JsonException("Próbka telemetrii przekracza limit odtwarzania.");
            line.Append((char)value);
        }

        // A final line with no trailing newline is still returned; null means end of input with
        // nothing read.
        return value < 0 && line.Length == 0 ? null : line.ToString();
    }

    /// <summary>
    /// Holds the reducer state for one replay and turns each accepted sample into envelopes.
    /// Timestamps must not go backwards.
    /// </summary>
    internal sealed class Samples(GameLogReplayContext context)
    {
        private GameLogReplayContext replayContext = context;
        private readonly PresenceReducer presence = new();
        private readonly WalletReducer wallet = new();
        private readonly FlightReducer flight = new();
        /// <summary>
        /// Starts at the default value, so the first sample always advances time; that first Flush
        /// finds nothing pending and returns null.
        /// </summary>
        private DateTimeOffset previous;

        internal IEnumerable<GameEventEnvelope> Accept(
            DateTimeOffset observed, TelemetryFrame? frame, bool disconnected = false)
        {
            // Equal timestamps are allowed, so several samples at one instant are grouped into a
            // single wallet sample.
            if (observed < previous)
                throw new JsonException("Próbki telemetrii muszą zachować kolejność czasową.");

            if (observed > previous)
                if (Flush() is { } flushed)
                    yield return flushed;
            previous = observed;

            bool updated = false;
            if (frame is { } sample)
            {
                // Presence is updated before the activities are handled, so a spawn or death in
                // the same frame clears the role this frame just set.
                updated = presence.Update(sample, observed);
                wallet.Observe(sample.Actor, observed);
                if (sample.Activities is { } activities)
                {
                    // The ordinal also counts null entries, so it stays equal to the activity's
                    // position in the array.
                    int ordinal = 0;
                    foreach (GameCharacterActivity? nullableActivity in activities)
                    {
                        if (nullableActivity is { } activity)
                        {
                            // Any activity ends flight continuity. Spawning, death, respawning and
                            // being downed also clear role and vehicle.
                            flight.Reset();
                            if (activity == GameCharacterActivity.Spawned ||
                                activity is GameCharacterActivity.Died or
                                GameCharacterActivity.Respawned or GameCharacterActivity.Downed)
                                presence.Reset();
                            yield return Envelope(replayContext, observed, new GameCharacterActivityObserved(activity, ordinal), "telemetry-character-activity");
                        }
                        ordinal++;
                    }
                }

                // A Pilot role expires after the expiry window, and activities may have just reset
                // it; either way flight tracking loses its baseline.
                if (!presence.IsPilotAt(observed))
                    flight.Reset();
                else
                {
                    var (flightEvent, gearEvent) = flight.Update(sample.Vehicle, observed);
                    if (flightEvent is not null)
                        yield return Envelope(replayContext, observed, flightEvent, "telemetry-flight");
                    if (gearEvent is not null)
                        yield return Envelope(replayContext, observed, gearEvent, "telemetry-landing-gear");
                }
            }
            else if (disconnected)
            {
                // A disconnect discards everything, including a wallet sample pending at this same
                // instant that has not been flushed yet.
                presence.Reset();
                wallet.Reset();
                flight.Reset();
            }
            else if (!presence.IsPilotAt(observed))
            {
                flight.Reset();
            }

            // The presence event comes after the activity and flight events of the same sample.
            // updated is true only when the frame carried an actor or a vehicle.
            if (presence.Next(observed, updated) is { } payload)
                yield return Envelope(replayContext, observed, payload, "telemetry-presence");
        }

        internal GameEventEnvelope? Flush()
        {
            if (wallet.CompleteSample() is not { } delta)
                return null;
            return Envelope(replayContext, delta.At, new GameWalletDeltaObserved(delta.Delta), "telemetry-wallet-delta");
        }
    }

    private sealed class FlightReducer
    {
        private readonly record struct FlightSample(
            GameEntityReference Ship, DateTimeOffset At, bool? Landed, GameLandingGearState? Gear);

        private FlightSample? previous;

        internal (GameFlightObserved? Flight, GameLandingGearObserved? Gear) Update(
            TelemetryVehicle? sample, DateTimeOffset observed)
        {
            // A frame without vehicle data keeps the current baseline; any vehicle data clears it
            // first, so a non-spaceship sample breaks continuity.
            if (sample is not { } vehicle)
                return default;

            var baseline = previous;
            previous = null;
            if (!vehicle.IsSpaceship || vehicle.Ship is null)
                return default;
            FlightSample current = new(vehicle.Ship, observed, vehicle.Landed, vehicle.Gear);
            previous = current;

            if (baseline is not { } prior || observed - prior.At >= Expiry)
                return default;
            // Two ship samples at the same instant are merged, and values that disagree become
            // null. Example: Landed true and then false at t gives null, so a sample at t+5 with
            // Landed false produces no event. A different ship at the same instant drops the
            // baseline.
            if (prior.At == observed)
            {
                if (prior.Ship == current.Ship)
                    previous = current with
                    {
                        Landed = prior.Landed == current.Landed ? current.Landed : null,
                        Gear = prior.Gear == current.Gear ? current.Gear : null,
                    };
                else
                    previous = null;
                return default;
            }
            if (prior.Ship != current.Ship)
                return default;

            GameFlightObserved? flight = null;
            // Landed going from true to false reports TookOff, and from false to true reports
            // Landed; a null on either side reports nothing.
            if (prior.Landed is { } wasLanded && current.Landed is { } landed && wasLanded != landed)
                flight = new GameFlightObserved(current.Ship, landed ? GameFlightChange.Landed : GameFlightChange.TookOff, vehicle.Speed, vehicle.RadarAltitude);

            GameLandingGearObserved? gearEvent = prior.Gear is { } oldGear && current.Gear is { } newGear && oldGear != newGear
                ? new GameLandingGearObserved(current.Ship, oldGear, newGear)
                : null;

            return (flight, gearEvent);
        }

        internal void Reset() => previous = null;
    }

    private sealed class WalletReducer
    {
        private readonly record struct BalanceSample(DateTimeOffset At, long? Balance);

        private BalanceSample? previous;
        private BalanceSample? pending;

        internal void Observe(TelemetryActor? sample, DateTimeOffset observed)
        {
            if (sample is not { } actor) return;
            long? balance = actor.Balance;
            // Different balances at the same instant make the pending balance null, and it stays
            // null for the rest of that instant.
            pending = pending is { } sampled && balance != sampled.Balance
                ? new BalanceSample(observed, null)
                : new BalanceSample(observed, balance);
        }

        internal (DateTimeOffset At, decimal Delta)? CompleteSample()
        {
            if (pending is not { } sample)
                return null;
            pending = null;

            BalanceSample? baseline = previous;
            // The baseline is replaced even when no delta is produced, so a null or ambiguous
            // balance blocks the next delta.
            previous = sample;
            if (sample.Balance is not { } current ||
                baseline is not { Balance: { } old } prior || current == old || sample.At - prior.At >= Expiry)
                return null;

            // Example: a balance of 1000 at t followed by 1250 at t+10s gives a delta of 250 at
            // t+10s. Working in decimal avoids long overflow.
            decimal delta = (decimal)current - old;
            // Differences outside the long range, which two extreme balances can produce, are
            // dropped.
            return delta is >= long.MinValue and <= long.MaxValue ? (sample.At, delta) : null;
        }

        internal void Reset()
        {
            previous = null;
            pending = null;
        }
    }

    private sealed class PresenceReducer
    {
        private sealed record VehiclePresence(GameEntityReference? Ship, bool? Engines, bool? Landed, DateTimeOffset ObservedAt);

        private GamePilotObserved last = new(null, null, null, null);
        private GameCrewRole? role;
        private DateTimeOffset actorAt;
        private VehiclePresence? vehicle;
        private DateTimeOffset lastAt;

        internal bool Update(TelemetryFrame frame, DateTimeOffset observed)
        {
            bool updated = false;
            if (frame.Actor is { } actor)
            {
                var actorRole = actor.Role;
                // A role change discards the remembered vehicle, so a ship from the old role is
                // not reported under the new one.
                if (role != actorRole)
                    vehicle = null;
                role = actorRole;
                actorAt = observed;
                updated = true;
            }
            if (frame.Vehicle is { } ship)
            {
                vehicle = new VehiclePresence(ship.Ship, ship.Engines, ship.Landed, observed);
                updated = true;
            }

            return updated;
        }

        internal GamePilotObserved? Next(DateTimeOffset observed, bool presenceSample)
        {
            if (observed - actorAt >= Expiry)
                role = null;
            if (vehicle is { } currentVehicle && observed - currentVehicle.ObservedAt >= Expiry)
                vehicle = null;

            // Vehicle details are reported only for Pilot or CoPilot; every other role gets a
            // payload with a null ship, engines and landed state.
            var activeVehicle = role is GameCrewRole.CoPilot or GameCrewRole.Pilot ? vehicle : null;
            var payload = new GamePilotObserved(activeVehicle?.Ship, role, activeVehicle?.Engines, activeVehicle?.Landed);
            // A repeated fact is re-emitted as a heartbeat only on a sample that updated presence,
            // at least 30s after the last emission, and with the actor seen within 30s. The role
            // must also be Passenger, or a ship must have been seen within 30s.
            bool heartbeat = presenceSample && observed - lastAt >= Heartbeat &&
                observed - actorAt <= Heartbeat &&
                (payload.Role == GameCrewRole.Passenger || activeVehicle?.Ship is not null && observed - activeVehicle.ObservedAt <= Heartbeat);
            // last stores the payload before the heartbeat and engine fields are set, so this
            // value comparison only sees freshly built fields.
            bool sameFact = payload == last;
            if (sameFact && !heartbeat)
                return null;

            // Example: the last emission at t shows a Pilot with engines off, and at t+20s the
            // same ship has engines on, so PreviousEnginesEnabled is false. A different ship, a
            // gap of 90s or more, or a non-pilot role gives null.
            bool? previousEngines = payload is { Role: GameCrewRole.Pilot, Ship: not null, EnginesEnabled: { } enabled } &&
                last is { Role: GameCrewRole.Pilot, EnginesEnabled: { } wasEnabled } && payload.Ship == last.Ship &&
                enabled != wasEnabled && observed > lastAt && observed - lastAt < Expiry
                ? wasEnabled
                : null;
            last = payload;
            lastAt = observed;

            return payload with { IsPresenceHeartbeat = sameFact, PreviousEnginesEnabled = previousEngines };
        }

        /// <summary>
        /// CoPilot does not count here, so flight events are tracked only for the Pilot role.
        /// </summary>
        internal bool IsPilotAt(DateTimeOffset observed) =>
            role == GameCrewRole.Pilot && observed - actorAt < Expiry;

        internal void Reset()
        {
            role = null;
            vehicle = null;
            // Setting actorAt to MinValue makes the role expire at once. last and lastAt are kept,
            // so the next Next call reports the cleared state as a change.
            actorAt = DateTimeOffset.MinValue;
        }
    }
}
