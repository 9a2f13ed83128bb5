/*
 * Immutable records carry reading-editor results: an address listing page with a more-results flag
 * and token, an address change outcome, a redirect to remove, and an article's edit state with
 * permission flags.
 */
using System;

namespace RalveFen.Core.Reading
{
	public sealed record ReadingAddressState(bool Allowed, ReadingAddressArticle[] Articles = null, bool HasMore = false, string Token = null);
	public sealed record ReadingAddressResult(bool Applied, string Message);
	public sealed record ReadingRedirectRemoval(Guid ArticleId, string Slug);
	/// <summary>
	/// CoverRatio defaults to 16/9, about 1.778, and every other bool defaults to false, so a
	/// caller need only set Allowed.
	/// </summary>
	public sealed record ReadingArticleEditState(bool Allowed, ReadingArticleInput Input = null, ReadingEditArticle Article = null, ReadingEditRevision[] Revisions = null, ReadingCategoryOption[] Categories = null, double CoverRatio = 16.0 / 9.0, bool CanPublish = false, bool CanCategories = false, bool ScheduleEnabled = false, string Token = null, ReadingMediaPolicy MediaPolicy = null, bool CanFormat = false, bool CanRewrite = false);
}
