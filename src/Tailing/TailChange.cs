namespace FenroNor.PlantToolsLogWatcher.Core.Tailing;

/// <summary>
/// The kind of difference observed between two successive polls of a log file.
/// </summary>
public enum TailChange
{
    /// <summary>Nothing changed since the previous poll.</summary>
    None,

    /// <summary>First time this family's current file is being read (or after a rollover).</summary>
    Opened,

    /// <summary>The file grew; new bytes were read from the saved offset.</summary>
    Grown,

    /// <summary>The file shrank (or was re-written from the start); reading restarted at byte 0.</summary>
    Truncated,

    /// <summary>The file was deleted or renamed (log4net rollover); prior state was discarded.</summary>
    Rotated,

    /// <summary>The file vanished and is not currently available.</summary>
    Unavailable,

    /// <summary>The file could not be read (locked, permission denied, I/O error).</summary>
    Error,
}
