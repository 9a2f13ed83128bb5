/*
 * Outcome of saving ship news settings, with an optional error message and a conflict flag.
 */
namespace RalveFen.Core.Catalog;

public sealed record ShipNewsSaveResult(
  ShipNewsSettings Settings, string? Error = null, bool Conflict = false);
