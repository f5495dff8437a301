using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>
/// A place PlantTools logs can come from: a live/local or UNC folder, or a plant
/// folder out of a collected ZIP.
/// </summary>
public interface ILogSource : IDisposable
{
    /// <summary>Short label for status/diagnostics (e.g. "Current local plant").</summary>
    string DisplayName { get; }

    /// <summary>Human-readable location of the source (folder path).</summary>
    string Location { get; }

    /// <summary>True if new lines can appear while the source is open (live diagnostics).</summary>
    bool IsLive { get; }

    /// <summary>Every family of log files found in the source.</summary>
    IReadOnlyList<LogFileFamily> Families { get; }

    /// <summary>Log files that do not fit any family.</summary>
    IReadOnlyList<string> ForeignFiles { get; }

    /// <summary>
    /// Log-file names that were excluded because their content did not appear to be UTF-8.
    /// Empty normally.
    /// </summary>
    IReadOnlyList<string> NonUtf8Files { get; }

    /// <summary>Reads every log entry currently known. CAUTION: loads everything into memory.</summary>
    IReadOnlyList<LogEntry> ReadAll();
}

/// <summary>Why a log file could not be reset for a fresh diagnostics run.</summary>
public enum LogResetSkipReason
{
    /// <summary>Another process holds the file — still open, mid-write, being swapped.</summary>
    InUse,

    /// <summary>Windows refused write access to the file.</summary>
    AccessDenied,

    /// <summary>Any other unexpected failure.</summary>
    Failed,
}
