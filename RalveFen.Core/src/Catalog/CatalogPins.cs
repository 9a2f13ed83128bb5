/*
 * Cleans lists of pinned catalog ids, keeping only positive, distinct ids up to a capacity.
 */
namespace RalveFen.Core.Catalog;

public static class CatalogPins
{
  public const int Capacity = 100;
  public static int[] Normalize(
    IEnumerable<int> ids, int capacity = Capacity) =>
    ids.Where(id => id > 0).Distinct().Take(capacity).ToArray();
  /// <summary>
  /// The length limit is capacity times 11 characters (10 digits of int.MaxValue plus a comma), so
  /// 1100 by default. Null or longer input yields an empty array. Unparsable parts become 0 and are
  /// dropped, so "3,x,3,-1,5" gives [3,5].
  /// </summary>
  public static int[] Parse(string? value, int capacity = Capacity) =>
    value is null || value.Length > capacity * (int.MaxValue.ToString().Length + 1)
      ? [] : Normalize(value
      .Split(',').Select(p => int.TryParse(p, out var id) ? id : 0), capacity);
}
