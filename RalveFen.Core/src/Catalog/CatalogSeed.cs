/*
 * Pairs a list of ships with the moment they were captured.
 */
namespace RalveFen.Core.Catalog;

public sealed record CatalogSeed(DateTimeOffset CapturedAt, IReadOnlyList<Ship> Ships);
