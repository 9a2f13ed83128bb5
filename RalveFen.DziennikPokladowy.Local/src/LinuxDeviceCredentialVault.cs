/*
 * Stores the device link as JSON in the desktop secret store by running secret-tool as a child
 * process, with the service name and origin as lookup attributes. Entries under an older service
 * name can still be read: ReadAsync marks them MigrationPending, and MigrateAsync copies them
 * under the current name, verifies the copy and removes the old entry. Every call goes through
 * RunAsync, which limits time and output size and turns tool failures into
 * GameCredentialStoreUnavailableException. The caller's own cancellation still surfaces as
 * cancellation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>Przechowuje powiązanie urządzenia w Secret Service przez nieinteraktywne wywołania secret-tool.</summary>
[SupportedOSPlatform("linux")]
internal sealed class LinuxDeviceCredentialVault(string executable, TimeSpan timeout) : IDeviceCredentialVault
{
    /// <summary>
    /// This is the maximum number of characters read from each output stream; the reader asks for
    /// one more to detect overflow.
    /// </summary>
    private const int OutputLimit = 1024;
    private const string Service = "pl.ralvefen.dziennik-pokladowy";
    private const string PreviousService = "pl.ralvefen.game-recorder";

    public LinuxDeviceCredentialVault() : this("/usr/bin/secret-tool", TimeSpan.FromSeconds(15)) { }

    public async Task<bool> HasPreviousAsync(string origin, CancellationToken ct) =>
        await FindItemAsync(origin, PreviousService, ct) is not null;

    public async Task<GameStoredLink?> ReadAsync(string origin, CancellationToken ct)
    {
        var json = await FindItemAsync(origin, Service, ct);
        // The current service takes priority, and the older one is consulted only when it has no
        // entry.
        var legacy = json is null;
        if (legacy) json = await FindItemAsync(origin, PreviousService, ct);
        if (json is null) return null;
        try
        {
            var credential = JsonSerializer.Deserialize<GameStoredLink>(json, JsonSerializerOptions.Web);
            if (legacy && credential is not null) credential.MigrationPending = true;
            // A stored JSON null, or a link that fails IsValid, is reported as an unavailable
            // store rather than as "no link".
            return credential?.IsValid == true ? credential : throw new GameCredentialStoreUnavailableException();
        }
        catch (JsonException)
        {
            throw new GameCredentialStoreUnavailableException();
        }
    }

    public async Task SaveAsync(string origin, GameStoredLink link, CancellationToken ct)
    {
        // The secret is passed on standard input, not in the argument list.
        var (code, _, error) = await RunAsync(["store", "--label=RalveFen: Dziennik pokładowy",
            "service", Service, "origin", origin],
            JsonSerializer.Serialize(link, JsonSerializerOptions.Web), ct);
        // Any text on standard error counts as a failure, even with exit code 0.
        if (code != 0 || error.Length > 0) throw new GameCredentialStoreUnavailableException();
    }

    /// <summary>Przenosi tylko tę samą tajemnicę i usuwa starą dopiero po potwierdzonym odczycie nowego wpisu.</summary>
    public async Task MigrateAsync(string origin, GameStoredLink link, CancellationToken ct)
    {
        // Steps run in order: save under the new name, read it back and compare, delete the old
        // entry only if it holds the same installation id and secret, then save again with the
        // flag cleared. A failure before the delete leaves the old entry in place.
        if (!link.MigrationPending) return;
        await SaveAsync(origin, link, ct);
        var saved = await FindItemAsync(origin, Service, ct);
        var expected = JsonSerializer.Serialize(link, JsonSerializerOptions.Web);
        // Trim drops surrounding whitespace from the lookup output, such as a trailing newline,
        // before the comparison with a fresh serialization.
        if (saved?.Trim() != expected) throw new GameCredentialStoreUnavailableException();
        var previous = await FindItemAsync(origin, PreviousService, ct);
        if (previous is not null)
        {
            var old = JsonSerializer.Deserialize<GameStoredLink>(previous, JsonSerializerOptions.Web);
            if (old?.InstallationId == link.InstallationId && old.DeviceSecret == link.DeviceSecret)
                await ClearItemAsync(origin, PreviousService, ct);
        }
        link.MigrationPending = false;
        await SaveAsync(origin, link, ct);
    }

    public async Task<bool> ClearAsync(string origin, CancellationToken ct)
    {
        // Both names are cleared; the result is true if either entry existed.
        var old = await ClearItemAsync(origin, PreviousService, ct);
        return await ClearItemAsync(origin, Service, ct) || old;
    }

    /// <summary>Wskazany element może być już usunięty przez inny proces; brak potwierdzonej usługi jest jednak jawnym błędem.</summary>
    private async Task<bool> ClearItemAsync(string origin, string service, CancellationToken ct)
    {
        // The lookup first turns an absent entry into a false result instead of a clear call.
        if (await FindItemAsync(origin, service, ct) is null) return false;
        var (code, _, error) = await RunAsync(["clear", "service", service, "origin", origin], null, ct);
        if (code != 0 || error.Length > 0) throw new GameCredentialStoreUnavailableException();
        return true;
    }

    /// <summary>Wyszukiwanie jest nieinteraktywne; kod 1 bez wyjścia oznacza brak wpisu, inne kody są błędem.</summary>
    private async Task<string?> FindItemAsync(string origin, string service, CancellationToken ct)
    {
        var (code, output, error) = await RunAsync(["lookup", "service", service, "origin", origin], null, ct);
        // For example, exit code 1 with both streams empty gives null, while exit code 1 with any
        // error text throws.
        if (code == 1 && output.Length == 0 && error.Length == 0) return null;
        if (code != 0 || error.Length > 0) throw new GameCredentialStoreUnavailableException();
        return output;
    }

    // Uruchamia secret-tool z limitem czasu; wyjście jest czytane tylko do ustalonego limitu, a jego przekroczenie
    // albo przekroczenie czasu kończy operację jawnym błędem.
    private async Task<(int Code, string Output, string Error)> RunAsync(string[] args, string? input, CancellationToken ct)
    {
        // The linked source is cancelled by the caller, by the timeout, or by an output reader
        // that exceeds the limit.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(timeout);
        using var process = new Process { StartInfo = new ProcessStartInfo(executable) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        foreach (var argument in args) process.StartInfo.ArgumentList.Add(argument);
        try
        {
            if (!process.Start()) throw new Win32Exception();
            // Both readers start before input is written and before the wait, so the child cannot
            // block on a full output pipe.
            var output = ReadBoundedAsync(process.StandardOutput, timeoutSource);
            var error = ReadBoundedAsync(process.StandardError, timeoutSource);
            // Writing input observes only the caller's token, not the timeout.
            await WriteInputAsync(process.StandardInput, input, ct);
            await process.WaitForExitAsync(timeoutSource.Token);
            return (process.ExitCode, await output, await error);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            CancelPending();
            throw;
        }
        catch (OperationCanceledException) { CancelPending(); throw new GameCredentialStoreUnavailableException(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            CancelPending();
            throw new GameCredentialStoreUnavailableException();
        }

        void CancelPending()
        {
            try
            {
                // Errors from a process that has already exited, or from one that cannot be
                // killed, are ignored.
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (Exception error) when (error is InvalidOperationException or NotSupportedException
                or Win32Exception) { }
        }
    }

    private static async Task<string> ReadBoundedAsync(StreamReader stream, CancellationTokenSource limit)
    {
        var buffer = new char[OutputLimit + 1];
        // ReadBlockAsync reads until the buffer is full or the stream ends, so total exceeds the
        // limit only for overlong output; for example, 1025 characters trigger the error.
        var total = await stream.ReadBlockAsync(buffer, limit.Token);
        if (total > OutputLimit)
        {
            // Cancelling the shared source also stops the wait for exit and the other reader.
            limit.Cancel();
            throw new GameCredentialStoreUnavailableException();
        }
        return new string(buffer, 0, total);
    }

    /// <summary>Zapisuje dane na standardowe wejście i zawsze je zamyka, aby proces otrzymał koniec strumienia.</summary>
    private static async Task WriteInputAsync(StreamWriter stream, string? input, CancellationToken ct)
    {
        try
        {
            if (input is not null) await stream.WriteAsync(input.AsMemory(), ct);
            await stream.FlushAsync(ct);
        }
        finally { stream.Close(); }
    }
}
