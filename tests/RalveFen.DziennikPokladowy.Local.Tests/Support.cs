using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using RalveFen.Core.GameRecording;
using RalveFen.DziennikPokladowy.Logs;

// The game stand-in is found by channel folder among all processes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace RalveFen.DziennikPokladowy.Local.Tests;

internal static class Fixture
{
    /// <summary>
    /// Each test run uses a new installation id. The build has neither patch nor number.
    /// </summary>
    internal static readonly GameLogReplayContext Context =
        new(Guid.NewGuid(), "live", new GameBuild("LIVE", null, null));

    /// <summary>
    /// Invariant culture keeps the stamp identical to Game.log's on any locale.
    /// </summary>
    internal static string Stamp(DateTimeOffset at) =>
        "<" + at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + ">";

    internal static string Shard(DateTimeOffset at) =>
        Stamp(at) + " [Notice] <Update Shard Id> New Shard Id: pub_euw1b_1234567_100. Old Shard Id: none [Team_Network]";

    internal static string Purchase(DateTimeOffset at) =>
        Stamp(at) + " [Notice] <CEntityComponentCommodityUIProvider::SendCommodityBuyRequest> Sending SShopCommodityBuyRequest"
        + " - playerId[1] shopId[2] shopName[SCShop_HUR_LEO_Admin] kioskId[3] price[22500.000000] shopPricePerCentiSCU[2.250000]"
        + " resourceGUID[5a5a5a5a-0000-1111-2222-333344445555] autoLoading[1] quantity[10000.000000 cSCU] boxSize[1] | unitAmount[4] [Team_Commodities]";

    /// <summary>
    /// A fixed moment in 2025, older than any seven-day retention measured from now.
    /// </summary>
    internal static readonly DateTimeOffset Past = new(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>Writes a log and imports it, then acknowledges what was sent if asked.</summary>
    internal static GameLogJournalResult Import(string log, string db, bool acknowledge, params string[] lines)
    {
        // WriteAllLines overwrites the log, so a call with fewer lines cuts it.
        File.WriteAllLines(log, lines);
        var result = GameLogJournal.Import(log, db, Context);
        if (acknowledge) Receipt(db, GameEventReceiptStatus.Stored);
        return result;
    }

    internal static int Receipt(string db, GameEventReceiptStatus status)
    {
        using var journal = GameLogJournal.OpenQueue(db, Context.InstallationId);
        var removed = 0;
        // Rejected events leave the readable queue too, so the loop ends either way.
        while (journal.ReadQueue(500) is { Length: > 0 } page)
            removed += journal.ApplyReceipts(page.Select(item => new GameEventReceipt(item.EventId, status)));
        return removed;
    }

    internal static async Task<T> Next<T>(ChannelReader<T> reader, Func<T, bool> match)
    {
        // The 20 s cover the whole search, not each item.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
            if (await reader.ReadAsync(timeout.Token) is var item && match(item))
                return item;
    }
}

/// <summary>A temporary folder removed afterwards.</summary>
internal sealed class Scratch : IDisposable
{
    internal string Root { get; } = Directory.CreateTempSubdirectory("ralvefen-local-").FullName;
    internal string Path(string name) => System.IO.Path.Combine(Root, name);
    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>stubs/game/run-game.sh: lines written go to its Game.log, Quit ends the game.</summary>
internal sealed class StandInGame : IDisposable
{
    private readonly Process script;
    internal string Log { get; }

    internal StandInGame(string root, string channel = "LIVE")
    {
        var start = new ProcessStartInfo("bash") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { Script(), root, channel }) start.ArgumentList.Add(argument);
        script = Process.Start(start)!;
        script.StandardOutput.ReadLine();
        // The script's second line is "log " followed by the Game.log path.
        Log = script.StandardOutput.ReadLine()!["log ".Length..];
    }

    internal void Write(string line)
    {
        script.StandardInput.WriteLine(line);
        script.StandardInput.Flush();
    }

    internal void Quit()
    {
        script.StandardInput.Close();
        script.WaitForExit();
    }

    public void Dispose()
    {
        if (!script.HasExited) Quit();
        script.Dispose();
    }

    private static string Script()
    {
        // Walks up from the test output folder and throws once the root is passed without finding
        // the script.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "game", "run-game.sh")))
                return Path.Combine(folder.FullName, "stubs", "game", "run-game.sh");
        throw new FileNotFoundException("stubs/game/run-game.sh");
    }
}

internal sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

internal static class Program
{
    /// <summary>
    /// "hold-full DB" publishes a full disk for DB from this separate process until stdin closes,
    /// as the recording process does; the panel reads it from another.
    /// </summary>
    internal static void Main(string[] args)
    {
        // Any other arguments do nothing, so only the helper mode has an effect.
        if (args is not ["hold-full", var db]) return;
        using var health = new JournalStorageHealth(db);
        health.Update(true);
        Console.WriteLine("full");
        // Blocks until the parent closes stdin. The full state is published until then.
        Console.In.ReadToEnd();
    }
}
