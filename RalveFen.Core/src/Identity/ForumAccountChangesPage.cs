/*
 * Carries one page of forum account changes for a run: account snapshots and profile field
 * definitions between sequence bounds, all of which JSON reading requires.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Identity;

public sealed record ForumAccountChangesPage(
    [property: JsonRequired] Guid RunId,[property: JsonRequired]long AfterSequence,[property: JsonRequired] long NextSequence,
    [property: JsonRequired]long ThroughSequence,[property: JsonRequired]IReadOnlyList<ForumAccountSnapshot> Accounts,
    [property: JsonRequired]IReadOnlyList<ForumProfileFieldDefinition> ProfileDefinitions)
{
/// <summary>
/// Prints only the run id and the after and next sequences, leaving accounts, definitions and
/// ThroughSequence out.
/// </summary>
public override string ToString()=>$"ForumAccountChangesPage({RunId}, after={AfterSequence}, next={NextSequence}; private fields omitted)";
}
