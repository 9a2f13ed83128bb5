/*
 * Holds fixed strings for the journal app: its page path, display name, release label and
 * installer download locations.
 */
namespace RalveFen.Core.GameRecording;

public static class JournalAppLinks
{
    public const string Page = "/aplikacja";
    public const string Name = "RalveFen: Dziennik pokładowy";
    public const string ReleaseVersion = "1.0.0-beta.1";
    /// <summary>
    /// This one is a site-relative path, unlike the absolute Linux address below.
    /// </summary>
    public const string WindowsInstaller = "/pobierz/dziennik/windows/RalveFen-Dziennik-Windows-x64.exe";
    public const string LinuxInstaller =
        "https://downloads.journal-app.example/pobierz/dziennik/0.1.6-44/RalveFen-Dziennik-Pokladowy-Linux-x86_64.tar.gz";
}
