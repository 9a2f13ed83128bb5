/*
 * Turns a live telemetry stream into game event envelopes for one replay context. Frames come
 * either from the built-in gRPC HTTP client or from an external program, whose standard output is
 * split into top-level JSON objects. ReadAsync runs connection attempts in a loop. Each attempt
 * has its own idle timeout, stamps frames with one shared ObservationClock and reports
 * availability only when the connected state changes. A retry delay grows between attempts, and
 * only the caller's token ends the loop.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

namespace RalveFen.DziennikPokladowy.Telemetry;

/// <summary>Nie blokujące, rozłączalne połączenie platformy z lokalnym programem gRPC.</summary>
public sealed class TelemetryLiveSource
{
    /// <summary>
    /// A frame may hold at most 65536 characters; trying to append one more character to the same
    /// frame throws.
    /// </summary>
    private const int MaximumCharacters = 64 * 1024;
    /// <summary>
    /// Armed when an attempt starts and re-armed after each accepted frame, so a stream silent for
    /// 12 seconds is cancelled and treated as a disconnect.
    /// </summary>
    private static readonly TimeSpan Inactivity = TimeSpan.FromSeconds(12);
    private readonly string? executablePath;
    private readonly string? descriptorPath;
    private readonly TimeProvider? time;

    public TelemetryLiveSource(string? executable = null, string? descriptor = null, TimeProvider? timeProvider = null)
    {
        executablePath = executable;
        descriptorPath = descriptor;
        time = timeProvider;
    }

    public async IAsyncEnumerable<GameEventEnvelope> ReadAsync(GameLogReplayContext context,
                                                              [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        CancellationTokenSource? attempt = null;
        if (!context.IsValid || !TelemetryPresenceReplay.Supports(context.Build))
            yield break;
        bool custom = executablePath is not null || descriptorPath is not null;
        // If either path is set, both must be absolute paths to existing files; otherwise the
        // first move of the enumerator throws before anything is yielded.
        if (custom && (executablePath is null || descriptorPath is null || !Path.IsPathFullyQualified(executablePath) || !Path.IsPathFullyQualified(descriptorPath)
                   || !File.Exists(executablePath) || !File.Exists(descriptorPath)))
            throw new InvalidOperationException("Podaj istniejący program gRPC i osobny lokalny deskryptor gry.");
        HttpClient? client = custom ? null : TelemetryGrpcStream.CreateClient();
        try
        {
            var samples = new TelemetryPresenceReplay.Samples(context);
            var clock = new ObservationClock(time ?? TimeProvider.System);
            // Null means nothing has been reported yet, so the first failed attempt still yields a
            // gap and an "unavailable" envelope.
            bool? connected = null;
            TimeSpan delay = TimeSpan.FromSeconds(2);
            while (!ct.IsCancellationRequested)
            {
                // A fresh linked source per attempt lets the idle timeout end this attempt only,
                // while the caller's token still ends everything.
                attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    attempt.CancelAfter(Inactivity);
                    IAsyncEnumerator<TelemetryFrame> frames =
                        (client is null ? ReadProcessAsync(attempt.Token) : TelemetryGrpcStream.ReadAsync(client, attempt.Token))
                        .GetAsyncEnumerator();
                    try
                    {
                        // NextAsync gets the caller's token rather than the attempt token, so an
                        // idle timeout or a stream error becomes a null frame that ends the
                        // attempt instead of escaping.
                        while (await NextAsync(frames, ct) is { } frame)
                        {
                            // A wall-clock step or a time regression drops this frame and ends the
                            // attempt as if the stream closed, which leads to a gap and a
                            // reconnect.
                            if (clock.ReadFrame() is not { } observed)
                                break;
                            attempt.CancelAfter(Inactivity);
                            if (connected != true)
                            {
                                connected = true;
                                // A successful reconnect resets the backoff to its starting value.
                                delay = TimeSpan.FromSeconds(2);
                                yield return Availability(observed, true);
                            }
                            foreach (var item in samples.Accept(observed, frame))
                                yield return item;
                        }
                    }
                    finally
                    {
                        if (frames is not null)
                            await frames.DisposeAsync();
                    }
                    // A gap is reported once per outage: after connected becomes false, repeated
                    // failed attempts stay silent. Samples receive the disconnect before the
                    // "unavailable" envelope, and both share the same timestamp.
                    if (connected != false && !ct.IsCancellationRequested)
                    {
                        DateTimeOffset observed = clock.MarkGap();
                        foreach (var item in samples.Accept(observed, null, disconnected: true))
                            yield return item;
                        yield return Availability(observed, false);
                        connected = false;
                    }
                    // If the caller cancels during the wait, Task.Delay throws, and that exception
                    // propagates out of the enumeration.
                    await Task.Delay(delay, ct);
                    // Doubles the delay up to a 20-second cap: 2, 4, 8, 16, 20, 20 seconds.
                    delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 20));
                }
                finally
                {
                    attempt.Dispose();
                }
            }
        }
        finally
        {
            client?.Dispose();
        }

        GameEventEnvelope Availability(DateTimeOffset observed, bool status) =>
            TelemetryPresenceReplay.Envelope(context, observed,
                new GameInputAvailabilityObserved(status), "telemetry-input-availability");
    }

    private async IAsyncEnumerable<TelemetryFrame> ReadProcessAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        using Process? process = TryStart();
        if (process is null)
            yield break;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Standard error is drained into Stream.Null so the child cannot block on a full pipe;
        // stop cancels the drain during cleanup.
        Task drain = process.StandardError.BaseStream.CopyToAsync(Stream.Null, stop.Token);
        try
        {
            // The attempt token passed here cancels the pending read when the idle timeout fires.
            await foreach (TelemetryFrame frame in ReadFramesAsync(process.StandardOutput, ct))
                yield return frame;
        }
        finally
        {
            stop.Cancel();
            // The whole process tree is killed and awaited before the using block disposes the
            // Process.
            if (!process.HasExited)
            {
                process.Kill(true);
                await process.WaitForExitAsync(CancellationToken.None);
            }
            // After the kill, the drain ends either with cancellation or with a broken pipe, and
            // both outcomes are ignored.
            try
            {
                await drain;
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    private Process? TryStart()
    {
        var start = new ProcessStartInfo(executablePath!)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Each argument is a separate ArgumentList entry, so paths containing spaces need no
        // quoting. The request body "{}" is empty JSON.
        foreach (string argument in new[] { "-plaintext", "-connect-timeout", "2", "-max-msg-sz", "65536",
                                            "-protoset", descriptorPath!, "-d", "{}", TelemetryGrpcStream.Endpoint, TelemetryGrpcStream.ReadMethod })
            start.ArgumentList.Add(argument);
        try
        {
            return Process.Start(start);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // An executable that cannot be started yields no frames, so the attempt ends at once
            // and is handled like any other gap.
            return null;
        }
    }

    /// <summary>
    /// A failed or idle connection ends this attempt like a closed stream, so the caller reports the
    /// gap and reconnects; only the caller's own token ends the reading.
    /// </summary>
    private static async ValueTask<TelemetryFrame?> NextAsync(IAsyncEnumerator<TelemetryFrame> frames, CancellationToken ct)
    {
        try
        {
            return await frames.MoveNextAsync() ? frames.Current : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private static async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync(TextReader input,
                                                                          [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var text = new StringBuilder();
        var buffer = new char[4096];
        // Depth counts open brackets outside strings; a frame is complete when depth returns to 0.
        int depth = 0;
        bool quoted = false;
        bool escaped = false;
        while (true)
        {
            int read = await input.ReadAsync(buffer.AsMemory(), ct);
            if (read <= 0)
                break;
            for (int index = 0; index < read; index++)
            {
                char current = buffer[index];
                // Whitespace between frames is skipped and never buffered.
                if (depth == 0 && char.IsWhiteSpace(current))
                    continue;
                // Because && binds tighter than ||, this throws when a frame does not start with
                // '{' or when the buffer is already full.
                if (depth == 0 && current != '{' || text.Length >= MaximumCharacters)
                    throw new JsonException("Nieprawidłowy format lub rozmiar ramki gRPC.");
                text.Append(current);
                // Inside a string, brackets are ignored and backslash escapes are followed, so the
                // value "a}\"{" leaves depth unchanged.
                if (quoted)
                {
                    if (escaped)
                        escaped = false;
                    else if (current == '\\')
                        escaped = true;
                    else if (current == '"')
                        quoted = false;
                    continue;
                }
                if (current == '"')
                    quoted = true;
                else if (current == '[' || current == '{')
                    depth++;
                else if (current == ']' || current == '}')
                    depth--;
                // Matches the MaxDepth given to the parser, so nesting deeper than 24 fails before
                // it is buffered further.
                if (depth > 24)
                    throw new JsonException("Nieobsługiwana głębokość ramki gRPC.");
                if (depth == 0)
                {
                    // Parsing the complete object here reports malformed content as a
                    // JsonException, which NextAsync turns into a gap.
                    using var document = JsonDocument.Parse(text.ToString(),
                        new JsonDocumentOptions { MaxDepth = 24 });
                    text.Clear();
                    yield return TelemetryFrame.FromJson(document.RootElement);
                }
            }
        }
        // A stream that closes in the middle of an object throws rather than silently dropping the
        // partial frame.
        if (depth != 0)
            throw new JsonException("Połączenie zakończyło się w trakcie ramki gRPC.");
    }

    /// <summary>Pojedynczy wspólny zegar: nie wyprzedza strumienia i wykrywa aktualizację czasu systemowego.</summary>
    private sealed class ObservationClock
    {
        private static readonly TimeSpan ClockStepTolerance = TimeSpan.FromSeconds(2);
        private readonly TimeProvider time;
        /// <summary>
        /// The wall-clock time and high-resolution timestamp read together; later times are derived
        /// from the pair.
        /// </summary>
        private DateTimeOffset anchorUtc;
        private long anchorTimestamp;
        private DateTimeOffset lastObserved;

        public ObservationClock(TimeProvider time)
        {
            this.time = time;
            anchorUtc = this.time.GetUtcNow();
            anchorTimestamp = this.time.GetTimestamp();
            lastObserved = DateTimeOffset.MinValue;
        }

        public DateTimeOffset? ReadFrame()
        {
            DateTimeOffset observed = ReadTime(out bool discontinuity);
            // After a step backwards, frames keep being rejected until the derived time passes the
            // last accepted one.
            if (discontinuity || observed < lastObserved)
                return null;
            lastObserved = observed;
            return observed;
        }

        public DateTimeOffset MarkGap()
        {
            DateTimeOffset observed = ReadTime(out _);
            // Always returns a time later than every frame already accepted, at least one tick
            // after the last one.
            lastObserved = observed > lastObserved ? observed : lastObserved.AddTicks(1);
            return lastObserved;
        }

        private DateTimeOffset ReadTime(out bool discontinuity)
        {
            long timestamp = time.GetTimestamp();
            DateTimeOffset utc = time.GetUtcNow();
            // The anchored UTC time plus monotonic elapsed time does not follow small wall-clock
            // adjustments.
            DateTimeOffset monotonic = anchorUtc + time.GetElapsedTime(anchorTimestamp, timestamp);
            // Example: if the wall clock jumps 5 minutes forward, the gap exceeds 2 seconds, the
            // anchor moves to the new wall-clock time and the caller sees a discontinuity; drift
            // under 2 seconds is absorbed.
            discontinuity = (utc - monotonic).Duration() > ClockStepTolerance;
            if (!discontinuity)
                return monotonic;
            anchorUtc = utc;
            anchorTimestamp = timestamp;
            return utc;
        }
    }
}
