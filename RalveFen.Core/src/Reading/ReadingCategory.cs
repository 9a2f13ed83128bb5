/*
 * Turns form values into category Guids, flattens a parent/child category list into ordered
 * options with slash-joined paths and depths, and collects a category together with all of its
 * descendants. Flatten walks depth-first from the categories whose ParentId is null. A shared
 * visited set lists each Id at most once, so repeated Ids or parent cycles cannot recurse forever.
 * Categories not reachable from a root, because their parent is absent or they sit in a cycle, are
 * left out of the result.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingCategory(
    Guid Id,
    Guid? ParentId,
    string Name,
    int Position,
    string Sort,
    int Version,
    bool? CommentsClosed = null,
    bool? CommentsHidden = null,
    bool? GuestCommentsEnabled = null);

public sealed record ReadingCategoryOption(
    ReadingCategory Category,
    string Path,
    int Depth);

public static class ReadingCategoryTree
{
    /// <summary>
    /// Null or empty input means no selection and returns null; any other text that is not a Guid
    /// throws.
    /// </summary>
    public static Guid? ParseSelection(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        return Guid.TryParse(value, out var parsed)
            ? parsed
            : throw new InvalidOperationException("Nieprawidłowa kategoria. Wybierz ją ponownie z listy.");
    }

    /// <summary>
    /// A null sequence yields an empty array, but an empty entry inside it throws because it would
    /// parse to no selection.
    /// </summary>
    public static Guid[] ParseAdditional(IEnumerable<string>? values) =>
        (values ?? [])
        .Select(x => ParseSelection(x) ?? throw new InvalidOperationException("Wybierz kategorię z listy."))
        .ToArray();

    public static IReadOnlyList<ReadingCategoryOption> Flatten(IReadOnlyList<ReadingCategory> categories)
    {
        var result = new List<ReadingCategoryOption>();
        var visited = new HashSet<Guid>();

        void Visit(Guid? parent, string path, int depth)
        {
            foreach (var category in categories
                .Where(x => x.ParentId == parent)
                .OrderBy(x => x.Position)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Id))
            {
                // Skips an Id already emitted, which stops cycles and duplicate Ids.
                if (!visited.Add(category.Id))
                    continue;

                // A root "A" with child "B" gives "A" at depth 0, then "A / B" at depth 1.
                var fullPath = path.Length == 0 ? category.Name : $"{path} / {category.Name}";
                result.Add(new(category, fullPath, depth));
                Visit(category.Id, fullPath, depth + 1);
            }
        }

        Visit(null, "", 0);
        return result;
    }

    /// <summary>
    /// Breadth-first; the result always holds id itself, even if no category has that Id, and the
    /// Add check stops cycles from looping.
    /// </summary>
    public static HashSet<Guid> Descendants(IReadOnlyList<ReadingCategory> categories, Guid id)
    {
        var result = new HashSet<Guid> { id };
        var queue = new Queue<Guid>();
        queue.Enqueue(id);

        while (queue.TryDequeue(out var current))
            foreach (var child in categories.Where(x => x.ParentId == current))
                if (result.Add(child.Id))
                    queue.Enqueue(child.Id);

        return result;
    }
}
