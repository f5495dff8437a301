using System.Globalization;
using System.Text;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Parsing;
using FenroNor.PlantToolsLogWatcher.Core.Tailing;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>The PlantTools Log directory the viewer watches.</summary>
public sealed class LogDirectory
{
    /// <summary>The directory every tool writes to.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "FenroNor", "PlantTools", "Log");

    /// <summary>The per-user log path under the application data folder, a junction to the default.</summary>
    public static string JunctionPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenroNor", "PlantTools", "Log");

    /// <summary>The directory's full path, with junctions resolved.</summary>
    public string FullPath { get; }

    public LogDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("The path must not be empty.", nameof(path));
        }
        FullPath = ResolveDirectory(path);
    }

    /// <summary>
    /// Full path with any directory junctions resolved (the per-user path is one); a file's path
    /// gives its folder.
    /// </summary>
    public static string ResolveDirectory(string path)
    {
        string full = Path.GetFullPath(path);
        try
        {
            // A log file's path resolves to the folder that holds it.
            if (File.Exists(full))
            {
                full = Path.GetDirectoryName(full)!;
            }
            var info = new DirectoryInfo(full);
            // At most eight hops, so a junction cycle cannot loop forever. A missing directory or
            // a plain directory stops at once.
            for (int hops = 0; hops < 8 && info.Exists && info.LinkTarget is not null; hops++)
            {
                FileSystemInfo? target = info.ResolveLinkTarget(returnFinalTarget: true);
                if (target is null)
                {
                    break;
                }
                full = Path.GetFullPath(target.FullName);
                info = new DirectoryInfo(full);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Trailing separators are trimmed so SameDirectory compares "C:\Log\" and "C:\Log" as
        // equal.
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>True when both paths denote the same directory after junction resolution.</summary>
    public static bool SameDirectory(string a, string b) =>
        string.Equals(ResolveDirectory(a), ResolveDirectory(b), StringComparison.OrdinalIgnoreCase);

    public bool Exists => Directory.Exists(FullPath);

    /// <summary>Enumerates the log files, grouped by tool. Files whose names do not parse as tool log names are skipped.</summary>
    public IReadOnlyList<LogFileFamily> EnumerateFamilies(bool readFirstTimestamps = true)
    {
        if (!Exists)
        {
            return Array.Empty<LogFileFamily>();
        }

        List<LogFileRef> files = new();
        // The trailing wildcard also matches rotated names such as "X_Log.txt.1". Names that do
        // not parse are dropped below.
        foreach (string path in Directory.EnumerateFiles(FullPath, "*_Log.txt*", SearchOption.TopDirectoryOnly))
        {
            if (LogFileNaming.TryParse(path, out ToolRef tool, out int rotation))
            {
                files.Add(new LogFileRef
                {
                    FullPath = path,
                    Tool = tool,
                    RotationIndex = rotation,
                    FirstTimestamp = readFirstTimestamps ? ReadFirstTimestamp(path) : null,
                });
            }
        }

        return BuildFamilies(files);
    }

    /// <summary>Applies tool-variant resolution and groups files into one family per tool.</summary>
    public static IReadOnlyList<LogFileFamily> BuildFamilies(IEnumerable<LogFileRef> files)
    {
        if (files is null)
        {
            throw new ArgumentNullException(nameof(files));
        }

        // Variant resolution runs before grouping, so files whose Tool is rewritten land in the
        // resolved tool's family.
        IReadOnlyList<LogFileRef> resolved = ToolVariantResolver.Apply(files);
        Dictionary<string, List<LogFileRef>> byFamily = new(StringComparer.OrdinalIgnoreCase);
        foreach (LogFileRef file in resolved)
        {
            string key = LogFileNaming.GetFamilyKey(file.Tool);
            if (!byFamily.TryGetValue(key, out List<LogFileRef>? bucket))
            {
                bucket = new List<LogFileRef>();
                byFamily[key] = bucket;
            }
            bucket.Add(file);
        }

        return byFamily
            .Select(pair => new LogFileFamily(pair.Key, pair.Value[0].Tool, OrderChronologically(pair.Value)))
            .OrderBy(f => f.Tool.Id, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Tool.IsStandaloneExe) // aggregates before standalone exes
            .ToList();
    }

    /// <summary>
    /// Oldest rotation first: <c>.txt.2</c>, <c>.txt.1</c>, <c>.txt</c>. Ordered by first timestamp,
    /// falling back to rotation index when a file is empty or unreadable.
    /// </summary>
    public static IReadOnlyList<LogFileRef> OrderChronologically(IEnumerable<LogFileRef> files)
    {
        if (files is null)
        {
            throw new ArgumentNullException(nameof(files));
        }
        // Files with a timestamp come first, oldest first. Files without one go last, and ties
        // fall back to the highest rotation index first, so ".2" precedes ".1" precedes the live
        // file.
        return files.OrderBy(f => f.FirstTimestamp is null ? 1 : 0)
            .ThenBy(f => f.FirstTimestamp ?? DateTime.MaxValue)
            .ThenByDescending(f => f.RotationIndex)
            .ToList();
    }

    /// <summary>The timestamp of the first complete entry in the file, or null.</summary>
    public static DateTime? ReadFirstTimestamp(string path, int maxProbeBytes = 65_536)
    {
        try
        {
            // Detection may probe up to 256 KiB, and the read buffer is capped at 32 KiB, whatever
            // the caller asks for.
            Encoding encoding = EncodingDetector.DetectFile(path, Math.Min(maxProbeBytes, 262_144));
            using FileStream stream = LogFileAccess.OpenRead(path);
            byte[] buffer = new byte[Math.Min(maxProbeBytes, 32_768)];
            LogLineSplitter splitter = new(encoding);
            int total = 0;
            int read;
            // Stops after reading at least maxProbeBytes. With 65,536 and a 32 KiB buffer that is
            // two reads, so a header starting later is not found.
            while (total < maxProbeBytes && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                foreach (LogLine line in splitter.Push(buffer, read))
                {
                    // Only a line that parses as an entry header counts. Continuation lines and a
                    // partial last line are skipped.
                    if (LogLineParser.TryParseHeader(line.Text, out LogHeader header))
                    {
                        return header.Timestamp;
                    }
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Finds, by file identity, a sibling of this directory's file. Used to recover a rotated file whose name
    /// changed: rotation shifts names, so a tail must follow the file, not the path.
    /// </summary>
    public string? FindByIdentity(ToolRef tool, FileIdentity identity)
    {
        if (tool is null || identity.IsEmpty || !Exists)
        {
            return null;
        }
        string family = LogFileNaming.GetFamilyKey(tool) + "_Log.txt";
        // Only rotations 1 to MaxRotationIndex are searched. The live file is not a candidate,
        // because a rotated file never becomes the live name again.
        for (int i = 1; i <= LogFileNaming.MaxRotationIndex; i++)
        {
            string candidate = Path.Combine(FullPath, family + "." + i.ToString(CultureInfo.InvariantCulture));
            if (File.Exists(candidate) && FileIdentity.FromPath(candidate).SameFileAs(identity))
            {
                return candidate;
            }
        }
        return null;
    }
}
