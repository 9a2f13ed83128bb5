/*
 * Five consent states; Linked is zero, thus the default value.
 */
namespace RalveFen.DziennikPokladowy.Local;

public enum GamePanelConsentStatus
{
    Linked,
    Pending,
    Unavailable,
    Unlinked,
    DifferentJournal,
}
