/*
 * Decodes a telemetry frame from protobuf-style wire bytes. Read scans the top-level fields and
 * hands the length-delimited ones to section readers for the vehicle, the activity list and the
 * actor, and their results form a TelemetryFrame. Each reader walks its own bytes with the ref
 * struct Reader, which yields one tag-decoded Field at a time as a slice of the input. TryMessage
 * and ReadScalar rescan a payload for one field number and keep the last match. Malformed bytes
 * anywhere raise InvalidDataException out of Read, while unknown fields and mismatched wire types
 * are skipped.
 */
using System.Buffers.Binary;
using System.Text;
using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Telemetry;

internal static class TelemetryWire
{
    /// <summary>
    /// These are protobuf wire-type codes. The group types 3 and 4 have no constant, so Reader
    /// throws on them.
    /// </summary>
    private const int Varint = 0, Fixed64 = 1, Bytes = 2, Fixed32 = 5;

    /// <summary>
    /// A later field 3, 5 or 6 replaces an earlier one, and a section that is left out stays null
    /// in the frame. A skipped field must still be decoded to move past it, so malformed bytes in
    /// it also throw.
    /// </summary>
    internal static TelemetryFrame Read(ReadOnlySpan<byte> payload)
    {
        TelemetryActor? actor = null; TelemetryVehicle? vehicle = null;
        GameCharacterActivity?[]? activities = null;
        var reader = new Reader(payload);
        while (reader.Next(out var field))
        {
            if (field.Wire != Bytes) continue;
            switch (field.Number)
            {
                case 3: vehicle = ReadVehicle(field.Data); break;
                case 5: activities = ReadActivities(field.Data); break;
                case 6: actor = ReadActor(field.Data); break;
            }
        }
        return new TelemetryFrame(actor, vehicle, activities);
    }

    private static TelemetryActor? ReadActor(ReadOnlySpan<byte> actor)
    {
        // The actor's values sit in a nested message under field 2. Without that message the actor
        // is null rather than empty.
        if (!TryMessage(actor, 2, out var payload)) return null;
        ulong role = 0, activity = 0; long? balance = null;
        var reader = new Reader(payload);
        while (reader.Next(out var field))
        {
            if (field.Wire != Varint) continue;
            switch (field.Number)
            {
                case 1: role = field.Value; break;
                case 2: activity = field.Value; break;
                // A balance of 0 is treated as absent.
                case 4: balance = field.Value == 0 ? null : (long)field.Value; break;
            }
        }
        // A pilot role wins over any activity. Role 2 with activity 3 gives Pilot, role 0 with
        // activity 3 gives Crew, and role 0 with activity 4 gives a null role.
        var parsedRole = role is 1 or 2 ? GameCrewRole.Pilot : activity switch
        {
            1 or 2 or 3 => GameCrewRole.Crew,
            _ => (GameCrewRole?)null,
        };
        return new TelemetryActor(parsedRole, balance);
    }

    private static TelemetryVehicle? ReadVehicle(ReadOnlySpan<byte> vehicle)
    {
        if (!TryMessage(vehicle, 2, out var payload)) return null;
        // Flight starts as default, so a vehicle without field 8 has a null landed state, gear,
        // speed and altitude.
        GameEntityReference? ship = null; var isSpaceship = false; bool? engines = null;
        Flight flight = default;
        var reader = new Reader(payload);
        while (reader.Next(out var field))
        {
            switch (field)
            {
                case { Number: 4, Wire: Varint }: isSpaceship = field.Value == 1; break;
                case { Number: 8, Wire: Bytes }: flight = ReadFlight(field.Data); break;
                // An engines message without its own field 2 reads as 0, so engines becomes false,
                // not null.
                case { Number: 9, Wire: Bytes }: engines = ReadScalar(field.Data, 2) != 0; break;
                // A value longer than 128 bytes gives a null ship rather than being cut short.
                case { Number: 2, Wire: Bytes }: ship = field.Data.Length <= 128 ? TelemetryFrame.Ship(Encoding.UTF8.GetString(field.Data)) : null; break;
            }
        }
        return new TelemetryVehicle(ship, isSpaceship, engines, flight.Landed, flight.Gear, flight.Speed, flight.Altitude);
    }

    private static Flight ReadFlight(ReadOnlySpan<byte> payload)
    {
        bool? landed = null; GameLandingGearState? gear = null;
        double? speed = null, altitude = null;
        if (TryMessage(payload, 1, out var gearPayload))
        {
            // If the gear message lacks field 1, landed is false rather than null. Gear codes
            // outside 1 to 4 give null.
            landed = ReadScalar(gearPayload, 1) != 0;
            gear = ReadScalar(gearPayload, 2) switch
            {
                1 => GameLandingGearState.Deployed, 2 => GameLandingGearState.Retracted,
                3 => GameLandingGearState.Deploying, 4 => GameLandingGearState.Retracting,
                _ => null,
            };
        }
        if (TryMessage(payload, 3, out var instruments))
        {
            var reader = new Reader(instruments);
            while (reader.Next(out var field))
            {
                if (field.Wire != Fixed32 || field.Number is not (1 or 7)) continue;
                // The 32 bits are reinterpreted as an IEEE float, not converted numerically.
                var value = BitConverter.UInt32BitsToSingle((uint)field.Value);
                // Zero, negatives, infinity, float.MaxValue and NaN, which fails both comparisons,
                // all become null. For example 0.0 gives null and 120.5 stays. A later invalid
                // reading overwrites an earlier valid one.
                double? parsed = value is > 0.0f and < float.MaxValue ? value : null;
                if (field.Number == 1) speed = parsed; else altitude = parsed;
            }
        }
        return new Flight(landed, gear, speed, altitude);
    }

