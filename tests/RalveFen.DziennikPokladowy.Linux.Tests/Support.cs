using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using RalveFen.Core.GameRecording;
using RalveFen.SiteStandIn;

// The game stand-in is found by its channel folder among all processes and the telemetry
// stand-in owns the game's fixed port, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace RalveFen.DziennikPokladowy.Linux.Tests;

/// <summary>
/// One stand-in site and one user's own state folder. The recorder is the built Linux program,
/// started as a user starts it, with RALVEFEN_RECORDER_SITE pointing at the stand-in.
/// </summary>
internal sealed class Rig : IAsyncDisposable
{
    internal const string Channel = "RFLINUX";
    internal static readonly string Repository = FindRepository();
    private readonly WebApplication app;
    internal Site Site { get; }
    internal HttpClient Http { get; }
    /// <summary>
    /// Each rig gets its own temporary home, deleted in DisposeAsync.
    /// </summary>
    internal string Home { get; } = Directory.CreateTempSubdirectory("ralvefen-linux-").FullName;

    private Rig(WebApplication app)
    {
        this.app = app;
        Site = app.Services.GetRequiredService<Site>();
        // Port 0 leaves one address with a port the OS picked. The trailing slash makes relative
        // paths such as "status" resolve under it.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        Http = new HttpClient { BaseAddress = new Uri(address + "/") };
    }

    internal static async Task<Rig> StartAsync() => new(await Site.StartAsync(["--urls", "http://127.0.0.1:0"]));

    /// <summary>
    /// Throws unless exactly one device is paired.
    /// </summary>
    internal Guid Device => Site.Paired.Keys.Single();

    internal IEnumerable<GameEventEnvelope> Events => Site.Events.Values;

    internal Recorder Start(params string[] args) => new(Process.Start(Program(args))!);

    /// <summary>Starts recording the stand-in game's channel and approves the code it prints.</summary>
    internal async Task<Recorder> PairedAsync()
    {
        var recorder = Start(Channel);
        var code = (await recorder.LineAsync(@"^Kod połączenia: (\w+)$")).Groups[1].Value;
        (await Http.GetAsync("polacz-dziennik?code=" + code)).EnsureSuccessStatusCode();
        await recorder.LineAsync("^Połączono z RalveFenem");
        return recorder;
    }

    /// <summary>Runs a panel command to its end.</summary>
    internal async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        using var process = Process.Start(Program(args))!;
        // Both streams are drained before the wait, so a full pipe cannot stall the child before
        // it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        // After one minute this throws instead of returning an exit code.
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output, await error);
    }

    internal async Task<JsonNode> JsonAsync(params string[] args)
    {
        var (code, output, error) = await RunAsync(args);
        // On failure the command's stderr becomes the assertion message.
        Assert.True(code == 0, error);
        return JsonNode.Parse(output)!;
    }

    internal static Task UntilAsync(Func<bool> done, string what) => UntilAsync(() => Task.FromResult(done()), what);

    internal static async Task UntilAsync(Func<Task<bool>> done, string what)
    {
        // Polls every 500 ms and fails once more than 90 s have passed, about 91 s at most.
        for (var waited = TimeSpan.Zero; !await done(); waited += TimeSpan.FromMilliseconds(500))
        {
            if (waited > TimeSpan.FromSeconds(90)) Assert.Fail("Nie doczekano się: " + what);
            await Task.Delay(500);
        }
    }

    /// <summary>A value from the journal part of the status command.</summary>
    internal async Task<JsonNode?> JournalAsync(string name) => (await JsonAsync("status"))["journal"]?[name];

    private ProcessStartInfo Program(string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RalveFen.DziennikPokladowy.Linux.dll"));
        foreach (var argument in args) start.ArgumentList.Add(argument);
        start.Environment["RALVEFEN_RECORDER_SITE"] = Http.BaseAddress!.ToString();
        // HOME and XDG_STATE_HOME point into the rig folder, so the journal and pairing state of
        // one test never reach another.
        start.Environment["HOME"] = Home;
        start.Environment["XDG_STATE_HOME"] = Path.Combine(Home, "state");
        return start;
    }

    private static string FindRepository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "game", "run-game.sh"))) directory = directory.Parent!;
        return directory.FullName;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        // The site is stopped before its home folder is deleted.
        await app.DisposeAsync();
        Directory.Delete(Home, true);
    }
}

