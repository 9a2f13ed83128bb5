/*
 * Gathers Windows installation details and wiring. IsPackaged is computed once at type
 * initialization and decides whether ActivityAnimation lives in packaged local settings or in a
 * current-user registry key. NotifyInstallerReady signals a named event passed on the command
 * line. WindowSessionEnd subclasses a window to forward one message to a shutdown action.
 */
using System.Runtime.InteropServices;
using Windows.Storage;
using Microsoft.Windows.AppLifecycle;

namespace RalveFen.DziennikPokladowy.Windows;

internal static class WindowsInstallation
{
    internal const string ProductName = "RalveFen: Dziennik pokładowy";
    const string SettingsKey = @"Software\RalveFen\DziennikPokladowy";
    const int InsufficientBuffer = 122;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern int GetCurrentPackageFullName(ref uint length, IntPtr name);

    static bool HasPackageIdentity()
    {
        uint length = 0;
        // With a zero length, the call reports an insufficient buffer only when a package name
        // exists; any other result counts as unpackaged.
        return GetCurrentPackageFullName(ref length, 0) == InsufficientBuffer;
    }

    internal static bool IsPackaged { get; } = HasPackageIdentity();

    internal static bool ActivityAnimation
    {
        get
        {
            if (IsPackaged)
            {
                // A missing or non-bool value means enabled; only a stored false disables the
                // animation.
                return !ApplicationData.Current.LocalSettings.Values.TryGetValue(
                    "ActivityAnimation", out object? value) ||
                    value is not bool enabled || enabled;
            }
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SettingsKey);
            // A missing key, a missing value or a non-int value means enabled; only a DWORD 0
            // disables it.
            return key?.GetValue("ActivityAnimation") is not int disabled || disabled is not 0;
        }
        set
        {
            if (IsPackaged)
            {
                ApplicationData.Current.LocalSettings.Values["ActivityAnimation"] = value;
                return;
            }
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SettingsKey);
            // Stored as a DWORD 1 or 0 so the getter reads it back as an int.
            key.SetValue("ActivityAnimation", value ? 1 : 0,
                Microsoft.Win32.RegistryValueKind.DWord);
        }
    }

    internal static void NotifyInstallerReady()
    {
        // Only the first matching argument is used.
        string? value = Environment.GetCommandLineArgs()
            .FirstOrDefault(arg => arg.StartsWith("--setup-ready=", StringComparison.Ordinal));
        if (value is null) return;
        string name = value["--setup-ready=".Length..];
        // The name must carry the expected prefix followed by a GUID in 32-hex-digit "N" form;
        // anything else is ignored.
        if (!name.StartsWith("Local\\RalveFenDziennikReady-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(name["Local\\RalveFenDziennikReady-".Length..], "N", out _)) return;
        // A missing event is ignored; an existing one is set and its handle disposed.
        if (EventWaitHandle.TryOpenExisting(name, out EventWaitHandle? ready))
            using (ready) ready.Set();
    }
}

sealed class WindowSessionEnd : IDisposable
{
    private delegate nint WindowCallback(
        nint hwnd,
        uint message,
        nuint wParam,
        nint lParam,
        nuint id,
        nuint data);

    [DllImport("comctl32")]
    static extern bool SetWindowSubclass(
        nint hwnd,
        WindowCallback callback,
        nuint id,
        nuint data);

    [DllImport("comctl32")]
    static extern bool RemoveWindowSubclass(
        nint hwnd,
        WindowCallback callback,
        nuint id);

    [DllImport("comctl32")]
    static extern nint DefSubclassProc(nint hwnd, uint message, nuint wParam, nint lParam);

    readonly nint window;
    /// <summary>
    /// Kept in a field so the delegate stays alive while native code holds it, and the same
    /// instance is passed to RemoveWindowSubclass.
    /// </summary>
    readonly WindowCallback callback;
    readonly Action shutdown;

    internal WindowSessionEnd(nint window, Action shutdown)
    {
        this.window = window;
        this.shutdown = shutdown;
        callback = Handle;
        // Subclass id 2 must match the id Dispose passes when removing it.
        if (!SetWindowSubclass(window, callback, 2, 0))
            throw new InvalidOperationException("Nie udało się podłączyć obsługi zamykania sesji Windows.");
    }

    nint Handle(nint hwnd, uint message, nuint wParam, nint lParam, nuint id, nuint data)
    {
        switch (message)
        {
            // Answered with 1 without default processing.
            case 0x0011: return 1;
            case 0x0016:
                // The shutdown action runs only when wParam is nonzero; the message returns 0
                // either way.
                if (wParam != 0) shutdown();
                return 0;
            default: return DefSubclassProc(hwnd, message, wParam, lParam);
        }
    }

    public void Dispose() => RemoveWindowSubclass(window, callback, 2);
}
