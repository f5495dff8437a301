using System.Globalization;
using System.IO.Compression;
using System.Text;

using FenroNor.PlantToolsLogWatcher.Core.Config;
using FenroNor.PlantToolsLogWatcher.Core.Parsing;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>
/// Zaps a customer's log directory into one ZIP. A lot of support work starts with
/// "please go to this folder and send me the files in there", which means a phone call,
/// a folder walk and usually a second email when the first attempt is missing a week.
///
/// This does not need any of that. One button, one file, and the person on the site does it
/// themselves. The Log Watcher reads the same ZIP back in, so there is no special folder and
/// nothing to teach anybody - dropping the ZIP is the whole manual.
///
/// It holds the log files only. Never project data and never a database.
/// </summary>
public static class SupportBundleWriter
{
    public const string ConfigFolder = "Configuration";

    public const string EnvironmentFileName = "Environment.md";

    public const string ReadMeFileName = "ReadMe.txt";

    /// <summary>Built for the file dialog.</summary>
    public static string SuggestFileName(DateTime timestamp, string? machineName = null)
    {
        var machine = Sanitize(machineName ?? Environment.MachineName);
        return "PlantToolsLogs_" + machine + "_" + timestamp.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture) + ".zip";
    }

    /// <summary>
    /// One log in use by someone right now must not throw away the other twenty-nine, and it must
    /// not end the whole thing either - so whatever cannot be read is named in the result.
    /// </summary>
    public static SupportBundleResult Create(SupportBundleRequest request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.SourceDirectory)) throw new ArgumentException("The source directory must not be empty.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.TargetZipPath)) throw new ArgumentException("The target path must not be empty.", nameof(request));

        // A single log file path is accepted too, so the folder is resolved before the existence
        // check.
        var source = LogDirectory.ResolveDirectory(request.SourceDirectory);

        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("The log directory was not found: " + source);

        var targetDir = Path.GetDirectoryName(Path.GetFullPath(request.TargetZipPath));
        if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);

        var skipped = new List<string>();
        var logFiles = 0;
        var configFiles = 0;

        // Written beside the target and renamed at the end, so a failed run never leaves a
        // half-written ZIP next to a good old one.
        var partial = request.TargetZipPath + ".tmp";

        try
        {
            // A leftover from an earlier failed run would otherwise be appended to rather than
            // replaced; FileMode.Create truncates, but removing it first keeps the rule explicit.
            if (File.Exists(partial)) File.Delete(partial);

            using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // Only the top level is read, and sorting ignores case so the entry order is the
                // same on every run for the same folder.
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.TopDirectoryOnly)
                    .Where(LogFileNaming.IsSupportedLogFile)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    // A locked or denied file is skipped and named in the result instead of ending
                    // the bundle.
                    if (TryAddFile(zip, file, Path.GetFileName(file))) logFiles++;
                    else skipped.Add(Path.GetFileName(file));
                }

                if (request.IncludeLog4NetConfigs)
                {
                    foreach (var config in Log4NetConfigLocator.FindAll())
                    {
                        // The tool name is put in front because several tools can ship a config
                        // with the same file name, and two entries with one name in a ZIP would
                        // collide on extraction.
                        var entryName = ConfigFolder + "/" + Sanitize(config.ToolName) + "_" + Path.GetFileName(config.FilePath);
                        if (TryAddFile(zip, config.FilePath, entryName)) configFiles++;
                        else skipped.Add(Path.GetFileName(config.FilePath));
                    }
                }

                if (!string.IsNullOrWhiteSpace(request.EnvironmentMarkdown))
                {
                    AddText(zip, EnvironmentFileName, request.EnvironmentMarkdown);
                }

                // The readme is written last because it reports the counts of what was actually
                // added.
                AddText(zip, ReadMeFileName, BuildReadMe(request, source, logFiles, configFiles));
            }

            // File.Move without overwrite throws when the target exists, so an older bundle at the
            // same path is removed first.
            if (File.Exists(request.TargetZipPath)) File.Delete(request.TargetZipPath);
            File.Move(partial, request.TargetZipPath);
        }
        finally
        {
            // Only reached with the temporary file still present when something above threw; a
            // delete that fails here is swallowed so it cannot hide the original exception.
            if (File.Exists(partial))
            {
                try { File.Delete(partial); } catch (IOException) { }
            }
        }

        // Reads the size from disk, so this runs only after the rename succeeded.
        return new SupportBundleResult(
            ZipPath: request.TargetZipPath,
            LogFileCount: logFiles,
            ConfigFileCount: configFiles,
            ZipBytes: new FileInfo(request.TargetZipPath).Length,
            Skipped: skipped);
    }

    /// <summary>
    /// Returns false on read or access failures only; any other exception ends the whole bundle.
    /// </summary>
    private static bool TryAddFile(ZipArchive archive, string path, string entryName)
    {
        try
        {
            using var file = LogFileAccess.OpenRead(path, 65536);
            // The entry is created after the source opens, so a file that cannot be opened leaves
            // no empty entry behind. A failure during the copy still leaves a partial entry.
            using var entryStream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
            file.CopyTo(entryStream);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void AddText(ZipArchive archive, string entryName, string content)
    {
        using var stream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        // No byte order mark, so the text starts with its first character in every reader.
        using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        writer.Write(content);
    }

    private static string BuildReadMe(SupportBundleRequest request, string source, int logCount, int configCount)
    {
        var sb = new StringBuilder();

        sb.AppendLine("PlantTools log bundle");
        sb.AppendLine("=====================");
        sb.AppendLine();
        sb.Append("Created   : ").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        sb.Append("Machine   : ").AppendLine(Environment.MachineName);
        sb.Append("User      : ").AppendLine(Environment.UserName);
        sb.Append("Source    : ").AppendLine(source);
        sb.Append("Log files : ").AppendLine(logCount.ToString(CultureInfo.InvariantCulture));

        // The line is left out when nothing was added, including when configs were requested but
        // none were found or all were skipped.
        if (configCount > 0)
        {
            sb.Append("Configs   : ").Append(configCount.ToString(CultureInfo.InvariantCulture))
              .Append(" log4net file(s) under ").Append(ConfigFolder).AppendLine("/");
        }

        if (!string.IsNullOrWhiteSpace(request.ToolVersion))
        {
            sb.Append("Written by: PlantTools Log Watcher ").AppendLine(request.ToolVersion);
        }

        if (!string.IsNullOrWhiteSpace(request.Note))
        {
            sb.AppendLine();
            sb.AppendLine("Note from the sender");
            sb.AppendLine("--------------------");
            // Trimmed so stray blank lines around the note do not widen the readme.
            sb.AppendLine(request.Note.Trim());
        }

        sb.AppendLine();
        sb.AppendLine("How to read this");
        sb.AppendLine("----------------");
        sb.AppendLine("Drop this ZIP onto the PlantTools Log Watcher window. It reads the bundle");
        sb.AppendLine("directly - no need to unpack anything.");
        sb.AppendLine();
        sb.AppendLine("Environment.md holds the module versions, the AutoCAD release, the language,");
        sb.AppendLine("the licence state and the project paths as they appear in these logs.");
        sb.AppendLine();
        sb.AppendLine("What is in here");
        sb.AppendLine("---------------");
        sb.AppendLine("Only PlantTools log files and log4net configurations. No project data, no");
        sb.AppendLine("drawings, no documents.");
        sb.AppendLine();
        sb.AppendLine("Please be aware that log files do contain project paths, project names and the");
        sb.AppendLine("Windows user name. Times are local to this machine and carry no time zone.");

        return sb.ToString();
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(value.Length);
        // Spaces are replaced as well as invalid characters, so "Plant Design" becomes
        // "Plant_Design".
        foreach (var c in value) sb.Append(Array.IndexOf(invalid, c) >= 0 || c == ' ' ? '_' : c);

        // Edge underscores are trimmed; a value made only of replaced characters, such as "  ",
        // would end up empty and becomes "unknown".
        var result = sb.ToString().Trim('_');
        return result.Length > 0 ? result : "unknown";
    }
}

/// <summary>
/// What to bundle.
/// </summary>
public sealed record SupportBundleRequest
{
    /// <summary>A log folder or the path to one log file.</summary>
    public required string SourceDirectory { get; init; }

    public required string TargetZipPath { get; init; }

    /// <summary>Adds the log4net configurations found on this machine under the configuration folder.</summary>
    public bool IncludeLog4NetConfigs { get; init; } = true;

    /// <summary>Written as the environment file when set. Already worked out by the caller.</summary>
    public string? EnvironmentMarkdown { get; init; }

    public string? Note { get; init; }

    public string? ToolVersion { get; init; }
}

/// <param name="Skipped">Files that were in the directory but could not be read, by name.</param>
public sealed record SupportBundleResult(
    string ZipPath,
    int LogFileCount,
    int ConfigFileCount,
    long ZipBytes,
    IReadOnlyList<string> Skipped)
{
    /// <summary>
    /// Binary megabytes rounded to two places, e.g. 1,572,864 bytes gives 1.5.
    /// </summary>
    public double Megabytes => Math.Round(ZipBytes / 1024d / 1024d, 2);

    public bool HasSkipped => Skipped.Count > 0;
}
