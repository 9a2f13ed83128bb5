/*
 * Holds one category's editable fields, with data-annotation limits for a validator to check: name
 * required and at most 100 characters, version non-negative, position from 0 to 9999.
 */
using System.ComponentModel.DataAnnotations;

namespace RalveFen.Core.Reading;

public sealed class ReadingCategoryInput
{
    public Guid? Id { get; set; }

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = "";

    [Range(0, int.MaxValue)]
    public int Version { get; set; }

    public Guid? ParentId { get; set; }

    [Range(0, 9999)]
    public int Position { get; set; }

    public bool? GuestsEnabled { get; set; }

    public bool? Closed { get; set; }

    public bool? Hidden { get; set; }

    /// <summary>
    /// Defaults to "newest" when no value is bound, but Required still rejects an empty string.
    /// </summary>
    [Required]
    public string Sort { get; set; } = "newest";
}
