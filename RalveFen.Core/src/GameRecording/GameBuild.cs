/*
 * Immutable value record naming a game build by channel and patch, with an optional client build
 * number.
 */
namespace RalveFen.Core.GameRecording;

public sealed record GameBuild(
    string Channel,
    string Patch,
    int? ClientBuild);
