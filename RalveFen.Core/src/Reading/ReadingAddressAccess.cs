/*
 * Immutable records: an article's nullable slug, published flag and timestamped redirect slugs.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingRedirect(string Slug, DateTimeOffset CreatedAt);

public sealed record ReadingAddressArticle(
    Guid Id,
    string Title,
    string? Slug,
    bool Published,
    ReadingRedirect[] Redirects);
