/*
 * Lazily reads a text log line by line and passes each line, with the since cutoff, to
 * GameLogEvents.ReadCandidate, skipping lines that yield null. Read then keeps only events that
 * CanReadWithoutCorrelation accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalveFen.Core.GameRecording;

using System.Linq;

namespace RalveFen.DziennikPokladowy.Logs;

public static class GameLogReplay
{
    public static IEnumerable<GameEvent> Read(
        TextReader source,
        DateTimeOffset since)
    {
        return ReadCandidates(source, since)
            .Where(GameLogEvents.CanReadWithoutCorrelation);
    }

    internal static IEnumerable<GameEvent> ReadCandidates(
        TextReader source,
        DateTimeOffset since)
    {
        // Lines are consumed only while the caller enumerates, so a second enumeration resumes
        // from the reader's current position.
        while (true)
        {
            string? line = source.ReadLine();
            if (line is null)
            {
                yield break;
            }

            GameEvent? candidate = GameLogEvents.ReadCandidate(line, since);
            if (candidate is not null)
            {
                yield return candidate;
            }
        }
    }
}
