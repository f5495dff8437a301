namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// One record — an entry whose first physical line starts with the timestamp
/// token — together with any physical continuation lines attached to it.
/// </summary>
public sealed record LogEntry
{
    public required DateTime Timestamp { get; init; }
    public required LogLevel Level { get; init; }
    public required ToolRef? Tool { get; init; }

    public required string Component { get; init; }
    public required string Logger { get; init; }
    public required string Method { get; init; }
    public required string Thread { get; init; }
    public required string Message { get; init; }

    public string? Continuation { get; init; }
    public int ContinuationLineCount { get; init; }

    public required LogFileRef File { get; init; }
    public required long ByteOffset { get; init; }
    public required int LineNumber { get; init; }
    public int FileGeneration { get; init; }
    public bool IsOpen { get; init; }

    /// <summary>Compact location — the last dot-segment of <see cref="Logger"/> and
    /// <see cref="Method"/>, e.g. "DataContainer ▸ ValidateIsDirty".</summary>
    public string ShortLocation
    {
        get
        {
            var i = Logger.LastIndexOf('.');
            // A trailing dot or a dotless Logger falls back to the whole name, so "A.B." yields
            // "A.B." rather than an empty class.
            var cls = i >= 0 && i < Logger.Length - 1 ? Logger[(i + 1)..] : Logger;
            return cls + " ▸ " + Method;
        }
    }

    /// <summary>
    /// Both null and empty count as no continuation, so callers need not test both.
    /// </summary>
    public bool HasContinuation => !string.IsNullOrEmpty(Continuation);

    /// <summary>
    /// The format shows time of day only, so entries from different days look alike here.
    /// </summary>
    public override string ToString() =>
        $"{Timestamp:HH:mm:ss,fff} {Level} {Component} {Message}";
}
