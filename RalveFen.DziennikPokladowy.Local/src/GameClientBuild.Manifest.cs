using System.Text.Json;

namespace RalveFen.DziennikPokladowy.Local;

internal static partial class GameClientBuild
{
    /// <summary>
    /// Reads the changelist from the build_manifest.id the game keeps beside Game.log
    /// ({"Data": {"RequestedP4ChangeNum": "N", …}}). A missing, oversized or malformed manifest
    /// gives null.
    /// </summary>
    internal static int? ReadManifest(string path)
    {
        try
        {
            if (!RecorderFiles.IsRegularFile(path)) return null;
            using var file = RecorderFiles.OpenGameFile(path);
            // One byte past the limit is read so an oversized manifest is refused, not cut short.
            var bytes = new byte[MaximumManifestBytes + 1];
            var length = file.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            if (length > MaximumManifestBytes) return null;
            using var manifest = JsonDocument.Parse(bytes.AsMemory(0, length));
            return manifest.RootElement is { ValueKind: JsonValueKind.Object } root &&
                   root.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.Object &&
                   data.TryGetProperty("RequestedP4ChangeNum", out var change) &&
                   change.ValueKind == JsonValueKind.String
                ? ParseBuild(change.GetString())
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
