/*
 * Form input for an import, checked in two layers: attributes require Link (at most 2048
 * characters) and cap Fingerprint at 64, then Validate adds its own rules.
 */
using System.ComponentModel.DataAnnotations;

namespace RalveFen.Core.Reading;

public sealed class ReadingImportInput : IValidatableObject
{
    public const string LinkError = "Wklej link do konkretnego wątku lub wpisu Newsy na forum-portal.example.";

    [Required(ErrorMessage = LinkError)]
    [StringLength(2048)]
    public string Link { get; set; } = "";

    [StringLength(64)]
    public string Fingerprint { get; set; } = "";

    public bool Save { get; set; }

    public bool Resume { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext context)
    {
        // Link must also parse as a forum source, and the error is tied to the Link field.
        if (!ForumEntryLink.TryGetSource(Link, out _))
            yield return new ValidationResult(LinkError, ["Link"]);
        // Saving needs a non-empty fingerprint; this error names no member, so it applies to the
        // whole form.
        if (Save && string.IsNullOrEmpty(Fingerprint))
            yield return new ValidationResult("Najpierw wczytaj podgląd artykułu.");
    }
}
