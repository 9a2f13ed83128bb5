using System.Diagnostics;

namespace RalveFen.DziennikPokladowy.Local.Tests;

public sealed class GameDiscoveryTests
{
    [Fact]
    public void FindGameLog_FindsTheOneRunningGameOfTheChannel()
    {
        using var scratch = new Scratch();
        Assert.Null(GameRecorderPlatform.FindGameLog("LIVE"));
        using (var game = new StandInGame(scratch.Path("first")))
        {
            Assert.Equal(game.Log, GameRecorderPlatform.FindGameLog("LIVE"));
            using var second = new StandInGame(scratch.Path("second"));
            // Two running games of one channel are ambiguous and throw IOException.
            Assert.Throws<IOException>(() => GameRecorderPlatform.FindGameLog("LIVE"));
        }
        Assert.Null(GameRecorderPlatform.FindGameLog("LIVE"));
    }

    /// <summary>
    /// Empty, leading dash, path traversal and a 33-character name are all refused.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("-LIVE")]
    [InlineData("LIVE/../PTU")]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456")]
    public void FindGameLog_RefusesAMalformedChannel(string channel) =>
        Assert.Throws<ArgumentException>(() => GameRecorderPlatform.FindGameLog(channel));

    [Fact]
    public void FindGameLog_IgnoresAProcessInTheFolderThatDoesNotRunTheGame()
    {
        using var scratch = new Scratch();
        // The stand-in leaves its install folder, Bin64 executable and Game.log behind.
        using (new StandInGame(scratch.Root)) { }
        // The process sits in the channel folder but does not run the game executable, so it must
        // not count.
        using var other = Process.Start(new ProcessStartInfo("sleep", "30") { WorkingDirectory = scratch.Path("LIVE") })!;
        try { Assert.Null(GameRecorderPlatform.FindGameLog("LIVE")); }
        finally { other.Kill(); other.WaitForExit(); }
    }
}
