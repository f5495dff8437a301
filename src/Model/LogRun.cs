/*
 * Immutable description of one run of log activity: its sessions, file keys, start, last activity
 * and optional end, tools involved and entry, error and warning counts, plus derived duration,
 * display text and a test of whether a log entry belongs to the run.
 */
namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>One continuous period of PlantMon activity, for example everything after clicking Start.</summary>
public sealed record LogRun
{
    public required string Id { get; init; }

    public required IReadOnlyList<Session> Sessions { get; init; }
    public required IReadOnlyList<string> FileKeys { get; init; }
    public required DateTime Start { get; init; }
    public required DateTime LastActivity { get; init; }
    public DateTime? End { get; init; }
    public required IReadOnlyList<ToolRef> Tools { get; init; }
    public int EntryCount { get; init; }
    public int ErrorCount { get; init; }
    public int WarnCount { get; init; }
    public bool IsHostGrouped { get; init; }
    public bool IsActive { get; init; }

    /// <summary>
    /// Without an End, the span runs to LastActivity: Start 10:00:00 with LastActivity 10:05:00 and
    /// End null gives five minutes.
    /// </summary>
    public TimeSpan Duration => (End ?? LastActivity) - Start;

    public bool IsClean => ErrorCount == 0;

    /// <summary>
    /// In this custom format the "/" becomes the current culture's date separator.
    /// </summary>
    public string DisplayName => Start.ToString("dd/MM HH:mm:ss");

    public string ToolSummary => Tools.Count == 1 ? Tools[0].DisplayName : $"{Tools.Count} tools";

    public override string ToString() => $"{DisplayName} · {ToolSummary} · {EntryCount} entries";

    /// <summary>
    /// A null entry yields false; otherwise the entry's key from LogRunKey.For must match one of
    /// FileKeys, ignoring case.
    /// </summary>
    public bool Contains(LogEntry entry) => entry is not null && FileKeys.Contains(LogRunKey.For(entry), StringComparer.OrdinalIgnoreCase);
}
