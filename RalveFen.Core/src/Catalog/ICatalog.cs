/*
 * Asynchronous catalog contract covering metadata, paged search, single or batch ship lookup by
 * id, and the list of makers.
 */
namespace RalveFen.Core.Catalog;

public interface ICatalog
{
  Task<CatalogMetadata> MetadataAsync(CancellationToken ct = default);

  Task<CatalogPage> SearchAsync(CatalogQuery query, CancellationToken ct = default);

  /// <summary>
  /// The nullable result allows for an id that has no ship.
  /// </summary>
  Task<Ship?> FindAsync(int id, CancellationToken ct = default);

  Task<IReadOnlyList<string>> MakersAsync(CancellationToken ct = default);

  Task<IReadOnlyList<Ship>> FindManyAsync(IReadOnlyList<int> ids, CancellationToken ct = default);
}
