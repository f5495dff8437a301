namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// Severity levels used by the log4net "[level]" prefix in PlantTools log lines.
/// Unknown covers lines with no recognizable level (typically continuation lines).
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Unknown is the default value, so an entry whose level is never set reads as Unknown.
    /// </summary>
    Unknown,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}

/// <summary>
/// Why a new log "session" began, as seen by the tailer.
/// </summary>
public enum SessionBoundary
{
    /// <summary>The first "CLASS=BaseInitialize: Start" in a fresh generation file: a real restart.</summary>
    BaseInitialize,

    /// <summary>A log-generation rollover (the "_N" suffix changed): a real restart.</summary>
    FileGeneration,

    /// <summary>The file's header was re-stamped after a long gap (downtime / sleep).</summary>
    TimeGap,

    /// <summary>No PlantTools marker — another logger wrote to a *.log we watch.</summary>
    LogFile,

    /// <summary>The tool moved on to another file of its queue.</summary>
    Queued,
}
