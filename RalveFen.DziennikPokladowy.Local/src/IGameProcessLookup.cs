/*
 * Contract for listing game process candidates, optionally for one directory, finding one by
 * directory (possibly null), and matching process stamps.
 */
namespace RalveFen.DziennikPokladowy.Local;

internal interface IGameProcessLookup
{
    IEnumerable<GameProcessCandidate> Candidates(
        string? expectedDirectory = null);

    GameProcessStamp? Find(string gameDirectory);

    bool Matches(
        GameProcessStamp process,
        string gameDirectory);

    bool Matches(GameProcessStamp process);
}
