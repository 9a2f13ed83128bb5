/*
 * Converts between minute-precision Warsaw wall-clock strings and UTC instants, and formats
 * instants for display in Polish time. Parse rejects unparsable text and daylight-saving
 * transition times with Polish messages.
 */
using System.Globalization;

namespace RalveFen.Core.Reading;

/// <summary>Whole-minute Polish Civil Time conversion for reading publication.</summary>
public static class ReadingPublicationTime
{
    /// <summary>
    /// FindSystemTimeZoneById throws during type initialization if the host lacks this zone id.
    /// </summary>
    static readonly TimeZoneInfo Warsaw = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");

    public static DateTimeOffset Parse(string value)
    {
        if (!DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            throw new InvalidOperationException("Wybierz datę i godzinę publikacji w czasie polskim.");
        // Unspecified kind makes ConvertTimeToUtc read the value as Warsaw wall-clock time.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // Skipped spring-forward times are invalid and repeated autumn times ambiguous; both are
        // rejected instead of guessed.
        if (Warsaw.IsInvalidTime(local) || Warsaw.IsAmbiguousTime(local))
            throw new InvalidOperationException("Ta godzina wypada podczas zmiany czasu. Wybierz jednoznaczną godzinę przed lub po zmianie.");
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, Warsaw));
    }

    /// <summary>
    /// Emits the exact format Parse accepts, dropping seconds.
    /// </summary>
    public static string Input(DateTimeOffset at) =>
        TimeZoneInfo.ConvertTime(at, Warsaw).ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);

    public static string Label(DateTimeOffset at) =>
        TimeZoneInfo.ConvertTime(at, Warsaw).ToString("dd.MM.yyyy, HH:mm", CultureInfo.InvariantCulture) + " (czas polski)";
}
