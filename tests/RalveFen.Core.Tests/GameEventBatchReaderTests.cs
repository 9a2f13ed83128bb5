using System.Text;
using System.Text.Json;
using RalveFen.Core.GameRecording;

namespace RalveFen.Core.Tests;

public class GameEventBatchReaderTests
{
    const string Session = """{"kind":"session","change":0,"scope":{"region":"eu","shard":"pub_euw1b_9"}}""";

    static string Event(string id = "\"evt_01-a\"", string version = "1", string installation = "7c9e6679-7425-40de-944b-e07fc1f90ae7",
        int source = 1, string payload = Session, string channel = "LIVE") =>
        $$"""{"eventId":{{id}},"schemaVersion":{{version}},"installationId":"{{installation}}","sessionId":"s-1","observedAt":"2024-05-01T10:00:00Z","build":{"channel":"{{channel}}","patch":"4.1","clientBuild":9001},"source":{{source}},"place":null,"payload":{{payload}}}""";

    /// <summary>
    /// These tests send far less than the limits of 65,536 bytes and 10 events.
    /// </summary>
    static GameEventReadResult[] Read(params string[] events) =>
        GameEventBatchReader.Read(Encoding.UTF8.GetBytes($"{{\"events\":[{string.Join(',', events)}]}}"), 65_536, 10);

    [Fact]
    public void Valid_envelope_is_parsed()
    {
        var result = Assert.Single(Read(Event()));

        Assert.Equal(("evt_01-a", GameEventReadStatus.Parsed), (result.EventId, result.Status));
        var envelope = result.Event!;
        Assert.Equal(("s-1", "LIVE", 9001, GameEventSource.GameLog), (envelope.SessionId, envelope.Build.Channel, envelope.Build.ClientBuild, envelope.Source));
        Assert.Equal(new GameSessionObserved(GameSessionChange.Started, new GameMarketScope("eu", "pub_euw1b_9")), envelope.Payload);
    }

    /// <summary>
    /// Only a malformed id (one with a space, or a number instead of a string) leaves EventId null;
    /// other failures still report the id. A fractional version is malformed, while an unknown
    /// whole one is unsupported. The same payload kind can be recognized from one source and not
    /// from another.
    /// </summary>
    [Theory]
    [InlineData("\"evt 01\"", "1", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 1, Session, "LIVE", null, GameEventReadStatus.InvalidEnvelope)]
    [InlineData("42", "1", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 1, Session, "LIVE", null, GameEventReadStatus.InvalidEnvelope)]
    [InlineData("\"e1\"", "2", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 1, Session, "LIVE", "e1", GameEventReadStatus.UnsupportedVersion)]
    [InlineData("\"e1\"", "1.5", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 1, Session, "LIVE", "e1", GameEventReadStatus.InvalidEnvelope)]
    [InlineData("\"e1\"", "1", "00000000-0000-0000-0000-000000000000", 1, Session, "LIVE", "e1", GameEventReadStatus.InvalidEnvelope)]
    [InlineData("\"e1\"", "1", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 0, Session, "LIVE", "e1", GameEventReadStatus.InvalidEnvelope)]
    [InlineData("\"e1\"", "1", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 1, Session, "  ", "e1", GameEventReadStatus.InvalidEnvelope)]
    [InlineData("\"e1\"", "1", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 1, """{"kind":"future-kind"}""", "LIVE", "e1", GameEventReadStatus.UnrecognizedPayload)]
    [InlineData("\"e1\"", "1", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 2, """{"kind":"main-menu"}""", "LIVE", "e1", GameEventReadStatus.UnrecognizedPayload)]
    [InlineData("\"e1\"", "1", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 1, """{"kind":"main-menu"}""", "LIVE", "e1", GameEventReadStatus.Parsed)]
    [InlineData("\"e1\"", "1", "7c9e6679-7425-40de-944b-e07fc1f90ae7", 2, """{"kind":"wallet-delta","deltaAuec":12.5}""", "LIVE", "e1", GameEventReadStatus.UnrecognizedPayload)]
    public void Each_event_gets_its_own_status(string id, string version, string installation, int source, string payload, string channel,
        string? expectedId, GameEventReadStatus status)
    {
        // A bad event does not spoil its neighbours, and a non-object entry such as [] gets
        // InvalidEnvelope.
        var results = Read(Event(), Event(id, version, installation, source, payload, channel), "[]");

        Assert.Equal([GameEventReadStatus.Parsed, status, GameEventReadStatus.InvalidEnvelope], results.Select(r => r.Status));
        Assert.Equal(expectedId, results[1].EventId);
        Assert.Equal(status == GameEventReadStatus.Parsed, results[1].Event is not null);
    }

    [Fact]
    public void Whole_batch_is_refused_over_limits_or_without_events()
    {
        var body = Encoding.UTF8.GetBytes($"{{\"events\":[{Event()},{Event()}]}}");

        // The byte limit is inclusive: the exact body length passes, and one byte less refuses the
        // whole batch. A count limit below the number of events does the same.
        Assert.Throws<ArgumentException>(() => GameEventBatchReader.Read(body, body.Length - 1, 10));
        Assert.Throws<ArgumentException>(() => GameEventBatchReader.Read(body, body.Length, 1));
        // A missing events array or truncated JSON throws a JsonException subtype instead of
        // giving statuses.
        Assert.ThrowsAny<JsonException>(() => GameEventBatchReader.Read("{\"items\":[]}"u8.ToArray(), 100, 10));
        Assert.ThrowsAny<JsonException>(() => GameEventBatchReader.Read("{\"events\":["u8.ToArray(), 100, 10));
    }
}
