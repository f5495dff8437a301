namespace FenroNor.PlantToolsLogWatcher.Core.Model;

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
