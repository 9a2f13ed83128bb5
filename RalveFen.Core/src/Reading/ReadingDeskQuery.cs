using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using RalveFen.Core.Imaging;
namespace RalveFen.Core.Reading;
/// <summary>Outcome of a conversion batch.</summary>
public sealed record ReadingConversionBatchResult(bool Applied, string Message, int Queued = 0, int Reused = 0, int Skipped = 0);
/// <summary>Persisted timer settings for discussion synchronization.</summary>
public sealed record ReadingDiscussionSyncPolicy(Guid Version, bool Enabled = false, int IntervalMinutes = 20)
{
 /// <summary>Rejects invalid timer intervals.</summary>
 public void Validate()
 {
  // The record constructor accepts any interval, including zero or negative values. Nothing checks
  // it until Validate is called, so callers must run Validate before relying on the interval.
  // Bounds are inclusive, so 5 and 1440 pass and 4 or 1441 throw. 1440 is 24 × 60, so the longest
  // allowed interval is exactly one day. The default of 20 minutes lies inside this range.
  if (IntervalMinutes is <5 or>1440)
   throw new ArgumentException("Wybierz odstęp od 5 minut do 24 godzin.");
 }
}
/// <summary>Request state for the private article desk.</summary>
public sealed record ReadingDeskQuery(int Page= 1, string? Search=null, string? Source=null, string? State=null,
 string? Category=null, string Sort=ReadingDeskQuery.DefaultSort, string? Author=null, bool ReadyOnly=false)
{
 /// <summary>Fixed browser page size.</summary>
 public const int PageSize=10;
 /// <summary>Upper request guard before search does work.</summary>
 public const int MaxPage=10000;
 /// <summary>Default sort value.</summary>
 public const string DefaultSort="newest";
 /// <summary>Returns a safe known sort value for article desk query display.</summary>
 /// <param name="value">Value to parse, compare, or convert.</param>
 /// <returns>Parsed value.</returns>
 public static string NormalizeSort(string? value)=>value is "oldest" or "edited" or "title" or "title-desc"?value:DefaultSort;
}
/// <summary>Private desk result and authorized filter options.</summary>
public sealed record ReadingDeskState(bool Allowed, DeskRow[] Rows, bool More=false, bool CanPublish=false,
 bool CanCategories=false, string? Token=null, ReadingCategory[]? Categories=null,
 ImageTransform? ImageDefaults=null, ImageTransform? FullDefaults=null, ImageTransform? ThumbnailDefaults=null,
 int TotalArticles=0, string[]? Authors=null, int AllArticles=0,
 int ReadyArticles=0, int SelectableArticles=0);
