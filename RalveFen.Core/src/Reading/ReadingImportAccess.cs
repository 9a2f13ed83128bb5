/*
 * Import permission flag with an optional token that defaults to null.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingImportAccess(
    bool Allowed,
    string? Token = null);
