/*
 * Scans a sequence of log entries once to fill an environment report, then renders a report as
 * Markdown. Extract materialises the entries and walks them in order, running the static regexes
 * on each message. Per-tool name and version go into a dictionary, single-value fields keep their
 * first match, and licence results and path occurrences are counted. After the loop the counters
 * are sorted and combined with aggregates over the whole list. ToMarkdown reads only the finished
 * report, so it works on any report, including the empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// Builds the environment section of the report from the log entries.
///
/// * Name and version are the last <c>Name:</c> and <c>Version:</c> lines seen per tool,
/// * the AutoCAD release and profile key come from the first registry path <c>\AutoCAD\R..\profile:id</c>,
/// * profile path, language, runtime and user name are each taken from their first occurrence,
/// * the log period runs from the earliest to the latest entry.
///
/// A path is split at the fixed subfolder <c>ACPlantTools</c>: the part before it is the project folder.
/// If that part contains <c>CollaborationCache</c>, the rest after it names a collaboration project instead.
/// </summary>
public static class EnvironmentExtractor
{
    /// <summary>
    /// Anchored at the start of the message, so Name: &lt;X&gt; yields X but text with Name:
    /// further in does not match; empty brackets yield an empty string, not null.
    /// </summary>
    private static readonly Regex NameRegex = new(
        "^Name:\\s*<(?<value>[^>]*)>",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex VersionRegex = new(
        "^Version:\\s*<(?<value>[^>]*)>",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Needs the release folder directly followed by a key with a colon and hex digits, e.g.
    /// \AutoCAD\R25.0\ABC-1:7F gives release R25.0 and key ABC-1:7F.
    /// </summary>
    private static readonly Regex AcadRegistryRegex = new(
        @"\\AutoCAD\\(?<release>R\d+\.\d+)\\(?<profile>[A-Za-z0-9\-]+:[0-9A-Fa-f]+)",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lazy, so the capture ends at the first profile.aws after the drive letter; IgnoreCase also
    /// finds PROFILE.AWS.
    /// </summary>
    private static readonly Regex ProfileAwsRegex = new(
        @"(?<path>[A-Za-z]:\\[^<>\r\n]*?profile\.aws)",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex LanguageRegex = new(
        "^Set language\\s*<(?<value>[^>]*)>",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts forms such as .Net 8, .NET 8.0 or .Net  8.0 with extra spaces; the version part is
    /// one number with at most one dotted part.
    /// </summary>
    private static readonly Regex RuntimeRegex = new(
        @"HttpClient with (?<value>\.Net\s*\d+(?:\.\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Case-sensitive and unanchored; a message containing it counts once, however often the text
    /// repeats.
    /// </summary>
    private static readonly Regex LicenseOkRegex = new(
        @"response status code:\s*200",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Greedy up to the closing bracket, so spaces inside the path are kept; only drive-letter
    /// paths match.
    /// </summary>
    private static readonly Regex AngledPathRegex = new(
        @"<(?<path>[A-Za-z]:\\[^<>\r\n]+)>",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ParenPathRegex = new(
        @"\((?<path>[A-Za-z]:\\[^()\r\n]+)\)",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A trailing backslash is required after the user folder, so a path that ends at C:\Users\name
    /// yields nothing.
    /// </summary>
    private static readonly Regex UserNameRegex = new(
        @"[A-Za-z]:\\Users\\(?<user>[^\\/:*?""<>|\r\n]+)\\",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only a year at the very end of the name counts, e.g. ToolP3D2025 gives 2025, while
    /// ToolP3D2025a gives null.
    /// </summary>
    private static readonly Regex ProductYearRegex = new(
        @"P3D(?<year>\d{4})$",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Backslashes on both sides make only whole folder names match, so a folder such as
    /// MyACPlantTools is ignored.
    /// </summary>
    private const string PlantToolsMarker = @"\ACPlantTools\";
    private const string CollaborationMarker = @"\CollaborationCache\";

    public static EnvironmentReport Extract(
        IEnumerable<LogEntry> entries,
        int fileCount = 0,
        IEnumerable<string>? nonUtf8Files = null)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Materialised once because the list is enumerated again for the minimum, maximum and
        // counts below.
        var list = entries.ToList();

        if (list.Count == 0)
        {
            // Only FileCount is carried over; every other field comes from the empty report.
            return EnvironmentReport.Empty with { FileCount = fileCount };
        }

        string? release = null;
        string? profileKey = null;
        string? profilePath = null;
        string? language = null;
        string? runtime = null;
        string? userName = null;
        var licenseOk = 0;
        var incidents = new List<LicenseIncident>();
        var projectPaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var collaboration = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Keyed ordinally by DisplayName, the same key ToolCount uses, so there is one module per
        // distinct tool.
        var moduleAccumulator = new Dictionary<string, (ToolRef Tool, string? Name, string? Version)>(
            StringComparer.Ordinal);

        foreach (LogEntry entry in list)
        {
            string key = entry.Tool.DisplayName;
            if (!moduleAccumulator.TryGetValue(key, out (ToolRef Tool, string? Name, string? Version) module))
            {
                // Every tool seen gets an entry, even without any Name or Version line; those
                // fields then stay null.
                module = (entry.Tool, null, null);
            }

            Match match = NameRegex.Match(entry.Message);

            if (match.Success)
            {
                module = module with { Name = match.Groups["value"].Value };
            }

            match = VersionRegex.Match(entry.Message);

            if (match.Success)
            {
                module = module with { Version = match.Groups["value"].Value };
            }

            // The tuple is a value copy, so the updated name and version are lost unless written
            // back.
            moduleAccumulator[key] = module;

            // Short-circuiting skips the regex once a release is found; match is reassigned only
            // when the regex runs.
            if (release is null
                && (match = AcadRegistryRegex.Match(entry.Message)).Success)
            {
                release = match.Groups["release"].Value;
                profileKey = match.Groups["profile"].Value;
            }

            if (profilePath is null
                && (match = ProfileAwsRegex.Match(entry.Message)).Success)
            {
                profilePath = match.Groups["path"].Value;
            }

            if (language is null
                && (match = LanguageRegex.Match(entry.Message)).Success)
            {
                language = match.Groups["value"].Value;
            }

            if (runtime is null
                && (match = RuntimeRegex.Match(entry.Message)).Success)
            {
                // Replaces each pair of spaces once, so .Net  8.0 becomes .Net 8.0.
                runtime = match.Groups["value"].Value.Replace("  ", " ");
            }

            if (LicenseOkRegex.IsMatch(entry.Message))
            {
                licenseOk++;
            }

            // Independent of the HTTP 200 count, so one entry can add to both.
            if (IsLicenseIncident(entry))
            {
                incidents.Add(new LicenseIncident
                {
                    Timestamp = entry.Timestamp,
                    Message = entry.Message,
                    Level = entry.Level
                });
            }

            if (userName is null
                && (match = UserNameRegex.Match(entry.Message)).Success)
            {
                userName = match.Groups["user"].Value;
            }

            // Runs for every entry, including ones that already matched the fields above.
            CollectPaths(entry.Message, projectPaths, collaboration);
        }

        // Modules are keyed ordinally but sorted ignoring case; the path lists are ordered by
        // occurrence count, and the stable sort keeps dictionary order for ties.
        return new EnvironmentReport
        {
            Modules = moduleAccumulator.Values
                .Select(m => new ModuleVersion
                {
                    Tool = m.Tool,
                    ModuleName = m.Name,
                    Version = m.Version,
                    ProductYear = m.Name is null ? null : ExtractProductYear(m.Name)
                })
                .OrderBy(m => m.Tool.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            AutoCadRelease = release,
            AutoCadProduct = DescribeProduct(release),
            AutoCadProfileKey = profileKey,
            ProfilePath = profilePath,
            Language = language,
            Runtime = runtime,
            UserName = userName,
            LicenseChecksOk = licenseOk,
            LicenseIncidents = incidents.OrderBy(i => i.Timestamp).ToList(),
            ProjectPaths = projectPaths
                .OrderByDescending(p => p.Value)
                .Select(p => p.Key)
                .ToList(),
            CollaborationProjects = collaboration
                .OrderByDescending(p => p.Value)
                .Select(p => p.Key)
                .ToList(),
            FirstEntry = list.Min(e => e.Timestamp),
            LastEntry = list.Max(e => e.Timestamp),
            EntryCount = list.Count,
            ErrorCount = list.Count(e => e.Level >= LogLevel.Error),
            WarnCount = list.Count(e => e.Level == LogLevel.Warn),
            ToolCount = list.Select(e => e.Tool.DisplayName).Distinct(StringComparer.Ordinal).Count(),
            FileCount = fileCount,
            NonUtf8Files = nonUtf8Files?.ToList() ?? new List<string>()
        };
    }

    /// <summary>
    /// Maps the registry release number onto the product name. Unknown releases keep their number.
    /// </summary>
    public static string? DescribeProduct(string? release) =>
        release switch
        {
            null => null,
            "R26.0" => "AutoCAD Plant 3D 2027",
            "R25.1" => "AutoCAD Plant 3D 2026",
            "R25.0" => "AutoCAD Plant 3D 2025",
            "R24.3" => "AutoCAD Plant 3D 2024",
            "R24.2" => "AutoCAD Plant 3D 2023",
            "R24.1" => "AutoCAD Plant 3D 2022",
            "R24.0" => "AutoCAD Plant 3D 2021",
            _ => $"AutoCAD ({release})"
        };

    /// <summary>
    /// Returns null when the name does not end in the year pattern.
    /// </summary>
    public static string? ExtractProductYear(string moduleName)
    {
        Match match = ProductYearRegex.Match(moduleName);

        return match.Success ? match.Groups["year"].Value : null;
    }

    /// <summary>
    /// An entry is an incident when the component equals one of the two names exactly and its level
    /// is Error or above, or when the message contains ServerNotAvailable at any level.
    /// </summary>
    private static bool IsLicenseIncident(LogEntry entry)
    {
        if ((string.Equals(entry.Component, "Swp", StringComparison.Ordinal)
             || string.Equals(entry.Component, "auxalia", StringComparison.Ordinal))
            && entry.Level >= LogLevel.Error)
        {
            return true;
        }

        return entry.Message.Contains("ServerNotAvailable", StringComparison.Ordinal);
    }

    /// <summary>
    /// Collects the paths in angle brackets and parentheses and counts them as project folders or,
    /// below the collaboration folder, as collaboration projects.
    /// </summary>
    private static void CollectPaths(
        string message,
        Dictionary<string, int> projectPaths,
        Dictionary<string, int> collaboration)
    {
        // Every occurrence counts, so a path named twice in one message is counted twice.
        foreach (Match match in AngledPathRegex.Matches(message))
        {
            HandlePath(match.Groups["path"].Value, projectPaths, collaboration);
        }

        foreach (Match match in ParenPathRegex.Matches(message))
        {
            HandlePath(match.Groups["path"].Value, projectPaths, collaboration);
        }
    }

    private static void HandlePath(
        string path,
        Dictionary<string, int> projectPaths,
        Dictionary<string, int> collaboration)
    {
        int marker = path.IndexOf(PlantToolsMarker, StringComparison.OrdinalIgnoreCase);

        // -1 means no marker and 0 an empty project part; both are skipped.
        if (marker <= 0)
        {
            return;
        }

        string project = path[..marker];
        // Searched up to and including the marker's leading backslash, which also closes a cache
        // folder that the marker follows directly.
        int cacheMarker = path.IndexOf(CollaborationMarker, 0, marker + 1, StringComparison.OrdinalIgnoreCase);

        if (cacheMarker >= 0)
        {
            // For C:\U\CollaborationCache\Site1\ACPlantTools\f the name is Site1. When the cache
            // folder sits right before the marker, the start passes project.Length and is clamped,
            // giving an empty name.
            string name = project[Math.Min(cacheMarker + CollaborationMarker.Length, project.Length)..];

            if (name.Length > 0)
            {
                // The name keeps any subfolders between the cache folder and the marker, e.g.
                // Site1\Sub.
                collaboration[name] = collaboration.TryGetValue(name, out int count) ? count + 1 : 1;
            }

            // Paths below the cache folder never count as project folders, even when the name is
            // empty.
            return;
        }

        // The key is everything before the marker, compared ignoring case, so C:\P and c:\p share
        // one count.
        projectPaths[project] = projectPaths.TryGetValue(project, out int c) ? c + 1 : 1;
    }

    /// <summary>
    /// Renders the environment block as Markdown bullets followed by the evaluated period and counts.
    /// </summary>
    public static string ToMarkdown(EnvironmentReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();

        sb.AppendLine("## Environment");
        sb.AppendLine();

        // In reports from Extract the product is null only when the release is, so this line
        // appears exactly when a registry path was found.
        if (report.AutoCadProduct is not null)
        {
            sb.Append($"- **Product:** {report.AutoCadProduct}");

            if (report.AutoCadRelease is not null)
            {
                sb.Append($" ({report.AutoCadRelease}");

                if (report.AutoCadProfileKey is not null)
                {
                    sb.Append($" · {report.AutoCadProfileKey}");
                }

                sb.Append(')');
            }

            sb.AppendLine();
        }

        // Modules that have a name but no version are left out.
        foreach (ModuleVersion module in report.Modules.Where(m => m.Version is not null))
        {
            sb.Append($"- **{module.Tool.DisplayName}:** {module.Version}");

            if (module.ModuleName is not null)
            {
                sb.Append($" ({module.ModuleName})");
            }

            sb.AppendLine();
        }

        if (report.Language is not null)
        {
            sb.AppendLine($"- **Language:** {report.Language}");
        }

        if (report.Runtime is not null)
        {
            sb.AppendLine($"- **Runtime:** {report.Runtime}");
        }

        if (report.UserName is not null)
        {
            sb.AppendLine($"- **User:** {report.UserName}");
        }

        sb.Append($"- **Licence:** {report.LicenseChecksOk}x HTTP 200");

        if (report.LicenseIncidents.Count > 0)
        {
            // Index 0 is the earliest incident because Extract sorts incidents by timestamp.
            sb.Append($", {report.LicenseIncidents.Count} incident(s), first at {report.LicenseIncidents[0].Timestamp:HH:mm:ss}");
        }

        sb.AppendLine();

        // Only the three most frequent paths of each kind are listed.
        foreach (string path in report.ProjectPaths.Take(3))
        {
            sb.AppendLine($"- **Project:** {path}");
        }

        foreach (string path in report.CollaborationProjects.Take(3))
        {
            sb.AppendLine($"- **Collaboration project:** {path}");
        }

        sb.AppendLine();
        sb.Append($"Evaluated: {report.EntryCount:N0} entries from {report.FileCount} file(s), {report.ToolCount} tool(s)");

        if (report.FirstEntry is not null && report.LastEntry is not null)
        {
            // The start shows the date and the end only the time, so a period spanning several
            // days shows the start day alone.
            sb.Append($", {report.FirstEntry.Value:dd.MM.yyyy HH:mm:ss} to {report.LastEntry.Value:HH:mm:ss}");
        }

        // ErrorCount includes every level above Error as well.
        sb.Append($". Of those {report.ErrorCount} errors and {report.WarnCount} warnings.");
        sb.AppendLine();

        if (report.NonUtf8Files.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"Not read as UTF-8: {string.Join(", ", report.NonUtf8Files)}");
        }

        sb.AppendLine();
        sb.AppendLine("> Times are local to the machine that wrote the log, without a time zone.");

        return sb.ToString();
    }
}
