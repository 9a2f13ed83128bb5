using System.Text.Json;

namespace RalveFen.DziennikPokladowy.Local;

public sealed partial class RecorderDiagnostics
{
    /// <summary>
    /// Appends one entry under the writer lock and replaces the file in one move. The history keeps
    /// at most MaximumEntries entries and MaximumBytes, dropping the oldest first, and entries past
    /// Retention. Diagnostics are advisory: a file that cannot be read starts a new history, and a
    /// failed write is dropped rather than failing the caller.
    /// </summary>
    public void Record(RecorderDiagnosticCode code, int count = 1)
    {
        try
        {
            using var writer = OpenWriter();
            var now = time.GetUtcNow();
            List<StoredEntry> entries;
            try { entries = [.. ReadStored(now)]; }
            catch (Exception error) when (error is IOException or JsonException) { entries = []; }
            entries.Add(new(now, code, count));
            var skip = Math.Max(0, entries.Count - MaximumEntries);
            byte[] bytes;
            while ((bytes = JsonSerializer.SerializeToUtf8Bytes(entries.Skip(skip), JsonSerializerOptions.Web)).Length
                   > MaximumBytes)
                skip++;
            var staging = path + ".tmp";
            using (var output = OpenPrivate(staging, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            File.Move(staging, path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Stored entries oldest first, without those older than Retention. A missing file is an empty
    /// history; an oversized or malformed one throws, so Read can report it unreadable.
    /// </summary>
    private IEnumerable<StoredEntry> ReadStored(DateTimeOffset now)
    {
        byte[] bytes;
        int length;
        try
        {
            using var input = OpenPrivate(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            bytes = new byte[MaximumBytes + 1];
            length = input.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return [];
        }
        if (length > MaximumBytes) throw new IOException("Plik diagnostyczny jest zbyt duży.");
        var stored = JsonSerializer.Deserialize<StoredEntry?[]>(bytes.AsSpan(0, length), JsonSerializerOptions.Web)
            ?? throw new JsonException();
        return stored.OfType<StoredEntry>()
            .Where(entry => entry.At >= now - Retention)
            .OrderBy(entry => entry.At);
    }
}
