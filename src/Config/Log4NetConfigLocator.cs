using FenroNor.PlantToolsLogWatcher.Core.Sources;

namespace FenroNor.PlantToolsLogWatcher.Core.Config;

/// <summary>
/// Finds the log4net configurations of the tools: they sit in the PlantTools folder that holds the
/// log folder, one subfolder per tool.
/// </summary>
public static class Log4NetConfigLocator
{
    /// <summary>
    /// Every file below the tool folders, at any depth, whose name contains "log4net" and ends in
    /// ".config", ignoring case, ordered by path. The log folder is left out; a missing PlantTools
    /// folder, or one that cannot be read, gives none.
    /// </summary>
    public static IReadOnlyList<Log4NetConfigFile> FindAll()
    {
        var logFolder = LogDirectory.DefaultPath;
        var root = Path.GetDirectoryName(logFolder);
        if (root is null || !Directory.Exists(root))
        {
            return Array.Empty<Log4NetConfigFile>();
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            IgnoreInaccessible = true,
        };
        var found = new List<Log4NetConfigFile>();
        try
        {
            foreach (var toolFolder in Directory.EnumerateDirectories(root))
            {
                if (string.Equals(toolFolder, logFolder, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (var file in Directory.EnumerateFiles(toolFolder, "*log4net*.config", options))
                {
                    found.Add(new Log4NetConfigFile { ToolName = Path.GetFileName(toolFolder), FilePath = file });
                }
            }
        }
        catch (IOException)
        {
            return Array.Empty<Log4NetConfigFile>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<Log4NetConfigFile>();
        }

        return found.OrderBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>One log4net configuration and the tool folder it was found in.</summary>
public sealed record Log4NetConfigFile
{
    public required string ToolName { get; init; }
    public required string FilePath { get; init; }
}
