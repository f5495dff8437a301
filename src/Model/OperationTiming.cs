/*
 * Immutable timing records: OperationTiming holds one operation's start, optional end and the
 * entries that marked them, while TimingRun groups such operations for one tool between fixed
 * start and end times.
 */
namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>A measured operation between a fixed start marker and its matching end marker.</summary>
public sealed record OperationTiming
{
    public required ToolRef Tool { get; init; }
    public required string Operation { get; init; }
    public required DateTime Start { get; init; }
    public DateTime? End { get; init; }
    public string? Detail { get; init; }
    public LogEntry? StartEntry { get; init; }
    public LogEntry? EndEntry { get; init; }

    /// <summary>
    /// Null while End is missing, so open operations have no duration rather than a zero one.
    /// </summary>
    public TimeSpan? Duration => End is null ? null : End.Value - Start;
    public bool IsUnfinished => End is null;

    /// <summary>
    /// Open operations print "(offen)"; finished ones print seconds with one decimal, so 12.34 s
    /// becomes "12.3 s".
    /// </summary>
    public override string ToString() => $"{Operation} {(Duration is null ? "(offen)" : $"{Duration.Value.TotalSeconds:0.0} s")}";
}

/// <summary>Timing summary for one PlantDimensions or Checker run.</summary>
public sealed record TimingRun
{
    public required ToolRef Tool { get; init; }
    public required DateTime Start { get; init; }
    public required DateTime End { get; init; }
    public required IReadOnlyList<OperationTiming> Operations { get; init; }

    public TimeSpan Total => End - Start;
    /// <summary>
    /// Set by whoever builds the run; it is not derived from Operations here.
    /// </summary>
    public OperationTiming? Slowest { get; init; }

    public override string ToString() => $"{Tool.DisplayName} {Start:HH:mm:ss} - {End:HH:mm:ss}";
}
