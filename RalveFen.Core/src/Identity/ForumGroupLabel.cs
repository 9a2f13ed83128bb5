/*
 * Immutable pair of a numeric forum group id and name.
 */
namespace RalveFen.Core.Identity;

public sealed record ForumGroupLabel(int Id,string Name);
