using System.Globalization;
using System.Linq;
using RalveFen.Core.GameRecording;

namespace RalveFen.Core.Trade;

/// <summary>
/// Presentation shorthand for recorder-native exact-market coordinates. <see cref="Channel" />
/// and <see cref="Patch" /> stay distinct: the label is not appended to, or inferred from, a
/// version number. <see cref="Shard" /> is the last axis and may be omitted.
/// </summary>
public sealed record TradeMarketScope(string Channel, string? Patch, int? ClientBuild, string? Region, string? Shard)
{
    /// <summary>
    /// Converts raw fields to a scope, or returns null when every field is absent. The channel
    /// is trimmed and upper-cased; the other text fields are trimmed.
    /// </summary>
    public static TradeMarketScope? FromFields(string? channel, string? patch, int? clientBuild, string? region, string? shard)
        => channel is null && patch is null && clientBuild is null && region is null && shard is null
            ? null
            : new TradeMarketScope(channel?.Trim().ToUpperInvariant() ?? string.Empty, patch?.Trim(), clientBuild,
                region?.Trim(), shard?.Trim());

    /// <summary>Stable opaque key joining the coordinates with '/'.</summary>
    public string SelectionKey()
        => string.Join('/', [Channel, Patch, ClientBuild?.ToString(CultureInfo.InvariantCulture), Region, Shard]);

    /// <summary>Rejects malformed, oversized, empty, or semantically invalid restore keys.</summary>
    public static TradeMarketScope? FromSelectionKey(string key, bool requireRegion = true)
    {
        // The cap is checked before splitting. The largest valid key is 24 + 24 + 10 build digits
        // + 64 + 128 + 4 separators = 254 characters, so it fits.
        if (key.Length is < 1 or > 256) return null;
        // Exactly five segments are required, which is safe because Fits never allows '/'.
        // NumberStyles.None rejects signs and whitespace, and an empty build fails to parse.
        if (key.Split('/') is not [var channel, var patch, var build, var region, var shard]
            || !int.TryParse(build, NumberStyles.None, CultureInfo.InvariantCulture, out var clientBuild))
            return null;
        // SelectionKey writes a null region as an empty segment, so only the region maps back to
        // null. An empty patch or shard stays empty and fails CanDisplay.
        var scope = FromFields(channel, patch, clientBuild, region.Length == 0 ? null : region, shard);
        return scope is not null && (!requireRegion || scope.Region is not null) && scope.CanSelect() ? scope : null;
    }

    public bool CanSelect() => CanDisplay() && ClientBuild is > 0 && Shard is not null;

    /// <summary>Checks that every present coordinate is a short token of ASCII letters, digits, '-', '.' or '_'.</summary>
    public bool CanDisplay() => Fits(Channel, 24) && Fits(Patch, 24) && (Region is null || Fits(Region, 64))
        && (Shard is null || Fits(Shard, 128));

    public GameBuild ToBuild() => new(Channel, Patch, ClientBuild);

    public GameMarketScope ToScope() => new(Region, Shard);

    /// <summary>
    /// Null or empty fails, so Channel and Patch must always be present.
    /// </summary>
    private static bool Fits(string? value, int limit) => value is { Length: > 0 } && value.Length <= limit
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
}
