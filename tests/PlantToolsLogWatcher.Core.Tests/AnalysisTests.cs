using FenroNor.PlantToolsLogWatcher.Core.Analysis;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using static FenroNor.PlantToolsLogWatcher.Core.Tests.LogFolder;

namespace FenroNor.PlantToolsLogWatcher.Core.Tests;

public class AnalysisTests
{
    private static string Start(string tool) => $"[Base Initialize] - {tool} ...start";

    private static string End(string tool) => $"[Base Initialize] - {tool} ...end";

    [Fact]
    public void Build_GivesEachSessionItsSpanVersionAndCounts()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt",
            Line("INFO", "10:00:00", "Iso.Base", Start("Iso")),
            Line("INFO", "10:00:01", "Iso.Base", "Name: <PlantToolsP3D2025>"),
            Line("INFO", "10:00:01", "Iso.Base", "Version: <3.2>"),
            Line("WARN", "10:00:02", "Iso.Base", "slow"),
            Line("ERROR", "10:00:03", "Iso.Base", "failed"),
            Line("INFO", "10:00:04", "Iso.Base", End("Iso")),
            Line("INFO", "10:05:00", "Iso.Base", Start("Iso")));

        var sessions = SessionBuilder.Build(folder.ReadAll());

        Assert.Equal(2, sessions.Count);
        var first = sessions[1];
        Assert.Equal((At("10:00:00"), At("10:00:04"), At("10:00:04"), SessionBoundary.BaseInitialize),
            (first.Start, first.End, first.LastActivity, first.Boundary));
        Assert.Equal(("3.2", "PlantToolsP3D2025", 6, 1, 1), (first.Version, first.ModuleName, first.EntryCount, first.ErrorCount, first.WarnCount));
        Assert.Equal((At("10:05:00"), (DateTime?)null), (sessions[0].Start, sessions[0].End));
    }

    [Fact]
    public void Build_CutsAtGapsFileChangesAndNewGenerations_ButCarriesAFileOpenedSessionOn()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt.1", Line("INFO", "09:00:00", "Iso.Base", Start("Iso")), Line("INFO", "09:01:00", "Iso.Base", "work"));
        folder.Write("Iso_Log.txt", Line("INFO", "09:02:00", "Iso.Base", "more"), Line("INFO", "09:30:00", "Iso.Base", "after a gap"));
        folder.Write("Pid_Log.txt.1", Line("INFO", "09:00:30", "Pid.Base", "no start line"));
        folder.Write("Pid_Log.txt", Line("INFO", "09:03:00", "Pid.Base", "continues"));
        using var source = new DirectoryLogSource(folder.Path);
        var entries = source.ReadAll().ToList();
        folder.Write("Iso_Log.txt", Line("INFO", "09:40:00", "Iso.Base", "rewritten"));
        entries.AddRange(source.ReadNew(flushPending: true).Entries);

        var sessions = SessionBuilder.Build(entries).Reverse().ToList();

        Assert.Equal(
            new[] { ("Iso", SessionBoundary.BaseInitialize), ("Pid", SessionBoundary.LogFile), ("Iso", SessionBoundary.Queued), ("Iso", SessionBoundary.TimeGap), ("Iso", SessionBoundary.FileGeneration) },
            sessions.Select(s => (s.Tool.Id, s.Boundary)));
        Assert.Equal(2, sessions[1].FileKeys.Count);
        Assert.Equal(2, sessions[1].EntryCount);
    }

    [Fact]
    public void NameAndVersion_FirstWinsInASession_LastWinsInTheEnvironmentReport()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt",
            Line("INFO", "10:00:00", "Iso.Base", "Name: <PlantToolsP3D2024>"),
            Line("INFO", "10:00:00", "Iso.Base", "Version: <3.1>"),
            Line("INFO", "10:00:01", "Iso.Base", "Name: <PlantToolsP3D2025>"),
            Line("INFO", "10:00:01", "Iso.Base", "Version: <3.2>"));
        var entries = folder.ReadAll();

        var session = Assert.Single(SessionBuilder.Build(entries));
        var module = Assert.Single(EnvironmentExtractor.Extract(entries).Modules);

        Assert.Equal(("PlantToolsP3D2024", "3.1"), (session.ModuleName, session.Version));
        Assert.Equal(("PlantToolsP3D2025", "3.2", "2025"), (module.ModuleName, module.Version, module.ProductYear));
    }

    [Fact]
    public void Group_LinksToolsStartedTogetherIntoOneRun()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt", Line("INFO", "10:00:00", "Iso.Base", Start("Iso")));
        folder.Write("Pid_Log.txt", Line("INFO", "10:00:30", "Pid.Base", Start("Pid")), Line("ERROR", "10:00:31", "Pid.Base", "failed"));
        var entries = folder.ReadAll();

        var run = Assert.Single(RunGrouper.Group(SessionBuilder.Build(entries)));

        Assert.Equal(new[] { "Iso", "Pid" }, run.Tools.Select(t => t.DisplayName));
        Assert.Equal((At("10:00:00"), (DateTime?)null, 3, 1), (run.Start, run.End, run.EntryCount, run.ErrorCount));
        Assert.True(run.IsHostGrouped && run.IsActive);
        Assert.All(entries, e => Assert.True(run.Contains(e)));
    }

    [Fact]
    public void Group_EndsARunOfRotatedFilesAtTheLastActivityOfASessionWithoutEndLine()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt.1", Line("INFO", "10:00:00", "Iso.Base", Start("Iso")), Line("INFO", "10:01:00", "Iso.Base", "work"));
        folder.Write("Pid_Log.txt.1", Line("INFO", "10:00:10", "Pid.Base", Start("Pid")), Line("INFO", "10:00:20", "Pid.Base", End("Pid")));

        var run = Assert.Single(RunGrouper.Group(SessionBuilder.Build(folder.ReadAll())));

        Assert.Equal(At("10:01:00"), run.End);
        Assert.False(run.IsActive);
    }

    [Fact]
    public void Group_SplitsRunsAtTheWindowAndAtASecondClusterOfOneFamily_AndKeepsStandaloneToolsApart()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt.1", Line("INFO", "10:00:00", "Iso.Base", Start("Iso")), Line("INFO", "10:00:10", "Iso.Base", End("Iso")));
        folder.Write("Pid_Log.txt", Line("INFO", "10:00:05", "Pid.Base", Start("Pid")));
        folder.Write("Iso_Exe_Log.txt", Line("INFO", "10:00:01", "Iso.Base", Start("Iso")));
        folder.Write("Iso_Log.txt", Line("INFO", "10:00:20", "Iso.Base", Start("Iso")));
        folder.Write("Gen_Log.txt", Line("INFO", "10:01:30", "Gen.Base", Start("Gen")));

        var runs = RunGrouper.Group(SessionBuilder.Build(folder.ReadAll())).Reverse();

        Assert.Equal(new[] { "2 tools", "Iso (standalone)", "Iso (hosted)", "Gen" }, runs.Select(r => r.ToolSummary));
        Assert.Equal(new[] { true, false, false, false }, runs.Select(r => r.IsHostGrouped));
    }

    [Fact]
    public void GroupErrors_CollapsesARecurringErrorWhoseMessagesDifferInNumbersAndPaths()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt",
            Line("ERROR", "10:00:00", "Iso.Db", "Save failed after 3 tries <C:\\a>", "Save"),
            "System.IO.IOException: disk full",
            Line("INFO", "10:00:30", "Iso.Db", "retrying"),
            Line("ERROR", "10:01:40", "Iso.Db", "Save failed after 12 tries <D:\\b>", "Save"),
            "System.IO.IOException: disk full",
            Line("ERROR", "10:02:00", "Iso.Db", "Load failed", "Load"));

        var groups = ErrorGrouper.Group(folder.ReadAll());

        Assert.Equal(new[] { 2, 1 }, groups.Select(g => g.Count));
        var save = groups[0];
        Assert.Equal(("System.IO.IOException", TimeSpan.FromSeconds(100), "Save failed after 3 tries <C:\\a>"), (save.ExceptionType, save.Span, save.SampleMessage));
        Assert.Equal((1, 1, 2), (save.Histogram[0], save.Histogram[ErrorGrouper.HistogramBuckets - 1], save.Histogram.Sum()));
    }

    [Fact]
    public void NormalizeMessageAndExtractExceptionType_KeepOnlyWhatNamesTheBug()
    {
        Assert.Equal("took # ms at <>", ErrorGrouper.NormalizeMessage("  took 1250 ms at <C:\\x\\1> "));
        Assert.Equal("Save failed for # in #", ErrorGrouper.NormalizeMessage("Save failed for 9b1deb4d-3b7d-4bad-9bdd-2b0d7b3dcb6d in 3"));
        Assert.Equal("System.TimeoutException", ErrorGrouper.ExtractExceptionType("Failed: see log: System.TimeoutException: late"));
        Assert.Equal("Plant.WrapperException", ErrorGrouper.ExtractExceptionType("Plant.WrapperException: outer\n ---> System.IO.IOException: inner"));
        Assert.Equal("TimeoutException", ErrorGrouper.ExtractExceptionType("TimeoutException"));
        Assert.Null(ErrorGrouper.ExtractExceptionType("System.IO.Path is a class"));
        Assert.Null(ErrorGrouper.ExtractExceptionType(null));
    }

    [Fact]
    public void Timings_PairTracesIntoOperations_AndRunsNameTheSlowest()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt",
            Line("WARN", "10:00:00", "Iso.Timing", "STARTED: Create 3d Plant : 21-06-2015 ... start"),
            Line("WARN", "10:00:01", "Iso.Timing", "STARTED: Reading Contractor Data ... start"),
            Line("WARN", "10:00:04", "Iso.Timing", "ENDED:   Reading Contractor Data ... end"),
            Line("WARN", "10:00:10", "Iso.Timing", "ENDED:   Create 3d Plant : 21-06-2015 ... end"));
        var entries = folder.ReadAll();

        var operations = TimingExtractor.ExtractOperations(entries);
        var run = Assert.Single(TimingExtractor.BuildRuns(entries));

        Assert.Equal(new[] { ("Create 3d Plant", (TimeSpan?)TimeSpan.FromSeconds(10)), ("Reading Contractor Data", TimeSpan.FromSeconds(3)) },
            operations.Select(o => (o.Operation, o.Duration)));
        Assert.Equal(("Create 3d Plant", TimeSpan.FromSeconds(10)), (run.Slowest!.Operation, run.Total));
    }

    [Fact]
    public void Timings_CloseNestedTracesInnermostFirst_AndKeepUnmatchedOnes()
    {
        Assert.True(TimingExtractor.TryParseTrace("STARTED: Reading Contractor Data ... start", out _, out var op, out var detail));
        Assert.Equal(("Reading Contractor Data", (string?)null), (op, detail));
        Assert.True(TimingExtractor.TryParseTrace("  ENDED: Create 3d Plant : 21-06-2015 ... end", out var isStart, out op, out detail));
        Assert.Equal((false, "Create 3d Plant", (string?)null), (isStart, op, detail));

        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt",
            Line("WARN", "10:00:00", "Iso.Timing", "STARTED: Total Time"),
            Line("WARN", "10:01:00", "Iso.Timing", "STARTED: Total Time"),
            Line("WARN", "10:02:00", "Iso.Timing", "ENDED: Total Time"),
            Line("WARN", "10:05:00", "Iso.Timing", "ENDED: Total Time"),
            Line("WARN", "10:05:30", "Iso.Timing", "ENDED: Export"),
            Line("WARN", "10:20:00", "Iso.Timing", "STARTED: Import"));
        var entries = folder.ReadAll();

        var operations = TimingExtractor.ExtractOperations(entries);
        var runs = TimingExtractor.BuildRuns(entries);

        Assert.Equal(
            new[] { ("Total Time", At("10:00:00"), (DateTime?)At("10:05:00")), ("Total Time", At("10:01:00"), At("10:02:00")), ("Export", At("10:05:30"), At("10:05:30")), ("Import", At("10:20:00"), null) },
            operations.Select(o => (o.Operation, o.Start, o.End)));
        Assert.Equal(2, runs.Count);
        Assert.Null(runs[0].Slowest);
        Assert.Equal(TimeSpan.FromMinutes(5), runs[1].Slowest!.Duration);
    }

    [Fact]
    public void Extract_ReportsTheEnvironment_AndRendersItAsMarkdown()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt",
            Line("INFO", "10:00:00", "Iso.Base", "Name: <PlantToolsP3D2025>"),
            Line("INFO", "10:00:00", "Iso.Base", "Version: <3.2>"),
            Line("INFO", "10:00:01", "Iso.Acad", "Profile HKEY_CURRENT_USER\\Software\\Autodesk\\AutoCAD\\R25.0\\ACAD-8101:409\\Profiles"),
            Line("INFO", "10:00:02", "Iso.Acad", "Set language <de-DE>"),
            Line("INFO", "10:00:03", "Iso.Net", "Creating HttpClient with .Net  8.0"),
            Line("INFO", "10:00:04", "auxalia.Licensing.Client", "response status code: 200"),
            Line("ERROR", "10:00:05", "auxalia.Licensing.Client", "licence check failed"),
            Line("INFO", "10:00:06", "Iso.Project", "Opening <C:\\Users\\jdoe\\Plant1\\ACPlantTools\\Project.xml>"));
        System.IO.File.WriteAllBytes(folder.File("Pid_Log.txt"), System.Text.Encoding.Latin1.GetBytes(Line("WARN", "10:00:07", "Pid.Main", "Größe") + "\n"));
        using var source = new DirectoryLogSource(folder.Path);
        var entries = source.ReadAll();

        var report = EnvironmentExtractor.Extract(entries, source.Families.Sum(f => f.FileCount), source.NonUtf8Files);
        var markdown = EnvironmentExtractor.ToMarkdown(report);

        Assert.Equal(("R25.0", "AutoCAD Plant 3D 2025", "ACAD-8101:409"), (report.AutoCadRelease, report.AutoCadProduct, report.AutoCadProfileKey));
        Assert.Equal(("de-DE", ".Net 8.0", "jdoe"), (report.Language, report.Runtime, report.UserName));
        Assert.Equal((1, "licence check failed"), (report.LicenseChecksOk, Assert.Single(report.LicenseIncidents).Message));
        Assert.Equal((9, 1, 1, 2, 2), (report.EntryCount, report.ErrorCount, report.WarnCount, report.ToolCount, report.FileCount));
        Assert.Equal(new[] { "C:\\Users\\jdoe\\Plant1" }, report.ProjectPaths);
        Assert.Contains("- **Product:** AutoCAD Plant 3D 2025 (R25.0 · ACAD-8101:409)", markdown);
        Assert.Contains("- **Iso:** 3.2 (PlantToolsP3D2025)", markdown);
        Assert.Contains("- **Licence:** 1x HTTP 200, 1 incident(s), first at 10:00:05", markdown);
        Assert.Contains("from 2 file(s), 2 tool(s), 01.12.2026 10:00:00 to 10:00:07", markdown);
        Assert.Contains("Not read as UTF-8: Pid_Log.txt", markdown);
        Assert.Equal("AutoCAD (R99.0)", EnvironmentExtractor.DescribeProduct("R99.0"));
    }

    [Fact]
    public void Extract_CountsProjectFoldersAndCollaborationProjectsMostFrequentFirst()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt",
            Line("INFO", "10:00:00", "Iso.Project", "Opening <C:\\P1\\ACPlantTools\\a.xml>"),
            Line("INFO", "10:00:01", "Iso.Project", "Opening <C:\\P2\\ACPlantTools\\a.xml> (c:\\p2\\ACPlantTools\\b.xml)"),
            Line("INFO", "10:00:02", "Iso.Project", "Cache <C:\\Cloud\\CollaborationCache\\Hub\\P7\\ACPlantTools\\x.dcf>"),
            Line("INFO", "10:00:03", "Iso.Project", "Cache <C:\\Cloud\\CollaborationCache\\ACPlantTools\\x.dcf>"));

        var report = EnvironmentExtractor.Extract(folder.ReadAll());

        Assert.Equal(new[] { "C:\\P2", "C:\\P1" }, report.ProjectPaths);
        Assert.Equal(new[] { "Hub\\P7" }, report.CollaborationProjects);
    }
}
