/*
 * Repeats journal writes that fail because the disk or the SQLite database is full, waiting 2, 4,
 * 8, then 10 seconds between tries. Concurrent callers share one counter of retrying writers and
 * one disk-full flag, so the callback fires once when the first write hits a full disk. It fires
 * again with false only when no writer is still retrying and a write has succeeded.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using RalveFen.DziennikPokladowy.Telemetry;

namespace RalveFen.DziennikPokladowy.Local;

public sealed record GameTelemetryJournalResult(int AddedEvents, long PendingEvents);

internal sealed class GameJournalWriteRetry
{
	private const int NoSpaceLeft = 28;
	private readonly Lock gate = new();
	private readonly Action<bool>? reportDiskFull;
	private int waiting;
	private bool diskFull;

	public GameJournalWriteRetry(Action<bool>? reportFull = null) => reportDiskFull = reportFull;

	internal static bool IsFileSystemFull(IOException error) => OperatingSystem.IsWindows()
		? error.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027)
		: OperatingSystem.IsLinux() && error.HResult == NoSpaceLeft;

	private static bool IsFull(Exception error) => error is SqliteException { SqliteErrorCode: SQLitePCL.raw.SQLITE_FULL } || error is IOException io && IsFileSystemFull(io);

	internal Task RunAsync(Action write, CancellationToken ct) => RunAsync(() =>
	{
		write();
		return true;
	}, ct);

	internal async Task<T> RunAsync<T>(Func<T> write, CancellationToken ct, Func<bool>? stillValid = null)
	{
		var retrying = false;
		var succeeded = false;
		var seconds = 2;
		try
		{
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				// A retrying write gives up with `default` once the caller reports it is no longer
				// wanted.
				if (retrying && stillValid?.Invoke() == false) return default!;
				try
				{
					var value = write();
					succeeded = true;
					return value;
				}
				catch (Exception error) when (IsFull(error))
				{
					// Each call joins the waiting count only on its first failure, so the later
					// decrement matches it.
					if (!retrying)
						lock (gate)
						{
							retrying = true;
							waiting++;
							if (!diskFull)
							{
								diskFull = true;
								reportDiskFull?.Invoke(true);
							}
						}

					await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
					seconds = Math.Min(10, seconds * 2);
				}
			}
		}
		finally
		{
			lock (gate)
			{
				if (retrying) waiting--;
				// A retrier that is cancelled drops the count without clearing the flag, and the
				// next successful write of any caller clears it.
				if (waiting == 0 && diskFull && succeeded)
				{
					diskFull = false;
					reportDiskFull?.Invoke(false);
				}
			}
		}
	}
}
