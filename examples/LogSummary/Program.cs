// Summarises a PlantTools log folder: families, environment, sessions, runs, recurring errors
// and timings; with a second argument it also writes a support bundle there.
using FenroNor.PlantToolsLogWatcher.Core.Analysis;
using FenroNor.PlantToolsLogWatcher.Core.Sources;

var folder = args.Length > 0 ? args[0] : LogDirectory.DefaultPath;
using var source = new DirectoryLogSource(folder);
var entries = source.ReadAll();

Console.WriteLine($"Log folder: {source.Location}");
foreach (var family in source.Families)
{
    Console.WriteLine($"{family.Tool.DisplayName}: {string.Join(", ", family.Files.Select(f => Path.GetFileName(f.FullPath)))}");
}

var report = EnvironmentExtractor.Extract(entries, source.Families.Sum(f => f.FileCount), source.NonUtf8Files);
var markdown = EnvironmentExtractor.ToMarkdown(report);
Console.WriteLine();
Console.WriteLine(markdown);

var sessions = SessionBuilder.Build(entries);
Console.WriteLine("## Sessions");
foreach (var session in sessions)
{
    Console.WriteLine($"{session.Tool.DisplayName} {session.Start:yyyy-MM-dd HH:mm:ss} to {session.End?.ToString("HH:mm:ss") ?? "(no end)"}, {session.Boundary}, version {session.Version ?? "-"}, {session.EntryCount} entries, {session.ErrorCount} errors, {session.WarnCount} warnings");
}

Console.WriteLine();
Console.WriteLine("## Runs");
foreach (var run in RunGrouper.Group(sessions))
{
    Console.WriteLine($"{run} ({run.Duration:hh\\:mm\\:ss}, {run.ErrorCount} errors{(run.IsActive ? ", active" : "")})");
}

Console.WriteLine();
Console.WriteLine("## Recurring errors");
foreach (var group in ErrorGrouper.Group(entries))
{
    Console.WriteLine($"{group} {group.ExceptionType} ({group.First:HH:mm:ss} to {group.Last:HH:mm:ss})");
}

Console.WriteLine();
Console.WriteLine("## Timings");
foreach (var timing in TimingExtractor.BuildRuns(entries))
{
    Console.WriteLine($"{timing}: {timing.Operations.Count} operation(s), slowest {timing.Slowest?.ToString() ?? "-"}");
}

if (args.Length > 1)
{
    var bundle = SupportBundleWriter.Create(new SupportBundleRequest
    {
        SourceDirectory = folder,
        TargetZipPath = args[1],
        EnvironmentMarkdown = markdown,
    });
    Console.WriteLine();
    Console.WriteLine($"Bundle {bundle.ZipPath}: {bundle.LogFileCount} log(s), {bundle.ConfigFileCount} config(s), {bundle.Megabytes} MB");
    if (bundle.HasSkipped)
    {
        Console.WriteLine("Skipped: " + string.Join(", ", bundle.Skipped));
    }
}
