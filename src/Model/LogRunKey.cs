using System.Globalization;

namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>Keys the stretch of one log file an entry was read from.</summary>
public static class LogRunKey
{
    /// <summary>
    /// The file path together with the file generation, so a truncated or rolled-over file gives
    /// a new key.
    /// </summary>
    public static string For(LogEntry entry) =>
        entry.File.FullPath + "#" + entry.FileGeneration.ToString(CultureInfo.InvariantCulture);
}
