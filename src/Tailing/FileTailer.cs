using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Parsing;

namespace FenroNor.PlantToolsLogWatcher.Core.Tailing;

/// <summary>
/// Reads one log file poll by poll: each <see cref="Read"/> hands out the entries added since the
/// last one. It follows its file, not its path, so a rollover loses no line and reads none twice.
/// No handle is held between reads, so the tools can write, roll over and delete their logs.
/// </summary>
public sealed class FileTailer : IDisposable
{
    /// <summary>How much of a file's start the encoding detection reads.</summary>
    private const int EncodingProbeBytes = 65_536;

    /// <summary>Where the file is now; a rotated file's tailer moves on with its renamed file.</summary>
    private string _path;
    private FileIdentity _identity;
    /// <summary>Null until the file is opened; its Position is the saved byte offset.</summary>
    private LogLineSplitter? _splitter;
    private int _generation;
    /// <summary>The newest entry, held back until the next header shows it complete.</summary>
    private PendingEntry? _pending;

    public FileTailer(LogFileRef file)
    {
        File = file ?? throw new ArgumentNullException(nameof(file));
        _path = file.FullPath;
    }

    /// <summary>The file read, with the encoding detected when it was last opened.</summary>
    public LogFileRef File { get; private set; }

    /// <summary>Finds a file by identity after a rollover renamed it; null when it is gone.</summary>
    public Func<FileIdentity, string?>? RotatedFileLocator { get; set; }

    /// <summary>
    /// Reads what was added since the last call. With <paramref name="flushPending"/> the newest
    /// entry is handed out too, marked open. A read error leaves the state as it was, so the next
    /// call tries again.
    /// </summary>
    public TailResult Read(bool flushPending)
    {
        try
        {
            var entries = new List<LogEntry>();
            var change = ReadChanges(entries);
            if (flushPending)
            {
                Complete(entries, isOpen: true);
            }
            return new TailResult(entries, change, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new TailResult(Array.Empty<LogEntry>(), TailChange.Error, ex);
        }
    }

    // All I/O of a branch comes before its first change of state.
    private TailChange ReadChanges(List<LogEntry> entries)
    {
        var identity = FileIdentity.FromPath(_path);
        var exists = System.IO.File.Exists(_path);

        if (_splitter is null)
        {
            if (!exists)
            {
                return TailChange.Unavailable;
            }
            var encoding = EncodingDetector.DetectFile(_path, EncodingProbeBytes);
            Open(encoding, identity, ReadFrom(_path, 0), entries);
            return TailChange.Opened;
        }

        if (exists && (_identity.IsEmpty || identity.SameFileAs(_identity)))
        {
            var length = new FileInfo(_path).Length;
            if (length < _splitter.Position)
            {
                // Rewritten from the start: a new generation, read from byte 0.
                var encoding = EncodingDetector.DetectFile(_path, EncodingProbeBytes);
                var bytes = ReadFrom(_path, 0);
                Complete(entries, isOpen: false);
                _generation++;
                Open(encoding, identity, bytes, entries);
                return TailChange.Truncated;
            }
            if (length == _splitter.Position)
            {
                return TailChange.None;
            }
            Push(ReadFrom(_path, _splitter.Position), entries);
            return TailChange.Grown;
        }

        // The path holds another file, or none: the rest of the own file is read where it went.
        var located = RotatedFileLocator?.Invoke(_identity);
        if (located is null && (!exists || !File.IsActive))
        {
            return TailChange.Unavailable;
        }
        if (located is not null)
        {
            Push(ReadFrom(located, _splitter.Position), entries);
        }
        Complete(entries, isOpen: false);
        if (File.IsActive)
        {
            // The live name now holds the next generation, opened on the next call.
            _splitter = null;
            _generation++;
        }
        else
        {
            _path = located!;
        }
        return TailChange.Rotated;
    }

    private void Open(System.Text.Encoding encoding, FileIdentity identity, byte[] bytes, List<LogEntry> entries)
    {
        File = File with { DetectedEncoding = encoding };
        _identity = identity;
        _splitter = new LogLineSplitter(encoding);
        Push(bytes, entries);
    }

    private static byte[] ReadFrom(string path, long offset)
    {
        using var stream = LogFileAccess.OpenRead(path);
        stream.Seek(offset, SeekOrigin.Begin);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private void Push(byte[] bytes, List<LogEntry> entries)
    {
        foreach (var line in _splitter!.Push(bytes, bytes.Length))
        {
            Take(line, entries);
        }
    }

    // A header starts a new entry and completes the one before; other lines continue the newest
    // entry, and lines before a file's first header belong to none.
    private void Take(LogLine line, List<LogEntry> entries)
    {
        if (LogLineParser.TryParseHeader(line.Text, out var header))
        {
            if (_pending is not null)
            {
                entries.Add(ToEntry(_pending, isOpen: false));
            }
            _pending = new PendingEntry(header, line, _generation);
        }
        else
        {
            _pending?.Continuation.Add(line.Text);
        }
    }

    /// <summary>Hands out the held-back entry, after the partial last line is taken.</summary>
    private void Complete(List<LogEntry> entries, bool isOpen)
    {
        var partial = _splitter?.FlushPartial();
        if (partial is not null)
        {
            Take(partial, entries);
        }
        if (_pending is not null)
        {
            entries.Add(ToEntry(_pending, isOpen));
            _pending = null;
        }
    }

    private LogEntry ToEntry(PendingEntry pending, bool isOpen)
    {
        var header = pending.Header;
        // The component is the logger up to its first dot, e.g. "auxalia" for "auxalia.Licensing.Client".
        var dot = header.Logger.IndexOf('.');
        return new LogEntry
        {
            Timestamp = header.Timestamp,
            Level = header.Level,
            Tool = File.Tool,
            Component = dot >= 0 ? header.Logger[..dot] : header.Logger,
            Logger = header.Logger,
            Method = header.Method,
            Thread = header.Thread,
            Message = header.Message,
            Continuation = pending.Continuation.Count > 0 ? string.Join("\n", pending.Continuation) : null,
            ContinuationLineCount = pending.Continuation.Count,
            File = File,
            ByteOffset = pending.Line.Offset,
            LineNumber = pending.Line.LineNumber,
            FileGeneration = pending.Generation,
            IsOpen = isOpen,
        };
    }

    /// <summary>Holds no handle between reads, so there is nothing to release.</summary>
    public void Dispose()
    {
    }

    private sealed record PendingEntry(LogHeader Header, LogLine Line, int Generation)
    {
        public List<string> Continuation { get; } = new();
    }
}
