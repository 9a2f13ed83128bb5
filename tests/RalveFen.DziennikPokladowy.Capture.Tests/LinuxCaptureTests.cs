using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using RalveFen.Core.GameRecording;
using RalveFen.SiteStandIn;

// One game stand-in per channel may run, so these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalveFen.DziennikPokladowy.Capture.Tests;

/// <summary>
/// The built Linux recorder with the stand-in capture helpers beside it, the stand-in site, the
/// stand-in game (stubs/game/run-game.sh) and an Xvfb display on which the game shows its window.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LinuxCaptureTests : IAsyncLifetime
{
    const string Channel = "RFCAPTURE";
    /// <summary>
    /// A game log line the site records as GameMarketLayoutObserved once the recorder relays it;
    /// the capture tests write it to start a terminal visit.
    /// </summary>
    const string Layout = "[Notice] <CEntityComponentCommodityUIProvider::LoadShopInventoryData::<lambda_1>::operator ()> AddingCommodityBox - shopName[SCShop_HUR_LEO_Admin] commodityName[ResourceType.Agricium] boxSize[1] boxSize[2] [Team_Commodities]";
    readonly string home = Directory.CreateTempSubdirectory("ralvefen-capture-").FullName;
    readonly List<Process> started = [];
    WebApplication app = null!;
    Site site = null!;
    HttpClient http = null!;
    string display = "";
    Process? game;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, read back from the server addresses below.
        // Capture bits 4 is the colour policy the frame assertions expect.
        app = await Site.StartAsync(["--urls", "http://127.0.0.1:0", "--capture-bits", "4"]);
        site = app.Services.GetRequiredService<Site>();
        http = new() { BaseAddress = new(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/") };
        // Xvfb picks a free display and writes its number.
        var xvfb = Run("Xvfb", "-displayfd", "1", "-screen", "0", "1024x768x24", "-nolisten", "tcp");
        // Must finish before any later Run, which copies this value into DISPLAY. Xvfb itself
        // starts with an empty one.
        display = ":" + await xvfb.StandardOutput.ReadLineAsync();
    }

    Process Run(string file, params string[] args)
    {
        // Stdin is redirected so Write can feed log lines to the game. Stdout is redirected so its
        // pid can be read.
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["DISPLAY"] = display;
        var process = Process.Start(start)!;
        // Every started process is tracked so DisposeAsync can kill it.
        started.Add(process);
        return process;
    }

    async Task<string> OutputAsync(string file, params string[] args)
    {
        var process = Run(file, args);
        // The 20 s limit makes a hung helper fail the test instead of stalling it.
        var output = await process.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(20));
        await process.WaitForExitAsync();
        return output.Trim();
    }

    /// <summary>The recorder as a user starts it, on an X11 session or on none.</summary>
    Process Recorder(bool x11, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RalveFen.DziennikPokladowy.Linux.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["RALVEFEN_RECORDER_SITE"] = http.BaseAddress!.ToString();
        start.Environment["HOME"] = home;
        start.Environment["XDG_STATE_HOME"] = Path.Combine(home, "state");
        // Inherited session variables are removed so the host desktop never leaks in. Only x11
        // sets them back, so without it the recorder sees no supported session.
        foreach (var name in new[] { "WAYLAND_DISPLAY", "HYPRLAND_INSTANCE_SIGNATURE", "DISPLAY", "XDG_SESSION_TYPE" }) start.Environment.Remove(name);
        if (x11) (start.Environment["DISPLAY"], start.Environment["XDG_SESSION_TYPE"]) = (display, "x11");
        var process = Process.Start(start)!;
        started.Add(process);
        return process;
    }

    /// <summary>Starts recording the channel and approves the printed code with the given scopes.</summary>
    async Task PairedAsync(bool x11, GameDeviceScopes scopes)
    {
        var recorder = Recorder(x11, Channel);
        string? line;
        while ((line = await recorder.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(90))) is not null)
        {
            // Approves the printed code on the site, passing the scope flags as an integer.
            if (Regex.Match(line, @"^Kod połączenia: (\w+)$") is { Success: true } code)
                (await http.GetAsync($"polacz-dziennik?code={code.Groups[1].Value}&scopes={(int)scopes}")).EnsureSuccessStatusCode();
            if (line.StartsWith("Połączono z RalveFenem")) break;
        }
        // Null means stdout ended before the connection line.
        Assert.NotNull(line);
        // Keeps draining stdout so a full pipe never blocks the recorder.
        _ = recorder.StandardOutput.ReadToEndAsync();
    }

    /// <summary>The stand-in game with a 640x360 window that names the game's process and holds the focus.</summary>
    async Task<int> GameAsync()
    {
        game = Run("bash", Path.Combine(Repository(), "stubs", "game", "run-game.sh"), home, Channel);
        // The first script line is "pid N". The next is read and discarded.
        var pid = (await game.StandardOutput.ReadLineAsync())!["pid ".Length..];
        await game.StandardOutput.ReadLineAsync();
        // This window stands in for the game's. Its 640x360 size is the frame size asserted later.
        Run("xmessage", "-name", "terminal", "-geometry", "640x360+0+0", "Terminal handlowy");
        var window = await OutputAsync("xdotool", "search", "--sync", "--classname", "terminal");
        // Sets _NET_WM_PID as a 32-bit cardinal to the game's pid, so the recorder links the
        // window to the game process.
        await OutputAsync("xprop", "-id", window, "-f", "_NET_WM_PID", "32c", "-set", "_NET_WM_PID", pid);
        // The sampler takes frames only from a focused game window.
        await OutputAsync("xdotool", "windowfocus", "--sync", window);
        return int.Parse(pid);
    }

    Task SessionAsync() => UntilAsync(() => site.Events.Values.Any(item => item.Payload is GameSessionObserved), "początku sesji");

    void Write(string message)
    {
        // Lines are stamped in UTC with milliseconds, then flushed so the game gets them at once.
        game!.StandardInput.WriteLine($"<{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}> {message}");
        game.StandardInput.Flush();
    }

    async Task<string?> TerminalStatusAsync()
    {
        var status = Recorder(false, "status");
        // Status is a separate recorder run that prints JSON. A missing terminalStatus reads as
        // null.
        var output = await status.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return (string?)JsonNode.Parse(output)?["terminalStatus"];
    }

    IEnumerable<string> Frames => site.Received.Where(line => line.StartsWith("zrzut "));

    static Task UntilAsync(Func<bool> done, string what) => UntilAsync(() => Task.FromResult(done()), what);

    static async Task UntilAsync(Func<Task<bool>> done, string what)
    {
        // Polls every 500 ms and fails after about 181 checks, roughly 90 s.
        for (var waited = 0; !await done(); waited++)
        {
            if (waited > 180) Assert.Fail("Nie doczekano się: " + what);
            await Task.Delay(500);
        }
    }

    static string Repository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "capture"))) directory = directory.Parent!;
        return directory.FullName;
    }

    [Fact]
    public async Task Captures_the_game_window_at_an_offer_layout_and_publishes_the_frames()
    {
        await PairedAsync(x11: true, GameDeviceScopes.All);
        await GameAsync();
        await SessionAsync();
        Write(Layout);
        await UntilAsync(() => Frames.Count() >= 2, "dwóch kadrów terminala");

        var anchor = site.Events.Values.Single(item => item.Payload is GameMarketLayoutObserved);
        // The visit must be announced for the same event id as the frames.
        Assert.Contains(site.Received, line => line == $"wizyta {anchor.EventId}: początek");
        // Window size, and at most 2^4 colours as the site's policy asks.
        Assert.All(Frames, line => Assert.Matches($"^zrzut {anchor.EventId}: 640x360, ([1-9]|1[0-6]) kolorów, ", line));
        // The game's end ends the visit: the capture completes and the status counts the frames sent.
        game!.StandardInput.Close();
        await UntilAsync(() => site.Received.Contains($"wizyta {anchor.EventId}: koniec"), "końca wizyty");
        // The status count must match the frames the site actually received.
        await UntilAsync(async () => await TerminalStatusAsync() == $"Przesłano kadry terminala · {Frames.Count()}", "liczby kadrów w stanie");
    }

    [Fact]
    public async Task Sends_nothing_when_the_site_does_not_allow_capture_and_says_so()
    {
        // Grants every scope except TerminalCapture.
        await PairedAsync(x11: true, GameDeviceScopes.All & ~GameDeviceScopes.TerminalCapture);
        await GameAsync();
        await SessionAsync();
        Write(Layout);

        await UntilAsync(async () => await TerminalStatusAsync() == "Przechwytywanie terminala niedozwolone · brak zgody na stronie",
            "stanu o braku zgody");
        Assert.Empty(Frames);
        Assert.DoesNotContain(site.Received, line => line.StartsWith("wizyta "));
    }

    [Fact]
    public async Task Without_a_supported_session_capture_stays_off()
    {
        await PairedAsync(x11: false, GameDeviceScopes.All);
        await GameAsync();
        await SessionAsync();
        Write(Layout);
        await UntilAsync(() => site.Events.Values.Any(item => item.Payload is GameMarketLayoutObserved), "układu oferty na stronie");
        // Gives the recorder time in which a wrongful capture would show up before asserting
        // nothing was sent.
        await Task.Delay(TimeSpan.FromSeconds(3));

        // Empty means the recorder reports no capture state at all.
        Assert.Equal("", await TerminalStatusAsync());
        Assert.DoesNotContain(site.Received, line => line.StartsWith("wizyta ") || line.StartsWith("zrzut "));
    }

    [Theory]
    [InlineData(4, 4)]
    [InlineData(8, 8)]
    public async Task Samples_the_focused_game_window_within_the_policy_bits(int bits, int depth)
    {
        var sampler = await X11SamplerAsync();
        var png = await sampler.Sampler.SampleAsync(sampler.Game, CancellationToken.None, bits);

        var image = TerminalPngTests.Decode(png!);
        Assert.Equal((640, 360, depth), (image.Width, image.Height, image.Depth));
        // Palette entries are bytes / 3: at least 1 and at most 2^bits.
        Assert.InRange(image.Palette.Length / 3, 1, 1 << bits);
        Assert.NotNull(sampler.Sampler.SampledAt);
    }

    [Fact]
    public async Task Takes_no_frame_while_another_window_has_the_focus()
    {
        var sampler = await X11SamplerAsync();
        Run("xmessage", "-name", "other", "Inne okno");
        await OutputAsync("xdotool", "windowfocus", "--sync", await OutputAsync("xdotool", "search", "--sync", "--classname", "other"));

        Assert.False(await sampler.Sampler.HasFocusedWindowAsync(sampler.Game, CancellationToken.None));
        Assert.Null(await sampler.Sampler.SampleAsync(sampler.Game, CancellationToken.None, 8));
        // Focus held by another window is not reported as focus being unavailable.
        Assert.False(sampler.Sampler.FocusUnavailable);
    }

    /// <summary>The sampler on this X11 display, with the stand-in helpers beside the tests, and the game's identity.</summary>
    async Task<(AutomaticGameWindowSampler Sampler, RalveFen.DziennikPokladowy.Local.GameProcessIdentity Game)> X11SamplerAsync()
    {
        // The sampler runs in this process and reads these variables. Tests run one at a time, so
        // changing them here stays contained.
        Environment.SetEnvironmentVariable("DISPLAY", display);
        Environment.SetEnvironmentVariable("XDG_SESSION_TYPE", "x11");
        Environment.SetEnvironmentVariable("WAYLAND_DISPLAY", null);
        var pid = await GameAsync();
        var stat = File.ReadAllText($"/proc/{pid}/stat");
        // The command name in parentheses may hold spaces, so fields are split after the last ')'.
        // Index 19 there is field 22, the process start time in clock ticks. Together with boot id
        // and pid, it pins the process against pid reuse.
        var ticks = long.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[19]);
        return (new(), new(Guid.Parse(File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim()), pid, ticks));
    }

    public async Task DisposeAsync()
    {
        // The game gets up to 10 s to end on closed input. The rest are then killed as whole
        // trees, newest first, before the home directory is removed.
        game?.StandardInput.Close();
        game?.WaitForExit(TimeSpan.FromSeconds(10));
        foreach (var process in Enumerable.Reverse(started))
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
        http.Dispose();
        await app.DisposeAsync();
        Directory.Delete(home, true);
    }
}
