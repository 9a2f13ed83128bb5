/*
 * Pairs forum account snapshots with profile field definitions; JSON reading requires both lists.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RalveFen.Core.Identity;

public sealed record ForumAccountInspection(
    [property: JsonRequired] IReadOnlyList<ForumAccountSnapshot> Accounts,
    [property: JsonRequired]IReadOnlyList<ForumProfileFieldDefinition> ProfileDefinitions)
{
/// <summary>
/// Names the type only, so list contents never appear.
/// </summary>
public override string ToString()=>"ForumAccountInspection(private fields omitted)";
}
