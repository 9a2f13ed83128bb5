/*
 * Builds a path-independent identity for a log file by querying Linux `statx`, either by path or
 * on an already-open descriptor, and keeping the device, inode and birth time. Windows identities
 * hold only the volume and file id. Both helpers return null or false when `statx` fails, reports
 * a needed field as missing, or the libc entry point cannot be found.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using RalveFen.DziennikPokladowy.Logs;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RalveFen.DziennikPokladowy.Local;

/// <summary>Identity of a log file, independent of its path.</summary>
/// <remarks>The first half comes from statx on Linux (device, inode, birth time); the rest holds the Windows volume and file id.</remarks>
public readonly record struct GameLogFileIdentity(
	uint DeviceMajor, uint DeviceMinor, ulong Inode, long BirthSeconds, uint BirthNanoseconds)
{
	/// <summary>
	/// Linux identities leave these at zero and Windows ones leave the positional fields at zero.
	/// Record equality compares every member, so identities built on different platforms never
	/// match.
	/// </summary>
	internal ulong WindowsVolume { get; init; }
	internal ulong WindowsFileLow { get; init; }
	internal ulong WindowsFileHigh { get; init; }
	internal static GameLogFileIdentity Windows(ulong volume, ulong low, ulong high) => new() { WindowsVolume = volume, WindowsFileLow = low, WindowsFileHigh = high };
}

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class LinuxLogFileIdentity
{
	/// <summary>
	/// The struct is a fixed 256-byte buffer for `statx` to fill, with only the fields this class
	/// reads mapped at their offsets.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 256)]
	private struct StatXFields
	{
		[FieldOffset(0)] internal uint Mask;
		[FieldOffset(20)] internal uint Owner;
		[FieldOffset(28)] internal ushort Mode;
		[FieldOffset(32)] internal ulong Inode;
		[FieldOffset(80)] internal long BirthSeconds;
		[FieldOffset(88)] internal uint BirthNanoseconds;
		[FieldOffset(136)] internal uint DeviceMajor;
		[FieldOffset(140)] internal uint DeviceMinor;
	}

	private const int CurrentDirectory = -100;
	private const int NoFollow = 0x100;
	private const int EmptyPath = 0x1000;
	private const uint Type = 0x1, Mode = 0x2, Owner = 0x8, Inode = 0x100, BirthTime = 0x800;
	private const ushort FileTypeMask = 0xF000, RegularFile = 0x8000;

	[DllImport("libc")]
	private static extern int statx(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, out StatXFields fields);

	[DllImport("libc")]
	private static extern uint geteuid();

	/// <summary>
	/// Relative paths resolve against the current directory, and symbolic links are followed
	/// because the flags are zero.
	/// </summary>
	internal static GameLogFileIdentity? Read(string path) => Read(CurrentDirectory, path, 0);

	/// <summary>
	/// The `EmptyPath` flag makes `statx` describe the open descriptor itself instead of resolving
	/// a path.
	/// </summary>
	internal static GameLogFileIdentity? Read(SafeFileHandle file) => Read(file.DangerousGetHandle().ToInt32(), "", EmptyPath);

	internal static bool IsRegularFile(string path)
	{
		// `statx` may omit fields it was asked for, so the type bits are trusted only when `Mask`
		// confirms they were filled.
		try { return statx(CurrentDirectory, path, 0, Type, out var fields) == 0 && (fields.Mask & Type) != 0 && (fields.Mode & FileTypeMask) == RegularFile; }
		catch (EntryPointNotFoundException) { return false; }
	}

	internal static bool IsPrivateOwnedDirectory(string path)
	{
		try
		{
			// `NoFollow` makes a symbolic link get examined itself. All three requested fields
			// must be reported, the mode must equal the exact value and the owner must be the
			// effective user.
			return statx(CurrentDirectory, path, NoFollow, Type | Mode | Owner, out var fields) == 0
				&& (fields.Mask & (Type | Mode | Owner)) == (Type | Mode | Owner)
				&& fields.Mode == 0x41C0
				&& fields.Owner == geteuid();
		}
		catch (EntryPointNotFoundException) { return false; }
	}

	private static GameLogFileIdentity? Read(int descriptor, string path, int flags)
	{
		try
		{
			// The inode is mandatory. Birth time is optional and becomes 0/0 when the filesystem
			// does not supply it.
			if (statx(descriptor, path, flags, Inode | BirthTime, out var fields) != 0 || (fields.Mask & Inode) == 0) return null;
			var hasBirth = (fields.Mask & BirthTime) != 0;
			return new GameLogFileIdentity(fields.DeviceMajor, fields.DeviceMinor, fields.Inode,
				hasBirth ? fields.BirthSeconds : 0, hasBirth ? fields.BirthNanoseconds : 0);
		}
		catch (EntryPointNotFoundException) { return null; }
	}
}

public sealed record GameLogJournalResult(int AddedEvents, long PendingEvents, long Offset, bool SourceReset)
{
	public bool HasMarketLayout { get; init; }
}
