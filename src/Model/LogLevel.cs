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
