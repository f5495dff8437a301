/*
 * Presents a live log directory as an entry source. Refresh asks the directory for its file
 * families. Each ReadNew walks every file in those families through a tailer that is kept per
 * path, merges the new entries into one order, and collects truncations, rotations and errors.
 * Names of files detected as not UTF-8 build up across reads. ReadAll re-enumerates and restarts
 * every tailer; after Dispose, every public method that checks the flag throws.
 */
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Tailing;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>A live <c>%PROGRAMDATA%\FenroNor\PlantTools\Log</c> directory.</summary>
public sealed class DirectoryLogSource : ILogSource, IDisposable
{
    private readonly LogDirectory _directory;
    /// <summary>
    /// Keyed by full path, ignoring case, so each file keeps one tailer, and with it its read
    /// position, between ReadNew calls.
    /// </summary>
    private readonly Dictionary<string, FileTailer> _tailers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds file names, not paths, and only grows; Refresh does not clear it.
    /// </summary>
    private readonly List<string> _nonUtf8 = new();
    private List<LogFileFamily> _families = new();
    private bool _disposed;

    public DirectoryLogSource(string path)
    {
        _directory = new LogDirectory(path);
        Refresh();
    }

    public string DisplayName => "Live";
    public string Location => _directory.FullPath;
    public bool IsLive => true;
    public IReadOnlyList<LogFileFamily> Families => _families;
    public IReadOnlyList<string> NonUtf8Files => _nonUtf8;
    public IReadOnlyList<string> ForeignFiles => Array.Empty<string>();

    public LogDirectory Directory => _directory;

    public void Refresh()
    {
        ThrowIfDisposed();
        // Replaces the list, but tailers for files no longer listed stay in the dictionary until
        // DropTailers runs.
        _families = _directory.EnumerateFamilies().ToList();
    }

    public SourceReadResult ReadNew(bool flushPending)
    {
        ThrowIfDisposed();
        var entries = new List<LogEntry>();
        var changes = new List<FileChange>();

        foreach (LogFileFamily family in _families)
        {
            foreach (LogFileRef file in family.Files)
            {
                FileTailer tailer = GetTailer(family, file);
                TailResult result = tailer.Read(flushPending);
                entries.AddRange(result.Entries);
                // Only these three outcomes are reported; other change values are dropped.
                if (result.Change is TailChange.Truncated or TailChange.Rotated or TailChange.Error)
                {
                    changes.Add(new FileChange(file.FullPath, result.Change, result.Error));
                }
                // Compared by reference to the detector's UTF-8 without BOM instance, so any other
                // detected encoding counts as not UTF-8.
                if (tailer.File.DetectedEncoding is not null &&
                    !ReferenceEquals(tailer.File.DetectedEncoding, Parsing.EncodingDetector.Utf8NoBom) &&
                    !_nonUtf8.Contains(Path.GetFileName(file.FullPath), StringComparer.OrdinalIgnoreCase))
                {
                    _nonUtf8.Add(Path.GetFileName(file.FullPath));
                }
            }
        }

        var sorted = entries.OrderBy(e => e.Timestamp).ThenBy(e => e.File.FullPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.LineNumber).ToList();
        return new SourceReadResult(sorted, changes);
    }

    public IReadOnlyList<LogEntry> ReadAll()
    {
        // Re-enumerates first so files created since the last refresh are included. The tailers
        // start over, so every file is read from its start, not from the last ReadNew. Passing
        // true flushes any partial trailing line as an entry.
        Refresh();
        DropTailers();
        return ReadNew(flushPending: true).Entries;
    }

    private FileTailer GetTailer(LogFileFamily family, LogFileRef file)
    {
        if (_tailers.TryGetValue(file.FullPath, out var existing))
        {
            return existing;
        }
        var tailer = new FileTailer(file);
        // Lets the tailer find its file again, by identity, among the same tool's rotations after
        // the file is renamed.
        tailer.RotatedFileLocator = identity => _directory.FindByIdentity(family.Tool, identity);
        _tailers[file.FullPath] = tailer;
        return tailer;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(DirectoryLogSource));
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so tailers are disposed once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        DropTailers();
    }

    /// <summary>Disposes and forgets every tailer, so the next read opens each file afresh.</summary>
    private void DropTailers()
    {
        foreach (FileTailer tailer in _tailers.Values)
        {
            tailer.Dispose();
        }
        _tailers.Clear();
    }
}

/// <summary>What one <see cref="DirectoryLogSource.ReadNew"/> call produced.</summary>
public sealed record SourceReadResult(IReadOnlyList<LogEntry> Entries, IReadOnlyList<FileChange> Changes)
{
    public bool HasEntries => Entries.Count > 0;
    public bool HasChanges => Changes.Count > 0;
}

public sealed record FileChange(string FilePath, TailChange Change, Exception? Error);