    private static GameCharacterActivity?[]? ReadActivities(ReadOnlySpan<byte> payload)
    {
        // Six activity types are known. An unknown type does not drop the others: each repeated
        // entry is read on its own and an unknown one stays a null entry.
        List<GameCharacterActivity?>? activities = null;
        var reader = new Reader(payload);
        while (reader.Next(out var field))
        {
            // At most 64 activities are kept; later entries are read but dropped.
            if (field is not { Number: 1, Wire: Bytes } || activities is { Count: >= 64 }) continue;
            activities ??= [];
            // An entry without its own field 1 reads as 0, so it also becomes a null entry.
            activities.Add(ReadScalar(field.Data, 1) switch
            {
                1 => GameCharacterActivity.Spawned, 2 => GameCharacterActivity.Died,
                3 => GameCharacterActivity.EnteredSeat, 4 => GameCharacterActivity.LeftSeat,
                5 => GameCharacterActivity.Respawned, 6 => GameCharacterActivity.Downed,
                _ => null,
            });
        }
        // Returns null, never an empty array, when no activity field appears.
        return activities?.ToArray();
    }

    private static bool TryMessage(ReadOnlySpan<byte> payload, int number,
        out ReadOnlySpan<byte> message)
    {
        // The whole payload is scanned, so the last matching field wins and malformed bytes after
        // a match still throw. A zero-length match still returns true.
        message = default; var found = false;
        var reader = new Reader(payload);
        while (reader.Next(out var field))
            if (field.Number == number && field.Wire == Bytes) { message = field.Data; found = true; }
        return found;
    }

    private static ulong ReadScalar(ReadOnlySpan<byte> payload, int number)
    {
        // A result of zero means either absent or explicitly zero, and callers cannot tell these
        // apart.
        ulong value = 0;
        var reader = new Reader(payload);
        while (reader.Next(out var field))
            if (field.Number == number && field.Wire == Varint) value = field.Value;
        return value;
    }

    private readonly record struct Flight(bool? Landed, GameLandingGearState? Gear,
        double? Speed, double? Altitude);

    /// <summary>
    /// Value holds the number for varint and fixed-width fields. Data is set only for
    /// length-delimited fields and points into the parsed buffer.
    /// </summary>
    private readonly ref struct Field(int number, int wire, ulong value, ReadOnlySpan<byte> data)
    {
        internal int Number { get; } = number;
        internal int Wire { get; } = wire;
        internal ulong Value { get; } = value;
        internal ReadOnlySpan<byte> Data { get; } = data;
    }

    private ref struct Reader
    {
        private ReadOnlySpan<byte> remaining;
        public Reader(ReadOnlySpan<byte> payload) => remaining = payload;

        internal bool Next(out Field field)
        {
            field = default;
            if (remaining.IsEmpty) return false;
            // The key packs the field number above three wire-type bits, so key 26 gives field 3
            // with wire type 2.
            var key = ReadVarint(); var number = key >> 3;
            // Field number 0 and numbers above 2^29 − 1 are rejected before the int cast.
            if (number > 0x1FFFFFFF || number == 0) throw new InvalidDataException("Nieprawidłowe pole ramki telemetrii.");
            var fieldNumber = (int)(key >> 3); var wireType = (int)(key & 7);
            field = wireType switch
            {
                Varint => new(fieldNumber, wireType, ReadVarint(), default),
                Fixed64 => new(fieldNumber, wireType, BinaryPrimitives.ReadUInt64LittleEndian(Take(8)), default),
                Bytes => new(fieldNumber, wireType, 0, Take(ReadVarint())),
                Fixed32 => new(fieldNumber, wireType, BinaryPrimitives.ReadUInt32LittleEndian(Take(4)), default),
                _ => throw new InvalidDataException("Nieobsługiwane kodowanie pola telemetrii."),
            };
            return true;
        }

        private ReadOnlySpan<byte> Take(ulong length)
        {
            // Checking against the remaining length first keeps the int casts in range and turns a
            // truncated field into an exception instead of an out-of-range slice.
            if (length > (ulong)remaining.Length) throw new InvalidDataException("Przerwane pole ramki telemetrii.");
            var value = remaining[..(int)length]; remaining = remaining[(int)length..]; return value;
        }

        private ulong ReadVarint()
        {
            ulong value = 0;
            // Each byte adds seven bits, lowest group first, and a set high bit means more bytes
            // follow. For example, bytes 0xAC 0x02 give 44 + (2 << 7) = 300.
            for (var shift = 0; shift <= 63; shift += 7)
            {
                if (remaining.IsEmpty) break;
                var b = remaining[0]; remaining = remaining[1..];
                // At shift 63 only one bit of the ulong is left, so a tenth byte above 1 would
                // overflow and is rejected.
                if (shift == 63 && b > 1) break;
                value |= (ulong)(b & 0x7f) << shift;
                if (b < 0x80) return value;
            }
            // Reached only when the input runs out mid-number or the number would exceed 64 bits.
            throw new InvalidDataException("Nieprawidłowa liczba w ramce telemetrii.");
        }
    }
}
