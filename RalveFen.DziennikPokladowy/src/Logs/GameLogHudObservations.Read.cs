using RalveFen.Core.GameRecording;

namespace RalveFen.DziennikPokladowy.Logs;

internal static partial class GameLogHudObservations
{
    /// <summary>
    /// Reads one HUD notice in either the current or the earlier format. Numbered notices are tried
    /// first, then the fixed labels in table order, then channel and group notices; the first match
    /// wins and anything else yields null.
    /// </summary>
    internal static GameEvent? Read(ReadOnlySpan<char> message, DateTimeOffset observedAt)
    {
        var notice = NoticeText(message);
        // Notices over the limit are dropped, which also bounds the stack buffer below.
        if (notice.IsEmpty || notice.Length > MaximumNoticeLength)
            return null;

        Span<char> buffer = stackalloc char[notice.Length];
        var text = Normalize(notice, buffer);
        if (text.IsEmpty)
            return null;

        if (ReadNumberedNotice(text, observedAt) is { } numbered)
            return numbered;

        foreach (var (marker, activity) in FixedNotices)
        {
            if (StartsWithLabel(text, marker))
                return new JournalLogObserved(observedAt, activity);
        }

        if ((ChannelActivity(text) ?? GroupActivity(text)) is { } kind)
            return new JournalLogObserved(observedAt, kind);

        return null;
    }

    /// <summary>
    /// Digits only, above zero and within long range. When grouped, ',' or '.' may separate digit
    /// groups, and each group after a separator must hold exactly three digits, so "1,500" and
    /// "1.500" give 1500 while "1,5" or "1,,500" give null.
    /// </summary>
    private static long? PositiveNumber(ReadOnlySpan<char> value, bool grouped)
    {
        long number = 0;
        var digits = 0;
        var separated = false;
        foreach (var symbol in value)
        {
            if (char.IsAsciiDigit(symbol))
            {
                var digit = symbol - '0';
                if (number > (long.MaxValue - digit) / 10)
                    return null;

                number = number * 10 + digit;
                digits++;
            }
            else if (grouped && symbol is ',' or '.' && digits > 0 && (!separated || digits == 3))
            {
                separated = true;
                digits = 0;
            }
            else
            {
                return null;
            }
        }

        return digits > 0 && (!separated || digits == 3) && number > 0 ? number : null;
    }
}
