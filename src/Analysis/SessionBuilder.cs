using System.Text.RegularExpressions;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

public static class SessionBuilder
{
    // [Base Initialize] - <tool> ...start
    private static readonly Regex StartRegex = new(
        @"^\[Base Initialize\]\s*-\s*(?<tool>.+?)\s*\.\.\.\s*start\s*$",
        RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    // [Base Initialize] - <tool> ...end
    private static readonly Regex EndRegex = new(
        @"^\[Base Initialize\]\s*-\s*(?<tool>.+?)\s*\.\.\.\s*end\s*$",
        RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    // Name: <module name>
    private static readonly Regex NameRegex = new(
        @"^Name:\s*<(?<value>[^>]*)>",
        RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    // Version: <version>
    private static readonly Regex VersionRegex = new(
        @"^Version:\s*<(?<value>[^>]*)>",
        RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    /// <summary>
    /// Default maximum gap between consecutive entries of the same tool before the
    /// session is considered dead (an abnormal end, e.g. a power loss with no ...end).
    /// </summary>
    public static readonly TimeSpan DefaultGap = TimeSpan.FromMinutes(10);

    public static bool IsSessionStart(LogEntry entry) => StartRegex.IsMatch(entry.Message);

    public static bool IsSessionEnd(LogEntry entry) => EndRegex.IsMatch(entry.Message);

    /// <summary>
    /// Reconstructs sessions per tool by walking the tool's entries log run by log run.
    /// A start line opens a new session; otherwise a change of file or file generation,
    /// or a time gap wider than the maximum gap, ends the current session. Every session
    /// records the file keys it spans and how it was opened. Sessions are returned
    /// newest first.
    /// </summary>
    public static IReadOnlyList<Session> Build(IEnumerable<LogEntry> entries, TimeSpan? gap = null)
    {
        if (entries is null)
        {
            throw new ArgumentNullException(nameof(entries));
        }

        var maxGap = gap ?? DefaultGap;
        var sessions = new List<Session>();

        // Sessions are built per tool, from its entries ordered by log run.
        foreach (var byTool in entries.GroupBy(e => e.Tool.DisplayName, StringComparer.Ordinal))
        {
            // Entries are grouped by display name with case-sensitive comparison, so names
            // differing only in case form separate tools.
            sessions.AddRange(BuildForTool(OrderByFile(byTool), maxGap));
        }

        // Sessions from all tools are merged and ordered by start time, newest first, regardless
        // of tool.
        return sessions.OrderByDescending(s => s.Start).ToList();
    }

    // Log runs ordered by their earliest entry, then higher rotation index first, then
    // by key; entries within a run by line number and timestamp.
    private static List<LogEntry> OrderByFile(IEnumerable<LogEntry> byTool) =>
        byTool.GroupBy(e => LogRunKey.For(e), StringComparer.OrdinalIgnoreCase)
            .Select(file => new
            {
                Start = file.Min(e => e.Timestamp),
                Rotation = file.Max(e => e.File.RotationIndex),
                Key = file.Key,
                Entries = file.OrderBy(e => e.LineNumber).ThenBy(e => e.Timestamp).ToList(),
            })
            .OrderBy(file => file.Start)
            .ThenByDescending(file => file.Rotation)
            .ThenBy(file => file.Key, StringComparer.OrdinalIgnoreCase)
            .SelectMany(file => file.Entries)
            .ToList();

    private static IEnumerable<Session> BuildForTool(List<LogEntry> ordered, TimeSpan maxGap)
    {
        var sessions = new List<Session>();
        Builder? current = null;
        DateTime? lastTime = null;
        string? lastFile = null;
        // Seeded from the first entry so the first generation comparison is consistent; fileChange
        // is still false until a file has been seen.
        int lastGeneration = ordered.Count > 0 ? ordered[0].FileGeneration : 0;

        foreach (var e in ordered)
        {
            var isStart = IsSessionStart(e);

            // The entry comes from another file, or from a new generation of the
            // same file.
            var fileChange = lastFile is not null &&
                (!string.Equals(lastFile, e.File.FullPath, StringComparison.OrdinalIgnoreCase) ||
                 e.FileGeneration != lastGeneration);

            // A session opened at a log file's start and still without an end runs
            // on in the next file.
            var existingContinuesInNextFile = fileChange && !isStart
                && current is not null && current.ContinuesAcrossRoll;

            // Boundary preceding this entry: a file change, or a gap wider than
            // max-gap since the previous entry.
            SessionBoundary? boundary = null;
            // A start line always opens its own session, so boundaries are only worked out for
            // other entries, and never for the first entry of a tool.
            if (!isStart && current is not null && !existingContinuesInNextFile)
            {
                if (fileChange)
                {
                    // A new generation of the same path is a roll-over; a different path means the
                    // tool moved on to another queued file.
                    boundary = string.Equals(lastFile, e.File.FullPath, StringComparison.OrdinalIgnoreCase)
                        ? SessionBoundary.FileGeneration
                        : SessionBoundary.Queued;
                }
                else if (lastTime.HasValue && e.Timestamp - lastTime.Value > maxGap)
                {
                    boundary = SessionBoundary.TimeGap;
                }
            }

            // A new session opens at a start line, at a boundary, or at the first entry.
            if (isStart || boundary is not null || current is null)
            {
                if (current is not null)
                {
                    sessions.Add(current.ToSession());
                }
                // Without a start line or boundary the session opens because it is the tool's
                // first entry, so it is marked as opened by the log file.
                var boundaryKind = isStart
                    ? SessionBoundary.BaseInitialize
                    : boundary ?? SessionBoundary.LogFile;
                current = new Builder(e, boundaryKind);
            }

            current.Add(e);
            // An end line is counted as part of the session and marks its end, but does not close
            // it; later entries still join until a start, boundary or file change.
            if (IsSessionEnd(e))
            {
                current.MarkEnd(e.Timestamp);
            }
            lastTime = e.Timestamp;
            lastFile = e.File.FullPath;
            lastGeneration = e.FileGeneration;
        }

        // The last open session is emitted even without an end line; its End stays null.
        if (current is not null)
        {
            sessions.Add(current.ToSession());
        }

        return sessions;
    }

    private sealed class Builder
    {
        private readonly LogEntry _first;
        private readonly SessionBoundary _boundary;
        private readonly List<string> _fileKeys = new();
        private DateTime _lastActivity;
        private DateTime? _end;
        private string? _moduleName;
        private string? _version;
        private int _entries;
        private int _errors;
        private int _warns;

        public Builder(LogEntry first, SessionBoundary boundary)
        {
            _first = first;
            _boundary = boundary;
            _lastActivity = first.Timestamp;
        }

        /// <summary>
        /// Only a session opened by the first entry (no start line, no boundary) and not yet ended
        /// may carry over a file change; sessions opened by a start line, a gap or a roll-over are
        /// cut at the next file change.
        /// </summary>
        public bool ContinuesAcrossRoll => _boundary == SessionBoundary.LogFile && _end is null;

        public void Add(LogEntry entry)
        {
            _entries++;
            _lastActivity = entry.Timestamp;

            // Runs in read order, so a session spans its file references in order.
            var key = LogRunKey.For(entry);
            // A key is only recorded when it differs from the last one and was not seen before.
            // Returning to an earlier run does not add it twice, so the keys stay in order of
            // first appearance.
            if (_fileKeys.Count == 0 || !string.Equals(_fileKeys[^1], key, StringComparison.OrdinalIgnoreCase))
            {
                if (!_fileKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    _fileKeys.Add(key);
                }
            }

            // Fatal entries count as errors; levels other than Error, Fatal and Warn count only
            // toward the entry total.
            if (entry.Level is LogLevel.Error or LogLevel.Fatal)
            {
                _errors++;
            }
            else if (entry.Level == LogLevel.Warn)
            {
                _warns++;
            }

            // The first matching Name line and Version line win; later ones in the same session
            // are ignored.
            if (_moduleName is null)
            {
                var m = NameRegex.Match(entry.Message);
                if (m.Success)
                {
                    _moduleName = m.Groups["value"].Value;
                }
            }

            if (_version is null)
            {
                var m = VersionRegex.Match(entry.Message);
                if (m.Success)
                {
                    _version = m.Groups["value"].Value;
                }
            }
        }

        public void MarkEnd(DateTime end) => _end = end;

        public Session ToSession() =>
            new()
            {
                Tool = _first.Tool,
                Start = _first.Timestamp,
                End = _end,
                LastActivity = _lastActivity,
                Version = _version,
                ModuleName = _moduleName,
                EntryCount = _entries,
                ErrorCount = _errors,
                WarnCount = _warns,
                Boundary = _boundary,
                FileKey = LogRunKey.For(_first),
                FileKeys = _fileKeys.ToArray(),
                FirstEntry = _first,
            };
    }
}
