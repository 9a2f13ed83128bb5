/*
 * Checks for, downloads and installs updates of the packaged app through its App Installer
 * channel, and keeps a status message with the result. Request drops a repeated id and starts
 * CheckAsync. CheckAsync finds the channel URI, asks Windows whether an update exists, checks the
 * manifest with WindowsUpdateSource.ReadAsync and downloads the packages in advance. It then
 * stores the manifest in available. ApplyAsync later takes that manifest and installs it. Both
 * methods replace the shared status record as a whole.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using RalveFen.DziennikPokladowy.Local;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace RalveFen.DziennikPokladowy.Windows
{
    /// <summary>
    /// The stopping token cancels the manifest download and the package download. A check cancelled
    /// that way returns and leaves status as it was.
    /// </summary>
    internal sealed class WindowsUpdates(CancellationToken stopping)
    {
        /// <summary>
        /// Asks Windows to restart the app after the install shuts it down. The function returns an
        /// HRESULT rather than throwing.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int RegisterApplicationRestart(string? arguments, uint flags);

        /// <summary>
        /// Holds one slot, and CheckAsync waits zero time for it. A check that starts while another
        /// runs returns at once instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim checking = new(1, 1);
        private readonly object requests = new();
        /// <summary>
        /// Holds only the most recent id, so the sequence A, B, A starts three checks while A, A
        /// starts one.
        /// </summary>
        private Guid lastRequest;
        /// <summary>
        /// Holds the manifest of a downloaded update that is ready to install. A non-null value
        /// makes Pending true.
        /// </summary>
        private volatile Uri? available;
        private volatile WindowsUpdateStatus status = new("", null, null);

        internal bool Pending => available is not null;
        internal WindowsUpdateStatus Status => status;

        /// <summary>
        /// A failure records the UTC time and an optional HRESULT. The other status messages pass
        /// null for both.
        /// </summary>
        private void Fail(string safeMessage, int? errorCode = null) => status = new WindowsUpdateStatus(safeMessage, DateTimeOffset.UtcNow, errorCode);

        internal void Request(Guid id)
        {
            lock (requests)
            {
                if (lastRequest == id) return;
                lastRequest = id;
            }
            // This call is not awaited, so Request returns before the check finishes.
            CheckAsync();
        }

        internal async Task CheckAsync()
        {
            // The return comes before the try, so Release runs only when WaitAsync has taken the
            // slot. Unpackaged or Store-signed installs never check.
            if (!WindowsInstallation.IsPackaged || Package.Current.SignatureKind is PackageSignatureKind.Store || !await checking.WaitAsync(0)) return;
            try
            {
                // Holds the message reported if an exception occurs. It is replaced once
                // downloading starts.
                string action = "Sprawdzenie aktualizacji jest niedostępne.";
                PackageUpdateAvailabilityResult result;
                try
                {
                    Package package = new PackageManager().FindPackageForUser("", Package.Current.Id.FullName);
                    Uri? manifest = package.GetAppInstallerInfo()?.Uri;
                    if (manifest is null)
                    {
                        available = null;
                        Fail("Aby otrzymywać aktualizacje, otwórz plik Dziennik.appinstaller.");
                        return;
                    }
                    // Allows https, http only to a loopback host, or a file URI. For example, an
                    // http URI to a remote host is refused.
                    if (manifest.Scheme != Uri.UriSchemeHttps && (manifest.Scheme != Uri.UriSchemeHttp || !manifest.IsLoopback) && !manifest.IsFile)
                    {
                        available = null;
                        Fail("Niedostępny kanał aktualizacji. Otwórz zatwierdzony plik Dziennik.appinstaller.");
                        return;
                    }
                    result = await package.CheckUpdateAvailabilityAsync();
                    switch (result.Availability)
                    {
                        case PackageUpdateAvailability.NoUpdates:
                            available = null;
                            status = new WindowsUpdateStatus("Masz aktualną wersję.", null, null);
                            break;
                        case PackageUpdateAvailability.Available or PackageUpdateAvailability.Required:
                            // The same manifest has already been downloaded, so it is not fetched
                            // again.
                            if (available == manifest)
                            {
                                status = new WindowsUpdateStatus("Nowa wersja czeka na zakończenie sesji.", null, null);
                                break;
                            }
                            PackageId id = package.Id;
                            // Converts the package version into a Version so ReadAsync can compare
                            // it with the manifest.
                            Version installed = new(id.Version.Major, id.Version.Minor, id.Version.Build, id.Version.Revision);
                            action = "Nie udało się przygotować pakietu aktualizacji lub jego zależności.";
                            status = new WindowsUpdateStatus("Pobieranie aktualizacji w tle.", null, null);
                            WindowsUpdateSource source = await WindowsUpdateSource.ReadAsync(manifest, id.Name, id.Publisher, installed, stopping);
                            // An extended error is thrown here and caught below with the message
                            // set in action.
                            if ((await new PackageManager().StagePackageAsync(source.Main, source.Dependencies, DeploymentOptions.None).AsTask(stopping)).ExtendedErrorCode is { } staging) throw staging;
                            // Set only after the download succeeds, so Pending never reports a
                            // partial one.
                            available = manifest;
                            status = new WindowsUpdateStatus("Nowa wersja czeka na zakończenie sesji.", null, null);
                            break;
                        default:
                            Fail("Nie udało się potwierdzić dostępności aktualizacji.", result.ExtendedError?.HResult);
                            break;
                    }
                }
                catch (OperationCanceledException) when (stopping.IsCancellationRequested) { return; }
                catch (Exception exception) when (exception is not OutOfMemoryException) { Fail(action, exception.HResult); }
            }
            finally { checking.Release(); }
        }

        internal async Task ApplyAsync(bool hidden)
        {
            if (!GameRecorderPlatform.CanApplyWindowsUpdate()) return;
            // Takes the manifest and clears it in one atomic step, so only one caller installs it.
            // After a failure available stays null, and a new check is needed before trying again.
            Uri? manifest = Interlocked.Exchange(ref available, null);
            if (manifest is null) return;
            try
            {
                // Registers before installing because ForceTargetAppShutdown closes this process.
                // A failing HRESULT becomes an exception.
                Marshal.ThrowExceptionForHR(RegisterApplicationRestart(hidden ? "--hidden" : "", 0));
                DeploymentResult result = await new PackageManager().AddPackageByAppInstallerFileAsync(manifest, AddPackageByAppInstallerOptions.ForceTargetAppShutdown, null);
                if (result.ExtendedErrorCode is { } installation) throw installation;
                status = new WindowsUpdateStatus("Aktualizacja zainstalowana.", null, null);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException) { Fail("Instalacja aktualizacji nie powiodła się.", exception.HResult); }
        }
    }

    /// <summary>
    /// Holds the checked URIs of the main package and its dependencies.
    /// </summary>
    internal sealed record WindowsUpdateSource(Uri Main, Uri[] Dependencies)
    {
        internal static async Task<WindowsUpdateSource> ReadAsync(Uri manifest, string name, string publisher, Version installed, CancellationToken ct)
        {
            using HttpClientHandler handler = new() { AllowAutoRedirect = false };
            using HttpClient client = new(handler) { MaxResponseContentBufferSize = 65536 };
            using Stream stream = manifest.IsFile ? File.OpenRead(manifest.LocalPath) : new MemoryStream(await client.GetByteArrayAsync(manifest, ct), false);
            // For downloads, the client's buffer limit already caps the size. This check also
            // covers a local file.
            if (stream.Length > 65536) throw new InvalidDataException("Manifest jest za duży.");
            using XmlReader xml = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 });
            XElement root = XDocument.Load(xml).Root!;
            if (root.Name.LocalName != "AppInstaller") throw new InvalidDataException("Niepoprawny manifest App Installer.");
            XNamespace ns = root.Name.Namespace;
            XElement? main = root.Element(ns + "MainPackage");
            if (main is null || (string?)main.Attribute("Name") != name || (string?)main.Attribute("Publisher") != publisher || (string?)main.Attribute("ProcessorArchitecture") != "x64" || !Version.TryParse((string?)main.Attribute("Version"), out Version? version) || version <= installed) throw new InvalidDataException("Pakiet nie odpowiada rodzinie lub wersji Dziennika.");
            // Resolving "." gives the folder that holds the manifest, which is the base for the
            // package URIs.
            Uri directory = new(manifest, ".");
            Uri uri(XElement element)
            {
                // Relative URIs are resolved against that folder and must stay inside it. They
                // must have no user info, query or fragment, and must end in .msix. For example,
                // "../other/app.msix" is rejected because it leaves the folder.
                if (!Uri.TryCreate(directory, (string?)element.Attribute("Uri"), out Uri? value) || value.UserInfo.Length != 0 || !directory.IsBaseOf(value) || value.Query.Length != 0 || value.Fragment.Length != 0 || !value.AbsolutePath.EndsWith(".msix", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pakiet spoza katalogu kanału.");
                return value;
            }
            // A manifest without Dependencies gives an empty array.
            XElement[] dependencies = root.Element(ns + "Dependencies")?.Elements(ns + "Package").ToArray() ?? [];
            // Each dependency must be the x64 runtime package with exactly this name and
            // publisher.
            if (dependencies.Any(d => (string?)d.Attribute("Name") != "Microsoft.WindowsAppRuntime.2" || (string?)d.Attribute("Publisher") != "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US" || (string?)d.Attribute("ProcessorArchitecture") != "x64")) throw new InvalidDataException("Nieznana zależność kanału.");
            // The main package URI is checked first, then the dependencies in document order.
            return new WindowsUpdateSource(uri(main), [.. dependencies.Select(uri)]);
        }
    }
}
