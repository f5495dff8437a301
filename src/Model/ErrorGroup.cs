/*
 * Collapses recurring log entries into one group under a key, with its level, tools, source
 * location, a sample message, the count and time range of occurrences, and computed span and
 * single-occurrence flags.
 */
namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// A fingerprint bucket: every occurrence of a recurring log error, collapsed.
/// </summary>
public sealed record ErrorGroup
{
    public required string Key { get; init; }
    public required LogLevel Level { get; init; }
    public required IReadOnlyList<ToolRef> Tools { get; init; }

    public required string Component { get; init; }
    public required string Logger { get; init; }
    public required string Method { get; init; }
    public required string SampleMessage { get; init; }
    public string? ExceptionType { get; init; }

    public required int Count { get; init; }
    public required DateTime First { get; init; }
    public required DateTime Last { get; init; }
    /// <summary>
    /// Computed from Last minus First, so 10:00 to 10:05 gives five minutes.
    /// </summary>
    public TimeSpan Span => Last - First;
    /// <summary>
    /// Reads Count alone, not the length of Occurrences.
    /// </summary>
    public bool IsSingle => Count == 1;

    public required IReadOnlyList<LogEntry> Occurrences { get; init; }
    public required IReadOnlyList<int> Histogram { get; init; }

    public override string ToString() =>
        $"{Count}x {Level} {Component} {SampleMessage}";
}
