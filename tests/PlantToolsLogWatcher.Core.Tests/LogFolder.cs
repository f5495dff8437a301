using System.Globalization;
using System.Text;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;

namespace FenroNor.PlantToolsLogWatcher.Core.Tests;

/// <summary>A temporary log folder that a test writes PlantTools log lines into; deleted on dispose.</summary>
internal sealed class LogFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ptlw-").FullName;

    /// <summary>An entry header line of 2026-12-01 at <paramref name="time"/> (HH:mm:ss).</summary>
    public static string Line(string level, string time, string logger, string message, string method = "Run") =>
        $"[{level}][2026-12-01 {time},000][{logger}][{method}][1] {message}";

    /// <summary>2026-12-01 at <paramref name="time"/> (HH:mm:ss).</summary>
    public static DateTime At(string time) => DateTime.Parse("2026-12-01 " + time, CultureInfo.InvariantCulture);

    /// <summary>Every entry of the folder, read as a caller reads it.</summary>
    public IReadOnlyList<LogEntry> ReadAll()
    {
        using var source = new DirectoryLogSource(Path);
        return source.ReadAll();
    }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public string Write(string name, params string[] lines)
    {
        System.IO.File.WriteAllText(File(name), Join(lines));
        return File(name);
    }

    public void Append(string name, params string[] lines) => System.IO.File.AppendAllText(File(name), Join(lines));

    public void Dispose() => Directory.Delete(Path, recursive: true);

    private static string Join(string[] lines) => new StringBuilder().AppendJoin("\r\n", lines).Append("\r\n").ToString();
}
