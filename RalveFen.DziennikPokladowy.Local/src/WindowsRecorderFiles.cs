/*
 * Windows-only file helpers built on kernel32 calls and .NET access control: resolving the final
 * path behind a handle, reading a volume-plus-128-bit file ID, refusing paths through reparse
 * points, and making or checking a directory only its owner, SYSTEM and Administrators may use.
 * PrivateDirectory chains these steps: a reparse check, creation with a protected ACL, a second
 * reparse check, then RequirePrivate.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace RalveFen.DziennikPokladowy.Local;

[SupportedOSPlatform("windows")]
internal static class WindowsRecorderFiles
{
    /// <summary>
    /// FILE_READ_ATTRIBUTES is enough for the final-path query without read access to the contents.
    /// </summary>
    private const uint FileReadAttributes = 0x80;
    /// <summary>
    /// FILE_FLAG_BACKUP_SEMANTICS lets CreateFileW open directories as well as files.
    /// </summary>
    private const uint BackupSemantics = 0x02000000;
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int MaximumPath = 512;
    /// <summary>
    /// Class 18 is FileIdInfo: FILE_ID_INFO holds a 64-bit volume serial and a 128-bit file ID,
    /// split here into Low and High.
    /// </summary>
    private const int FileIdInfoClass = 18;

    private struct FileIdInfo
    {
        internal ulong Volume;
        internal ulong Low;
        internal ulong High;
    }

    /// <summary>
    /// Only this import has SetLastError, so FinalPath can read the Win32 error after an invalid
    /// handle.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string path,
        uint access,
        FileShare share,
        nint security,
        FileMode disposition,
        uint flags,
        nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(
        SafeFileHandle file,
        System.Text.StringBuilder path,
        int length,
        uint flags);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx")]
    private static extern bool GetFileInformationByHandleEx(
        SafeFileHandle file,
        int informationClass,
        out FileIdInfo info,
        int size);

    internal static string FinalPath(string path)
    {
        using SafeFileHandle file = CreateFile(
            path,
            FileReadAttributes,
            FileShare.ReadWrite | FileShare.Delete,
            0,
            FileMode.Open,
            BackupSemantics,
            0);
        if (file.IsInvalid)
        {
            // Not-found errors become the matching .NET exceptions; other errors keep the Win32
            // code as the inner exception.
            int error = Marshal.GetLastPInvokeError();
            if (error == ErrorFileNotFound)
                throw new FileNotFoundException();

            if (error == ErrorPathNotFound)
                throw new DirectoryNotFoundException();

            throw new IOException(
                "Nie udało się potwierdzić ścieżki gry.",
                new Win32Exception(error));
        }

        return FinalPath(file);
    }

    internal static string FinalPath(SafeFileHandle file)
    {
        System.Text.StringBuilder path = new(MaximumPath);
        uint length = GetFinalPathNameByHandle(
            file,
            path,
            path.Capacity,
            0);
        // A too-small buffer makes the call return the size including the terminating null: a
        // 600-character path returns 601, so a 602-character buffer is used and the retry returns
        // 600.
        if (length >= path.Capacity)
        {
            path = new System.Text.StringBuilder(checked((int)length + 1));
            length = GetFinalPathNameByHandle(file, path, path.Capacity, 0);
        }

        // Zero means failure; a length that is still too large means the path grew between the two
        // calls.
        if (length == 0 || length >= path.Capacity)
            throw new IOException("Nie udało się odczytać końcowej ścieżki gry.");

        string result = path.ToString();
        // UNC is tested first, else \\?\UNC\srv\share would become UNC\srv\share; here the
        // eight-character prefix becomes two backslashes, giving \\srv\share.
        if (result.StartsWith(
            @"\\?\UNC\",
            StringComparison.OrdinalIgnoreCase))
            return @"\\" + result[8..];

        if (result.StartsWith(@"\\?\", StringComparison.Ordinal))
            return result[4..];

        return result;
    }

    internal static GameLogFileIdentity? Identity(SafeFileHandle file)
    {
        // Failure yields null, not an exception.
        if (!GetFileInformationByHandleEx(
            file,
            FileIdInfoClass,
            out FileIdInfo info,
            Marshal.SizeOf<FileIdInfo>()))
            return null;

        return GameLogFileIdentity.Windows(
            info.Volume,
            info.Low,
            info.High);
    }

    internal static void RejectReparsePoints(string path)
    {
        // Walks up to the root, where GetDirectoryName returns null: C:\a\b checks C:\a\b, then
        // C:\a, then C:\.
        for (
            string? current = Path.GetFullPath(path);
            current != null;
            current = Path.GetDirectoryName(current))
        {
            // Missing components are skipped, so paths not yet created pass; any existing link,
            // junction or other reparse point throws.
            try
            {
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException(
                        "Ścieżka danych Dziennika zawiera punkt ponownej analizy.");
            }
            catch (Exception error) when (
                error is FileNotFoundException
                    || error is DirectoryNotFoundException)
            {
            }
        }
    }

    internal static DirectoryInfo PrivateDirectory(string path)
    {
        // Checked before creation so the directory is not made through a link, and again
        // afterwards on the resolved full name.
        RejectReparsePoints(path);

        DirectoryInfo directory = new(path);
        // An existing directory is not altered but must still pass RequirePrivate.
        if (!directory.Exists)
        {
            using WindowsIdentity current = WindowsIdentity.GetCurrent();
            if (current.User == null)
                throw new IOException("Nie można ustalić właściciela katalogu.");

            // The parent's inherited entries are dropped; only the current user gets full control,
            // inherited by subfolders and files.
            DirectorySecurity security = new();
            security.SetAccessRuleProtection(
                isProtected: true,
                preserveInheritance: false);
            security.SetOwner(current.User);
            security.AddAccessRule(new FileSystemAccessRule(
                current.User,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit
                    | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            directory.Create(security);
        }

        RejectReparsePoints(directory.FullName);
        RequirePrivate(directory.GetAccessControl());
        return directory;
    }

    internal static void RequirePrivate(FileSystemSecurity acl)
    {
        using WindowsIdentity current = WindowsIdentity.GetCurrent();
        // The owner must be the current user or the Administrators group.
        if (current.User == null
            || acl.GetOwner(typeof(SecurityIdentifier))
                is not SecurityIdentifier owner
            || (!owner.Equals(current.User)
                && !owner.IsWellKnown(
                    WellKnownSidType.BuiltinAdministratorsSid)))
            throw new IOException("Nieprawidłowy właściciel danych Dziennika.");

        // Parsed because a null DACL grants everyone access yet shows no rules to the loop below.
        RawSecurityDescriptor descriptor = new(
            acl.GetSecurityDescriptorBinaryForm(),
            0);
        if (descriptor.DiscretionaryAcl == null)
            throw new IOException("Brak listy kontroli dostępu Dziennika.");

        foreach (FileSystemAccessRule rule in acl.GetAccessRules(
            includeExplicit: true,
            includeInherited: true,
            targetType: typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow)
                continue;

            SecurityIdentifier identity =
                (SecurityIdentifier)rule.IdentityReference;
            // Deny rules are skipped; allowed grantees are the current user, SYSTEM,
            // Administrators, and inherit-only CREATOR OWNER, which affects only children; any
            // other allow rule, inherited ones included, throws.
            if (identity.Equals(current.User)
                || identity.IsWellKnown(
                    WellKnownSidType.LocalSystemSid)
                || identity.IsWellKnown(
                    WellKnownSidType.BuiltinAdministratorsSid)
                || (identity.IsWellKnown(
                        WellKnownSidType.CreatorOwnerSid)
                    && rule.PropagationFlags
                        .HasFlag(PropagationFlags.InheritOnly)))
                continue;

            throw new IOException(
                "Dane Dziennika są dostępne dla innego użytkownika.");
        }
    }
}
