namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>One session of one tool, from its opening entry to its last activity.</summary>
public sealed record Session
{
    public required ToolRef Tool { get; init; }
    public required DateTime Start { get; init; }

    /// <summary>The time of the end line; null when the session has none.</summary>
    public DateTime? End { get; init; }
    public required DateTime LastActivity { get; init; }

    public string? Version { get; init; }
    public string? ModuleName { get; init; }
    public int EntryCount { get; init; }
    public int ErrorCount { get; init; }
    public int WarnCount { get; init; }

    /// <summary>Why the session began.</summary>
    public SessionBoundary Boundary { get; init; }

    /// <summary>The <see cref="LogRunKey"/> of the session's first entry.</summary>
    public required string FileKey { get; init; }

    /// <summary>Every <see cref="LogRunKey"/> the session spans, in order of first appearance.</summary>
    public required IReadOnlyList<string> FileKeys { get; init; }
    public LogEntry? FirstEntry { get; init; }
}
