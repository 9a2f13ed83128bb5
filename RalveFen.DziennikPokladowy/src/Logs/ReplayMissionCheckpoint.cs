/*
 * Tracks, in log time, the logged-in character and the open missions and objectives, so replayed
 * events can be attributed and deduplicated. A mission must be accepted before it resolves or its
 * objectives register.
 */
namespace RalveFen.DziennikPokladowy.Logs;

using RalveFen.Core.GameRecording;

internal sealed class ReplayMissionCheckpoint : IGameLogMissionCheckpoint
{
    private readonly Dictionary<string, (DateTimeOffset At, bool Resolved)> _missions =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, (DateTimeOffset At, string? State)> _objectives =
        new(StringComparer.Ordinal);
    private DateTimeOffset? _characterAt;
    private string? _character;

    public void ObserveCharacter(string proof, DateTimeOffset at)
    {
        if (_characterAt is null || at > _characterAt)
        {
            _character = proof;
            _characterAt = at;
        }
        else if (at == _characterAt && _character != proof)
        {
            // Two different characters at the same instant make the identity ambiguous, so it is
            // cleared until a later login.
            _character = null;
        }
    }

    /// <summary>
    /// Queries earlier than the latest login get null, not an older character.
    /// </summary>
    public string? CharacterAt(DateTimeOffset at, string? beforeFirstLogin = null) =>
        _characterAt is null
            ? beforeFirstLogin
            : _characterAt <= at ? _character : null;

    /// <summary>
    /// TryAdd keeps the first acceptance time, so repeated accepts never reset it.
    /// </summary>
    public void Accept(string proof, DateTimeOffset at) =>
        _missions.TryAdd(proof, (at, false));

    public bool Resolve(string proof, DateTimeOffset at)
    {
        if (!_missions.TryGetValue(proof, out var seen) || seen.Resolved || seen.At > at)
        {
            return false;
        }

        _missions[proof] = (seen.At, true);
        return true;
    }

    public bool ObserveObjective(string mission, string objective, string? state, DateTimeOffset at)
    {
        if (!_missions.TryGetValue(mission, out var parent) || parent.Resolved || parent.At > at)
        {
            return false;
        }

        if (_objectives.TryGetValue(objective, out var seen) && seen.At > at)
        {
            return false;
        }

        _objectives[objective] = (at, state);
        // For a new objective, seen is default with a null State, so a first null state returns
        // false.
        return seen.State != state;
    }
}
