namespace FenroNor.PlantToolsLogWatcher.Core.Parsing;

/// <summary>Opens log files without getting in the way of the tools that write them.</summary>
public static class LogFileAccess
{
    /// <summary>
    /// Opens for reading and shares read, write and delete, so a log a tool is writing, or is
    /// about to roll over, can be read.
    /// </summary>
    public static FileStream OpenRead(string path, int bufferSize = 4096) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize);
}
