namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>
/// Resets a log directory by deleting every supported log file in it, so the next run
/// starts from empty logs instead of accumulating runs forever.
/// </summary>
/// <remarks>
/// Only files whose names parse as supported logs are touched; anything else in the
/// directory is counted and left alone. A file some other process holds open is
/// skipped and reported rather than forced.
/// </remarks>
public static class LogFileCleaner
{
	/// <summary>
	/// Describes what <see cref="Reset"/> would do, without touching the filesystem.
	/// Drives the confirmation dialog so the user sees the exact count and size first.
	/// </summary>
	/// <exception cref="ArgumentException"><paramref name="directoryPath"/> is null, empty or white space.</exception>
	public static LogResetPreview Preview(string directoryPath)
	{
		if(string.IsNullOrWhiteSpace(directoryPath))
		{
			throw new ArgumentException("The path must not be empty.", nameof(directoryPath));
		}

		// Resolving first means the preview and the result both report the resolved directory, not
		// the raw argument.
		var dir = LogDirectory.ResolveDirectory(directoryPath);
		if(!Directory.Exists(dir))
		{
			// A missing directory is not an error: the preview is simply empty, so Reset deletes
			// nothing and returns an empty result.
			return new LogResetPreview(dir, Array.Empty<string>(), TotalBytes: 0, ForeignFileCount: 0);
		}

		var files = new List<string>();
		long bytes = 0;
		var foreign = 0;

		// Top level only; logs in subdirectories are neither counted nor deleted.
		foreach(var file in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
		{
			// Only files WE understand; everything else is counted and left alone.
			if(!LogFileNaming.IsSupportedLogFile(file))
			{
				foreign++;
				continue;
			}

			files.Add(file);

			try
			{
				bytes += new FileInfo(file).Length;
			}
			catch(IOException)
			{
				// Size is cosmetic for the preview; deletion does not need it.
			}
		}

		// Sorted case-insensitively by full path, so the dialog lists files in a stable order
		// whatever order the file system enumerates them in.
		return new LogResetPreview(
			dir,
			files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList(),
			bytes,
			foreign);
	}

	/// <summary>
	/// Deletes the supported log files in <paramref name="directoryPath"/>.
	/// </summary>
	/// <remarks>
	/// Files that cannot be removed - most commonly because a tool happens to have one
	/// open this instant - are skipped and reported, never deleted around. The count of
	/// successful deletions is the authoritative number to show afterwards.
	/// </remarks>
	/// <exception cref="ArgumentException"><paramref name="directoryPath"/> is null, empty or white space.</exception>
	public static LogResetResult Reset(string directoryPath)
	{
		// Re-resolve from a fresh preview rather than trusting a list cached in the
		// state object from when the dialog was opened - the directory may have been
		// picked up seconds ago and the tools are running.
		var preview = Preview(directoryPath);

		var deleted = new List<string>();
		var skipped = new List<LogResetSkip>();
		long freed = 0;

		foreach(var file in preview.Files)
		{
			// Read before the delete, because the length is gone afterwards; stays 0 if
			// unreadable, so BytesFreed can undercount.
			long size = 0;
			try
			{
				size = new FileInfo(file).Length;
			}
			catch(IOException)
			{
				// Size unknown; the delete is still attempted.
			}

			// Checked before deleting, because File.Delete on Windows can fail on a file held
			// open, and the result should say "in use" rather than report a generic failure.
			if(IsInUse(file))
			{
				skipped.Add(new LogResetSkip(file, LogResetSkipReason.InUse));
				continue;
			}

			try
			{
				File.Delete(file);
				deleted.Add(file);
				// Only counted after a successful delete, so BytesFreed never includes skipped
				// files.
				freed += size;
			}
			catch(UnauthorizedAccessException)
			{
				skipped.Add(new LogResetSkip(file, LogResetSkipReason.AccessDenied));
			}
			catch(IOException)
			{
				// The usual cause is a tool opening the log for a single-line append
				// in the window between IsInUse and File.Delete. Treated as in use.
				skipped.Add(new LogResetSkip(file, LogResetSkipReason.InUse));
			}
		}

		// Deleted plus Skipped always equals the number of files the fresh preview found.
		return new LogResetResult(preview.DirectoryPath, deleted, skipped, freed);
	}

	/// <summary>
	/// Whether some other process currently holds <paramref name="path"/> open.
	/// </summary>
	public static bool IsInUse(string path)
	{
		try
		{
			// Exclusive open: succeeds only if no other handle exists. The stream is closed
			// straight away so the handle never blocks the delete that follows.
			using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			return false;
		}
		catch(FileNotFoundException)
		{
			// A file that vanished since enumeration is not in use; File.Delete on a missing file
			// does not throw, so it is then counted as deleted.
			return false;
		}
		catch(IOException)
		{
			// Any other I/O failure, typically a sharing violation, is read as "held open by
			// another process".
			return true;
		}
		catch(UnauthorizedAccessException)
		{
			// File attributes forbid it. Letting File.Delete raise the real error gives
			// the user something actionable instead of a bogus "in use".
			return false;
		}
	}
}

/// <summary>
/// What a reset would delete. Computed before confirmation so the dialog can state the
/// exact count and size; deletion re-enumerates and does not trust this cached list.
/// </summary>
/// <param name="DirectoryPath">Resolved directory.</param>
/// <param name="Files">Supported log files found, ordered by path.</param>
/// <param name="TotalBytes">Combined size of <paramref name="Files"/>, best effort.</param>
/// <param name="ForeignFileCount">
/// Files present but not log files. Shown so the user knows we leave them alone.
/// </param>
public sealed record LogResetPreview(
	string DirectoryPath,
	IReadOnlyList<string> Files,
	long TotalBytes,
	int ForeignFileCount)
{
	/// <summary>Number of files that would be deleted.</summary>
	public int FileCount => Files.Count;

	/// <summary>True when there is nothing to delete.</summary>
	public bool IsEmpty => Files.Count == 0;

	/// <summary>Megabytes (1024 * 1024) for display.</summary>
	public double TotalMegabytes => Math.Round(TotalBytes / 1024d / 1024d, 2);
}

/// <summary>Outcome of <see cref="LogFileCleaner.Reset"/>.</summary>
/// <param name="DirectoryPath">The resolved directory that was reset.</param>
/// <param name="Deleted">Files actually removed. The authoritative success count.</param>
/// <param name="Skipped">Files left in place and why - normally a tool holding one open.</param>
/// <param name="BytesFreed">Bytes actually reclaimed.</param>
public sealed record LogResetResult(
	string DirectoryPath,
	IReadOnlyList<string> Deleted,
	IReadOnlyList<LogResetSkip> Skipped,
	long BytesFreed)
{
	/// <summary>Number of files actually removed.</summary>
	public int DeletedCount => Deleted.Count;

	/// <summary>Number of files left in place.</summary>
	public int SkippedCount => Skipped.Count;

	/// <summary>True when at least one file was removed.</summary>
	public bool AnythingDeleted => Deleted.Count > 0;

	/// <summary>Megabytes (1024 * 1024) reclaimed.</summary>
	public double MegabytesFreed => Math.Round(BytesFreed / 1024d / 1024d, 2);

	/// <summary>The skipped subset that were in use, for the "tools must be closed" nudge.</summary>
	public IReadOnlyList<LogResetSkip> InUse =>
		Skipped.Where(s => s.Reason == LogResetSkipReason.InUse).ToList();
}

/// <summary>A file a reset left in place and why.</summary>
/// <param name="Path">Full path of the skipped file.</param>
/// <param name="Reason">Why it was skipped.</param>
public sealed record LogResetSkip(string Path, LogResetSkipReason Reason);
