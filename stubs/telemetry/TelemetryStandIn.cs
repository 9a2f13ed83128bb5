// Stands in for the game's local telemetry endpoint: the gRPC server-streaming method
// sc.game.telemetry.v1.GameTelemetryService/TelemetryStream, served over HTTP/2 cleartext on
// 127.0.0.1:2942. Each request streams the frames of a JSON-lines file, encoded in the protobuf
// layout that TelemetryWire reads, then ends with the trailer grpc-status 0.
//
// Start: dotnet run --project stubs/telemetry -- <frames.jsonl> [port]   (port defaults to 2942)
//
// One frame per line, numbers as they travel on the wire (blank lines are skipped):
//   {"actor":{"role":1,"activity":0,"balance":1000},
//    "vehicle":{"className":"AEGS_Gladius","type":1,"engines":1,"landed":1,"gear":1,"speed":12.5,"radarAltitude":3},
//    "events":[1,3]}
// actor: role 1 or 2 = pilot, else activity 1, 2 or 3 = crew; balance = wallet in aUEC.
// vehicle: type 1 = spaceship; gear 1 deployed, 2 retracted, 3 deploying, 4 retracting.
// events: 1 spawn, 2 dead, 3 enter seat, 4 leave seat, 5 respawn, 6 downed.
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;

if (args.Length is < 1 or > 2 || !File.Exists(args[0]) || (args.Length == 2 && !int.TryParse(args[1], out _)))
{
    Console.Error.WriteLine("użycie: RalveFen.TelemetryStandIn <ramki.jsonl> [port]");
    return 2;
}

await TelemetryStandIn.Create(args[0], args.Length == 2 ? int.Parse(args[1]) : 2942).RunAsync();
return 0;

public static class TelemetryStandIn
{
    public const string Method = "/sc.game.telemetry.v1.GameTelemetryService/TelemetryStream";

    /// <summary>Builds the server; pause is the wait between frames (50 ms unless given).</summary>
    public static WebApplication Create(string framesPath, int port = 2942, TimeSpan? pause = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.Protocols = HttpProtocols.Http2));
        var app = builder.Build();
        app.MapPost(Method, async context =>
        {
            // The file is read on every call, so a changed file is served on the next connection.
            var frames = File.ReadLines(framesPath).Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => { using var json = JsonDocument.Parse(line); return Encode(json.RootElement); }).ToList();
            context.Response.ContentType = "application/grpc";
            var header = new byte[5];
            foreach (var frame in frames)
            {
                BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(1), (uint)frame.Length);
                await context.Response.Body.WriteAsync(header, context.RequestAborted);
                await context.Response.Body.WriteAsync(frame, context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                await Task.Delay(pause ?? TimeSpan.FromMilliseconds(50), context.RequestAborted);
            }
            context.Response.AppendTrailer("grpc-status", "0");
            Console.WriteLine($"telemetria: wysłano {frames.Count} ramek");
        });
        return app;
    }

    /// <summary>Frame: 3 vehicle, 5 events, 6 actor; vehicle and actor wrap their state in field 2.</summary>
    public static byte[] Encode(JsonElement frame)
    {
        var output = new Proto();
        if (frame.TryGetProperty("vehicle", out var vehicle))
        {
            var state = new Proto();
            if (vehicle.TryGetProperty("className", out var name))
                state.Bytes(2, Encoding.UTF8.GetBytes(name.GetString() ?? ""));
            if (vehicle.TryGetProperty("type", out var type))
                state.Varint(4, Number(type));
            var flight = new Proto();
            if (vehicle.TryGetProperty("landed", out _) || vehicle.TryGetProperty("gear", out _))
                flight.Message(1, new Proto().Varint(1, Field(vehicle, "landed")).Varint(2, Field(vehicle, "gear")));
            if (vehicle.TryGetProperty("speed", out _) || vehicle.TryGetProperty("radarAltitude", out _))
                flight.Message(3, new Proto().Float(1, vehicle, "speed").Float(7, vehicle, "radarAltitude"));
            if (flight.Length > 0)
                state.Message(8, flight);
            if (vehicle.TryGetProperty("engines", out var engines))
                state.Message(9, new Proto().Varint(2, Number(engines)));
            output.Message(3, new Proto().Message(2, state));
        }
        if (frame.TryGetProperty("events", out var events))
        {
            var list = new Proto();
            foreach (var item in events.EnumerateArray())
                list.Message(1, new Proto().Varint(1, Number(item)));
            output.Message(5, list);
        }
        if (frame.TryGetProperty("actor", out var actor))
            output.Message(6, new Proto().Message(2, new Proto().Varint(1, Field(actor, "role"))
                .Varint(2, Field(actor, "activity")).Varint(4, Field(actor, "balance"))));
        return output.ToArray();
    }

    private static long Field(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? Number(value) : 0;

    private static long Number(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => value.GetInt64(),
    };

    private sealed class Proto
    {
        private readonly MemoryStream buffer = new();
        public long Length => buffer.Length;
        public byte[] ToArray() => buffer.ToArray();

        public Proto Varint(int number, long value)
        {
            // Zero is the protobuf default and is left out, as a proto3 encoder does.
            if (value != 0) { Raw((ulong)number << 3); Raw((ulong)value); }
            return this;
        }

        public Proto Float(int number, JsonElement parent, string name)
        {
            if (!parent.TryGetProperty(name, out var value)) return this;
            Raw((ulong)number << 3 | 5);
            Span<byte> bits = stackalloc byte[4];
            BinaryPrimitives.WriteSingleLittleEndian(bits, value.GetSingle());
            buffer.Write(bits);
            return this;
        }

        public Proto Bytes(int number, byte[] data)
        {
            Raw((ulong)number << 3 | 2); Raw((ulong)data.Length); buffer.Write(data);
            return this;
        }

        public Proto Message(int number, Proto message) => Bytes(number, message.ToArray());

        private void Raw(ulong value)
        {
            for (; value >= 0x80; value >>= 7) buffer.WriteByte((byte)(value | 0x80));
            buffer.WriteByte((byte)value);
        }
    }
}