/// <summary>The running recorder: its output lines, and SIGTERM as a service manager sends it.</summary>
internal sealed class Recorder : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// The channel is unbounded, so the output handlers never block.
    /// </summary>
    private readonly Channel<string> lines = Channel.CreateUnbounded<string>();
    private readonly StringBuilder seen = new();

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    internal Recorder(Process process)
    {
        this.process = process;
        process.OutputDataReceived += (_, line) => Add(line.Data, true);
        process.ErrorDataReceived += (_, line) => Add(line.Data, false);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    private void Add(string? line, bool output)
    {
        // Both streams, and their end markers, are kept for the failure message.
        lock (seen) seen.AppendLine(line);
        // Only the end of stdout closes the channel. A LineAsync still waiting then fails with
        // everything printed.
        if (line is null) { if (output) lines.Writer.TryComplete(); }
        else if (output) lines.Writer.TryWrite(line);
    }

    internal async Task<Match> LineAsync(string pattern)
    {
        // The 90 s cover the whole search, not each line.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try
        {
            while (true)
                if (Regex.Match(await lines.Reader.ReadAsync(timeout.Token), pattern) is { Success: true } match)
                    return match;
        }
        catch (Exception error) when (error is OperationCanceledException or ChannelClosedException)
        {
            lock (seen) Assert.Fail($"Brak wiersza „{pattern}”. Program wypisał:\n{seen}");
            // Assert.Fail always throws. This rethrow satisfies the compiler's return path.
            throw;
        }
    }

    internal async Task<int> ExitAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return process.ExitCode;
    }

    internal Task<int> StopAsync()
    {
        // Signal 15 is SIGTERM.
        kill(process.Id, 15);
        return ExitAsync();
    }

    public void Dispose()
    {
        // Kill(true) also ends any child processes the recorder started.
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}

/// <summary>stubs/game/run-game.sh in the rig's folder: written lines go to its Game.log.</summary>
internal sealed class Game : IDisposable
{
    internal const string Shard = "[Notice] <Update Shard Id> New Shard Id: pub_euw1b_1234567_100. Old Shard Id: none [Team_Network]";
    internal const string Join = "[Notice] <Join PU> address[10.0.0.1] port[64300] shard[pub_euw1b_1234567_100] locationId[-281470681677823]";
    private readonly Process script;
    internal string Folder { get; }

    internal Game(string root)
    {
        var start = new ProcessStartInfo("bash") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(Rig.Repository, "stubs", "game", "run-game.sh"), root, Rig.Channel })
            start.ArgumentList.Add(argument);
        script = Process.Start(start)!;
        // The first line the script prints is skipped. The second is "log " followed by the
        // Game.log path, whose folder becomes Folder.
        script.StandardOutput.ReadLine();
        Folder = Path.GetDirectoryName(script.StandardOutput.ReadLine()!["log ".Length..])!;
    }

    internal void Write(params string[] messages)
    {
        foreach (var message in messages)
            script.StandardInput.WriteLine($"<{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}> {message}");
        script.StandardInput.Flush();
    }

    /// <summary>Ends the game: the script stops its game process when its input closes.</summary>
    internal void Stop()
    {
        // Closing stdin ends the game. Stop waits up to 30 s and returns if the script has already
        // exited.
        if (script.HasExited) return;
        script.StandardInput.Close();
        script.WaitForExit(TimeSpan.FromSeconds(30));
    }

    public void Dispose()
    {
        Stop();
        script.Dispose();
    }
}
