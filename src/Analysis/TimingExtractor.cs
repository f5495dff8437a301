using System.Text.RegularExpressions;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// Extracts timing information from PlantTools log entries.
///
/// PlantTools emits the bare trace lines below at WARN level:
/// <code>
///   STARTED: Create 3d Plant : 21-06-2015 ... start
///   ENDED:   Create 3d Plant : 21-06-2015 ... end
///   STARTED: Reading Contractor Data ... start
///   ENDED:   Reading Contractor Data ... end
/// </code>
///
/// The trace lines may carry a varying number of leading spaces, so positions within the
/// message are not stable — the whole trace is therefore located with a regex rather than
/// fixed indices.
/// </summary>
public static class TimingExtractor
{
    // Tolerates leading whitespace and an optional trailing "... start/end" marker; the detail
    // part is optional so a bare "STARTED: X" / "ENDED: X" counts too. The marker stays out of
    // the operation name, so "X ... start" and "X ... end" pair.
    private static readonly Regex TraceRegex = new(
        @"^\s*(?<kind>STARTED|ENDED):\s*(?<op>[^:]+?)(?:\s*\.\.\.\s*(?:start|end))?\s*(?::\s*(?<detail>.*?))?\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);

    /// <summary>Operations of one tool that begin within this gap of the previous one belong to the same run.</summary>
    public static readonly TimeSpan DefaultRunGap = TimeSpan.FromMinutes(5);

    /// <summary>True if <paramref name="entry"/> is a START/END trace line.</summary>
    public static bool IsTimingTrace(LogEntry entry)
        => entry.Level == LogLevel.Warn && TraceRegex.IsMatch(entry.Message);

    /// <summary>Parses a log message, or returns false if it is not a trace.</summary>
    public static bool TryParseTrace(string message, out bool isStart, out string operation, out string? detail)
    {
        isStart = false;
        operation = string.Empty;
        detail = null;

        var m = TraceRegex.Match(message);
        if (!m.Success) return false;

        isStart = string.Equals(m.Groups["kind"].Value, "STARTED", StringComparison.Ordinal);
        operation = m.Groups["op"].Value.Trim();

        if (m.Groups["detail"].Success)
        {
            var d = m.Groups["detail"].Value.Trim();
            // Markers like "... start" are trace decoration rather than real detail, so a detail
            // ending in one is dropped and the caller gets null.
            if (d.Length > 0 && !d.EndsWith("... start", StringComparison.Ordinal)
                             && !d.EndsWith("... end", StringComparison.Ordinal))
            {
                detail = d;
            }
        }

        // A line such as "STARTED: : x" matches the regex but yields an empty operation name, and
        // it is rejected here.
        return operation.Length > 0;
    }

    /// <summary>
    /// Pairs START/END traces, per tool, in document order. Unmatched traces (ENDED with no
    /// STARTED, or STARTED with no ENDED) are recorded as instantaneous / still-open respectively.
    /// </summary>
    public static IReadOnlyList<OperationTiming> ExtractOperations(IEnumerable<LogEntry> entries)
    {
        if (entries == null) throw new ArgumentNullException(nameof(entries));

        var result = new List<OperationTiming>();

        foreach (var toolGroup in entries.Where(IsTimingTrace).GroupBy(e => e.Tool.DisplayName, StringComparer.Ordinal))
        {
            // Stack per operation name to handle nesting (e.g. "Total Time" enclosing "Create 3d Plant").
            var open = new Dictionary<string, Stack<(LogEntry Entry, string? Detail)>>(StringComparer.Ordinal);

            // Timestamps can tie within a tool, so line number breaks the tie and keeps STARTED
            // ahead of its ENDED.
            foreach (var e in toolGroup.OrderBy(e => e.Timestamp).ThenBy(e => e.LineNumber))
            {
                if (!TryParseTrace(e.Message, out var isStart, out var op, out var detail)) continue;

                if (isStart)
                {
                    if (!open.TryGetValue(op, out var stack)) { stack = new(); open[op] = stack; }
                    stack.Push((e, detail));
                    continue;
                }

                // An ENDED pairs with the most recent open STARTED of the same name, so nested
                // repeats close innermost first.
                if (open.TryGetValue(op, out var s) && s.Count > 0)
                {
                    var (startEntry, startDetail) = s.Pop();
                    result.Add(new OperationTiming
                    {
                        Tool = e.Tool,
                        Operation = op,
                        Start = startEntry.Timestamp,
                        End = e.Timestamp,
                        Detail = startDetail ?? detail,
                        StartEntry = startEntry,
                        EndEntry = e
                    });
                }
                else
                {
                    // ENDED with no matching STARTED: record as an instantaneous marker.
                    result.Add(new OperationTiming
                    {
                        Tool = e.Tool,
                        Operation = op,
                        Start = e.Timestamp,
                        End = e.Timestamp,
                        Detail = detail,
                        EndEntry = e
                    });
                }
            }

            // STARTED with no ENDED: the operation is either still in progress or was interrupted.
            foreach (var (op, s) in open)
            {
                // Every STARTED left on a stack after the whole group has been read gets an
                // open-ended timing with a null End.
                while (s.Count > 0)
                {
                    var (start, detail) = s.Pop();
                    result.Add(new OperationTiming
                    {
                        Tool = start.Tool,
                        Operation = op,
                        Start = start.Timestamp,
                        End = null,
                        Detail = detail,
                        StartEntry = start
                    });
                }
            }
        }

        // Operations are sorted by start time across all tools; pairing per tool does not preserve
        // this order.
        return result.OrderBy(o => o.Start).ToList();
    }

    /// <summary>
    /// Groups operations into runs. Operations of the same tool that begin within
    /// <paramref name="runGap"/> of the previous one are considered part of the same run.
    /// </summary>
    public static IReadOnlyList<TimingRun> BuildRuns(IEnumerable<LogEntry> entries, TimeSpan? runGap = null)
    {
        var ops = ExtractOperations(entries);
        var gap = runGap ?? DefaultRunGap;
        var runs = new List<TimingRun>();

        foreach (var group in ops.GroupBy(o => o.Tool.DisplayName, StringComparer.Ordinal))
        {
            var current = new List<OperationTiming>();
            DateTime? lastEnd = null;

            foreach (var op in group.OrderBy(o => o.Start))
            {
                // The gap is measured from the latest end seen so far, not from the previous
                // start. Example: with a 5-minute gap, an op ending 10:00 followed by one starting
                // 10:06 begins a new run.
                if (current.Count > 0 && lastEnd is not null && (op.Start - lastEnd.Value) > gap)
                {
                    runs.Add(MakeRun(current));
                    current = new();
                }
                current.Add(op);
                // An open operation counts as ending at its start, so it cannot stretch the run
                // forward.
                var opEnd = op.End ?? op.Start;
                // lastEnd only moves forward, so a short op inside a long one cannot shrink the
                // run's reach.
                if (lastEnd is null || opEnd > lastEnd.Value) lastEnd = opEnd;
            }

            if (current.Count > 0) runs.Add(MakeRun(current));
        }

        // Runs are returned newest first, across all tools.
        return runs.OrderByDescending(r => r.Start).ToList();
    }

    private static TimingRun MakeRun(List<OperationTiming> operations)
    {
        var start = operations.Min(o => o.Start);
        // An open operation counts as ending at its start here too, matching how run gaps are
        // computed.
        var end = operations.Max(o => o.End ?? o.Start);
        return new TimingRun
        {
            Tool = operations[0].Tool,
            Start = start,
            End = end,
            Operations = operations.OrderByDescending(o => o.Duration ?? TimeSpan.Zero).ToList(),
            Slowest = operations.Where(o => o.Duration is not null).OrderByDescending(o => o.Duration!.Value).FirstOrDefault()
        };
    }
}
