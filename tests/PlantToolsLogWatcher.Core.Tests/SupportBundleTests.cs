/*
 * Tests the tools that work on a log folder as a whole. SupportBundleWriter packs the readable
 * logs, log4net configs, an environment report and a read-me into a zip, and LogFileCleaner
 * previews and deletes logs, while Log4NetConfigLocator finds configs. Tests that touch the
 * machine's tools folder beside the default log folder do so through PlantToolsFolder, which
 * records what it creates and removes it on dispose. Folder names carry a fresh GUID, so the
 * test's files can be told apart from real ones.
 */
using System.IO.Compression;
using FenroNor.PlantToolsLogWatcher.Core.Analysis;
using FenroNor.PlantToolsLogWatcher.Core.Config;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using static FenroNor.PlantToolsLogWatcher.Core.Tests.LogFolder;

namespace FenroNor.PlantToolsLogWatcher.Core.Tests;

/// <summary>One class, so the tests that write into this machine's PlantTools folder never run side by side.</summary>
public class SupportBundleTests
{
    /// <summary>
    /// Opens with FileShare.None so any other open of the file fails while the stream lives, as it
    /// would while a running tool holds its log.
    /// </summary>
    private static FileStream HoldExclusively(string path) => new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

    [Fact]
    public void Create_PacksTheReadableLogsConfigsAndReports_AndNamesTheFileInUse()
    {
        // Gen_Log.txt is held during Create, so only two logs are packed and it is named in
        // Skipped; notes.txt matches no log name and is left out.
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt", Line("INFO", "10:00:00", "Iso.Base", "Version: <3.2>"));
        folder.Write("Pid_Log.txt", Line("INFO", "10:00:01", "Pid.Base", "hello"));
        var held = folder.Write("Gen_Log.txt", Line("INFO", "10:00:02", "Gen.Base", "busy"));
        folder.Write("notes.txt", "foreign");
        var markdown = EnvironmentExtractor.ToMarkdown(EnvironmentExtractor.Extract(folder.ReadAll(), 3));
        using var configs = new PlantToolsFolder();
        // The GUID keeps this config's folder apart from any real tool folder on the machine.
        var tool = "TestIso" + Guid.NewGuid().ToString("N");
        configs.Write(tool + "/log4net.config");
        // The suggested name uses the machine name with its space turned into an underscore,
        // followed by the day and the hour and minute; the out folder does not exist yet, so
        // Create has to make it.
        var target = Path.Combine(folder.Path, "out", SupportBundleWriter.SuggestFileName(At("10:00:00"), "Plant PC"));

        SupportBundleResult result;
        using (HoldExclusively(held))
        {
            result = SupportBundleWriter.Create(new SupportBundleRequest { SourceDirectory = folder.Path, TargetZipPath = target, EnvironmentMarkdown = markdown });
        }

        Assert.Equal("PlantToolsLogs_Plant_PC_2026-12-01_1000.zip", Path.GetFileName(result.ZipPath));
        Assert.Equal(2, result.LogFileCount);
        Assert.Equal(new[] { "Gen_Log.txt" }, result.Skipped);
        // Only the zip remains in out, with no leftover working file beside it.
        Assert.Equal(new[] { Path.GetFileName(target) }, Directory.GetFiles(Path.Combine(folder.Path, "out")).Select(Path.GetFileName));
        using var zip = ZipFile.OpenRead(target);
        var names = zip.Entries.Select(e => e.FullName).ToList();
        // Logs come first in name order, then Environment.md and ReadMe.txt; configs sit apart
        // under Configuration/.
        Assert.Equal(new[] { "Iso_Log.txt", "Pid_Log.txt", "Environment.md", "ReadMe.txt" }, names.Where(n => !n.StartsWith("Configuration/")));
        // Each config is stored as its tool folder name, an underscore and its file name.
        Assert.Contains($"Configuration/{tool}_log4net.config", names);
        using var environment = new StreamReader(zip.GetEntry("Environment.md")!.Open());
        Assert.Equal(markdown, environment.ReadToEnd());
        using var readMe = new StreamReader(zip.GetEntry("ReadMe.txt")!.Open());
        Assert.Contains("Log files : 2", readMe.ReadToEnd());
    }

