/*
 * Immutable comment snapshot: HTML, author, an integer Hidden value, a state hash, four permission
 * booleans and optional editable HTML.
 */
namespace RalveFen.Core.Reading;

public sealed record ReadingModerationComment(
    int Id,
    string Html,
    string Author,
    int Hidden,
    string StateHash,
    bool CanEdit,
    bool CanHide,
    bool CanUnhide,
    bool CanDelete,
    string? EditableHtml = null);
