/*
 * Records for one page of guest-ban views with a HasMore flag and token, plus a versioned
 * publication input.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingGuestBanPage(
    IReadOnlyList<ReadingGuestBanView> Items,
    int Page,
    bool HasMore,
    string? Token);

public sealed record ReadingGuestPublicationInput(int Version);
