using RalveFen.Core.GameRecording;
using static RalveFen.DziennikPokladowy.Local.Tests.Fixture;

namespace RalveFen.DziennikPokladowy.Local.Tests;

public sealed class BuildAndLogTests
{
    /// <summary>
    /// A header stamped after the run's start gives the build and the patch. One stamped 5 s before
    /// it belongs to an earlier run and is ignored, leaving the manifest's number with no patch.
    /// </summary>
    [Theory]
    [InlineData(5, null, 13220821, "4.10.3")]
    [InlineData(-5, null, null, null)]
    [InlineData(-5, 13000000, 13000000, null)]
    public void Resolve_TakesTheHeaderOfThisRunThenTheManifest(int headerSeconds, int? manifest, int? build, string? patch)
    {
        using var scratch = new Scratch();
        var log = scratch.Path("Game.log");
        File.WriteAllLines(log, [Stamp(Past.AddSeconds(headerSeconds)) + " Changelist: 13220821"]);
        if (manifest is { } value)
            File.WriteAllText(scratch.Path("build_manifest.id"), $$$"""{"Data":{"RequestedP4ChangeNum":"{{{value}}}"}}""");
        Assert.Equal(new GameBuild("LIVE", patch, build),
            GameClientBuild.Resolve(log, new GameBuild("LIVE", null, null), Past, Past.AddMinutes(1)));
    }

    [Fact]
    public void RememberedGameLog_TellsAMissingFileFromAnUnreadableOne()
    {
        using var scratch = new Scratch();
        var db = scratch.Path("journal.db");
        Assert.Null(RememberedGameLog.Read(db, out var unreadable));
        Assert.False(unreadable);
        RememberedGameLog.Save(db, "/gry/LIVE/Game.log");
        Assert.Equal("/gry/LIVE/Game.log", RememberedGameLog.Read(db));
        // A relative path in the remembered file counts as unreadable, unlike a file that does not
        // exist.
        File.WriteAllText(db + ".live-log", "LIVE/Game.log");
        Assert.Null(RememberedGameLog.Read(db, out unreadable));
        Assert.True(unreadable);
    }
}