    [Fact]
    public void PreviewAndReset_DeleteTheLogs_KeepForeignFiles_AndSkipALogInUse()
    {
        using var folder = new LogFolder();
        var live = folder.Write("Iso_Log.txt", Line("INFO", "10:00:00", "Iso.Base", "a"));
        var rotated = folder.Write("Iso_Log.txt.1", Line("INFO", "09:00:00", "Iso.Base", "b"));
        var held = folder.Write("Pid_Log.txt", Line("INFO", "10:00:00", "Pid.Base", "c"));
        var foreign = folder.Write("notes.txt", "keep me");

        // The preview is taken before the lock, so it lists the held file too; the foreign file is
        // only counted.
        var preview = LogFileCleaner.Preview(folder.Path);
        LogResetResult result;
        using (HoldExclusively(held))
        {
            // Reset deletes what it can and records the held file as InUse rather than failing.
            result = LogFileCleaner.Reset(folder.Path);
        }

        Assert.Equal(new[] { live, rotated, held }, preview.Files);
        Assert.Equal(1, preview.ForeignFileCount);
        Assert.Equal(new[] { live, rotated }, result.Deleted);
        Assert.Equal(new LogResetSkip(held, LogResetSkipReason.InUse), Assert.Single(result.Skipped));
        // Bytes freed equal the previewed total minus the size of the file that stayed.
        Assert.Equal(preview.TotalBytes - new FileInfo(held).Length, result.BytesFreed);
        // Sorted ordinally because Directory.GetFiles promises no order.
        Assert.Equal(new[] { held, foreign }, Directory.GetFiles(folder.Path).Order(StringComparer.Ordinal));
    }

    [Fact]
    public void ALogFilePath_StandsForItsFolder()
    {
        using var folder = new LogFolder();
        var live = folder.Write("Iso_Log.txt", Line("INFO", "10:00:00", "Iso.Base", "a"));
        folder.Write("Pid_Log.txt", Line("INFO", "10:00:00", "Pid.Base", "b"));

        // A log file's path is passed as the source and the writer uses its folder, so both logs
        // are packed; configs are turned off so this test stays out of the machine folder.
        var result = SupportBundleWriter.Create(new SupportBundleRequest
        {
            SourceDirectory = live,
            TargetZipPath = Path.Combine(folder.Path, "out", "bundle.zip"),
            IncludeLog4NetConfigs = false,
        });

        Assert.Equal(2, result.LogFileCount);
        Assert.Equal(folder.Path, LogFileCleaner.Preview(live).DirectoryPath);
        Assert.True(LogDirectory.SameDirectory(live, folder.Path));
    }

    [Fact]
    public void FindAll_NamesEachLog4NetConfigWithItsToolFolder_AndLeavesOutTheLogFolder()
    {
        using var configs = new PlantToolsFolder();
        var suffix = Guid.NewGuid().ToString("N");
        var first = configs.Write($"TestA{suffix}/log4net.config");
        var deep = configs.Write($"TestA{suffix}/sub/deep/Iso.Log4Net.Config");
        configs.Write($"TestA{suffix}/app.config");
        configs.Write($"TestA{suffix}/log4net.xml");
        var other = configs.Write($"TestB{suffix}/plant.log4net.config");
        // A config inside the Log folder must be left out.
        var inLogFolder = configs.Write($"Log/{suffix}.log4net.config");

        var found = Log4NetConfigLocator.FindAll();

        // Filtering by the suffix ignores real configs on the machine; names match regardless of
        // case and at any depth, app.config and log4net.xml are skipped, and the tool name is the
        // first folder under the tools folder, even for the nested file.
        Assert.Equal(
            new[] { ("TestA" + suffix, first), ("TestA" + suffix, deep), ("TestB" + suffix, other) },
            found.Where(c => c.ToolName.EndsWith(suffix)).Select(c => (c.ToolName, c.FilePath)));
        Assert.DoesNotContain(found, c => c.FilePath == inLogFolder);
    }

    /// <summary>
    /// Writes files into this machine's PlantTools folder, the parent of the default log folder,
    /// and removes them with every folder it had to create.
    /// </summary>
    private sealed class PlantToolsFolder : IDisposable
    {
        /// <summary>
        /// Every file written; dispose deletes these first so the recorded folders are empty.
        /// </summary>
        private readonly List<string> _files = new();
        /// <summary>
        /// Each folder that did not exist on the way to a written file, so dispose removes only
        /// folders this helper made.
        /// </summary>
        private readonly List<string> _createdFolders = new();

        public string Write(string relative)
        {
            var path = Path.Combine(Path.GetDirectoryName(LogDirectory.DefaultPath)!, relative);
            // Walks up from the file's folder to the first one that exists; for TestA…/sub/deep/x
            // with none present it records deep, then sub, then TestA….
            for (var dir = Path.GetDirectoryName(path); dir is not null && !Directory.Exists(dir); dir = Path.GetDirectoryName(dir))
            {
                _createdFolders.Add(dir);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "<log4net />");
            _files.Add(path);
            return path;
        }

        public void Dispose()
        {
            _files.ForEach(File.Delete);
            // Longest paths first, so a child folder is gone before its parent, because
            // Directory.Delete without recursion needs an empty folder.
            foreach (var dir in _createdFolders.OrderByDescending(d => d.Length))
            {
                Directory.Delete(dir);
            }
        }
    }
}
