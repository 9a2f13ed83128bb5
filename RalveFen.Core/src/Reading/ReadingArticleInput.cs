/*
 * Holds the fields of an article edit form and checks them with DataAnnotations attributes. Most
 * strings are marked Required with empty values allowed, so they only fail when null. Title is the
 * one string that must contain real text. Two read-only properties derive values from the raw
 * fields: CoverGuid parses the cover id, and Presentation bundles the layout fields into a
 * ReadingPresentation.
 */
using System.ComponentModel.DataAnnotations;

namespace RalveFen.Core.Reading;

public sealed class ReadingArticleInput
{
    [Required(AllowEmptyStrings = true)]
    public string Game { get; set; } = "sc";

    [Required(AllowEmptyStrings = true)]
    public string Tags { get; set; } = "";

    public Guid ArticleId { get; set; }
    [Required(AllowEmptyStrings = true), StringLength(200)] public string Slug { get; set; } = "";
    [Required(AllowEmptyStrings = true)] public string CategoryId { get; set; } = "";
    /// <summary>
    /// Required on an array only rejects null, so an empty array passes.
    /// </summary>
    [Required] public string[] AdditionalCategoryIds { get; set; } = [];
    [Required(AllowEmptyStrings = true)] public string CoverImageId { get; set; } = "";

    [Required(AllowEmptyStrings = true), StringLength(1000, ErrorMessage = "Zajawka może mieć do 1000 znaków.")]
    public string Lead { get; set; } = "";

    /// <summary>
    /// Because empty strings are not allowed here, an empty or whitespace-only title fails with
    /// this message.
    /// </summary>
    [Required(ErrorMessage = "Wpisz tytuł artykułu."), StringLength(512)]
    public string Title { get; set; } = "";

    /// <summary>
    /// The limit is 524,288 characters, which is 512 × 1024.
    /// </summary>
    [Required(AllowEmptyStrings = true), StringLength(524_288)]
    public string Html { get; set; } = "";

    public bool Pinned { get; set; }
    [Range(0, int.MaxValue)] public int ListPosition { get; set; }
    /// <summary>
    /// The default of 100 lies within the allowed range of 35 to 300.
    /// </summary>
    [Range(35, 300)] public int Zoom { get; set; } = 100;
    [Range(0, 2)] public int HeaderStyle { get; set; }
    public bool Compact { get; set; }
    [StringLength(120)] public string HeaderLabel { get; set; } = "";
    [Range(-100, 100)] public int X { get; set; }
    [Range(-100, 100)] public int Y { get; set; }
    public bool Fit { get; set; }
    [Range(0, 2)] public int RelatedLayout { get; set; }
    public bool CatalogActions { get; set; }
    public bool DimBackground { get; set; }
    public int Version { get; set; }
    public bool WideLayout { get; set; }
    [Range(0, 1440)] public int ReadingMinutes { get; set; }
    [StringLength(512)] public string TitleBreakAfter { get; set; } = "";

    /// <summary>
    /// Text that does not parse as a Guid gives null instead of throwing.
    /// </summary>
    public Guid? CoverGuid => Guid.TryParse(CoverImageId, out var id) ? id : null;

    [Required(AllowEmptyStrings = true)]
    public string PublishAt { get; set; } = "";

    [Required(AllowEmptyStrings = true)]
    public string Action { get; set; } = "save";

    /// <summary>
    /// A new instance is built on each read, and the arguments are positional, so their order must
    /// match the ReadingPresentation constructor.
    /// </summary>
    public ReadingPresentation Presentation => new(HeaderStyle, Compact, X, Y, Zoom, Fit, RelatedLayout, CatalogActions, HeaderLabel, ReadingMinutes, TitleBreakAfter, DimBackground, WideLayout);
}
