/*
 * Records for condensed environment data: the module versions found, the notable license events,
 * and a report that gathers both with paths, counts and file lists, so later steps need not
 * re-read raw lines.
 */
namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>Eine Modul-Version, mehrfachfrei zusammengefasst (dSet+/PID+/…).</summary>
public sealed record ModuleVersion
{
    public required ToolRef Tool { get; init; }
    public string? ModuleName { get; init; }
    public string? Version { get; init; }
    public string? ProductYear { get; init; }

    /// <summary>
    /// Adds a space and the version only when Version is not null: a DisplayName of "dSet+" with
    /// Version "2.1" gives "dSet+ 2.1", and with no version just "dSet+".
    /// </summary>
    public override string ToString() => Tool.DisplayName + (Version is null ? string.Empty : " " + Version);
}

/// <summary>Ein auffaelliger Lizenz-Vorgang (Fehlversuch, Warnung, Probezeit-Restlaufzeit).</summary>
public sealed record LicenseIncident
{
    public required DateTime Timestamp { get; init; }
    public required string Message { get; init; }
    public required LogLevel Level { get; init; }

    /// <summary>
    /// Keeps only the 24-hour time of day and drops the date, e.g. "14:05:09 " followed by the
    /// message.
    /// </summary>
    public override string ToString() => Timestamp.ToString("HH:mm:ss") + " " + Message;
}

/// <summary>
/// Verdichtete Umgebungsdaten eines Ausschnitts (z.B. eines Ticketpakets) – alles, was die
/// weiteren Module brauchen, ohne nochmals die Rohzeilen zu durchlaufen.
/// </summary>
public sealed record EnvironmentReport
{
    public required IReadOnlyList<ModuleVersion> Modules { get; init; }
    public string? AutoCadRelease { get; init; }
    public string? AutoCadProduct { get; init; }
    public string? AutoCadProfileKey { get; init; }
    public string? ProfilePath { get; init; }
    public string? Language { get; init; }
    public string? Runtime { get; init; }
    public string? UserName { get; init; }

    public int LicenseChecksOk { get; init; }
    public required IReadOnlyList<LicenseIncident> LicenseIncidents { get; init; }

    public required IReadOnlyList<string> ProjectPaths { get; init; }
    public required IReadOnlyList<string> CollaborationProjects { get; init; }

    public DateTime? FirstEntry { get; init; }
    public DateTime? LastEntry { get; init; }
    public int EntryCount { get; init; }
    public int ErrorCount { get; init; }
    public int WarnCount { get; init; }

    public int ToolCount { get; init; }
    public int FileCount { get; init; }
    public required IReadOnlyList<string> NonUtf8Files { get; init; }

    /// <summary>
    /// Each access builds a new instance. The required lists are empty arrays rather than null, the
    /// optional strings and dates stay null, and every count is zero.
    /// </summary>
    public static EnvironmentReport Empty => new()
    {
        Modules = Array.Empty<ModuleVersion>(),
        LicenseIncidents = Array.Empty<LicenseIncident>(),
        ProjectPaths = Array.Empty<string>(),
        CollaborationProjects = Array.Empty<string>(),
        NonUtf8Files = Array.Empty<string>()
    };
}
