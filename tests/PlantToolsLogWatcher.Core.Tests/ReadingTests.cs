/*
 * Tests the read path against real temporary folders. LogFolder writes the header lines, and
 * LogDirectory groups the files into families, one per tool. DirectoryLogSource reads every entry
 * once with ReadAll and then polls with ReadNew, while LogLineParser, EncodingDetector and
 * FileIdentity are checked directly. The polling tests run their steps in order against one
 * source, because each ReadNew result depends on the read position and the held-back entry that
 * the previous call left behind.
 */
using System.Text;
using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Parsing;
using FenroNor.PlantToolsLogWatcher.Core.Sources;
using FenroNor.PlantToolsLogWatcher.Core.Tailing;
using static FenroNor.PlantToolsLogWatcher.Core.Tests.LogFolder;

namespace FenroNor.PlantToolsLogWatcher.Core.Tests;

public class ReadingTests
{
    /// <summary>
    /// Reduces a poll result to its messages, so a test can compare what each poll delivered and
    /// then join all the polls together.
    /// </summary>
    private static string[] Messages(SourceReadResult result) => result.Entries.Select(e => e.Message).ToArray();

    [Fact]
    public void EnumerateFamilies_GroupsFilesPerToolOldestFirst_AndTellsHostedAndStandaloneApart()
    {
        // The numbered file sorts before the live one because it is older, and the family takes
        // its first timestamp from that file's first header; the .26 file stays out of the Iso
        // family and notes.txt joins no family.
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt", Line("INFO", "10:00:00", "Iso.Main", "live"));
        folder.Write("Iso_Log.txt.1", Line("INFO", "09:00:00", "Iso.Main", "older"));
        folder.Write("Iso_Exe_Log.txt", Line("INFO", "09:30:00", "Iso.Main", "exe"));
        folder.Write("Iso_Log.txt.26", "not a rotation");
        folder.Write("notes.txt", "foreign");

        var families = new LogDirectory(folder.Path).EnumerateFamilies();

        Assert.Equal(new[] { "Iso (hosted)", "Iso (standalone)" }, families.Select(f => f.Tool.DisplayName));
        Assert.Equal(new[] { "Iso", "Iso_Exe" }, families.Select(f => f.Key));
        Assert.Equal(new[] { "Iso_Log.txt.1", "Iso_Log.txt" }, families[0].Files.Select(f => Path.GetFileName(f.FullPath)));
        Assert.Equal(At("09:00:00"), families[0].Files[0].FirstTimestamp);
    }

    [Fact]
    public void ReadAll_ReadsEveryEntryOfEveryFile_AndNamesFilesNotReadAsUtf8()
    {
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt.1", Line("INFO", "09:00:00", "Iso.Main", "[Base Initialize] - Iso ...start"));
        var live = folder.Write("Iso_Log.txt",
            "a stray line before any header",
            Line("ERROR", "10:00:00", "auxalia.Licensing.Client", "check failed", "Check"),
            "System.InvalidOperationException: boom",
            "   at Licensing.Check()",
            Line("info", "10:00:01", "Iso.Main", "done"));
        // The Latin-1 bytes for the umlaut and sharp s are not valid UTF-8, so this file must be
        // detected as Latin-1 and its name reported in NonUtf8Files.
        File.WriteAllBytes(folder.File("Pid_Log.txt"), Encoding.Latin1.GetBytes(Line("WARN", "09:30:00", "Pid.Main", "Größe") + "\r\n"));

        using var source = new DirectoryLogSource(folder.Path);
        var entries = source.ReadAll();

        // Entries of all files come out in timestamp order: 09:00 from the rotated file, 09:30
        // from Pid, then the two live entries.
        Assert.Equal(new[] { "[Base Initialize] - Iso ...start", "Größe", "check failed", "done" }, entries.Select(e => e.Message));
        var error = entries[2];
        // Component is the logger's first dotted segment, and the trailing [1] field becomes
        // Thread.
        Assert.Equal((LogLevel.Error, At("10:00:00"), "auxalia", "auxalia.Licensing.Client", "Check", "1"),
            (error.Level, error.Timestamp, error.Component, error.Logger, error.Method, error.Thread));
        // Continuation lines are joined with a bare newline even though the file uses CRLF.
        Assert.Equal("System.InvalidOperationException: boom\n   at Licensing.Check()", error.Continuation);
        Assert.Equal(2, error.ContinuationLineCount);
        // The entry keeps its tool, the full path of the file it came from and its 1-based line
        // number there.
        Assert.Equal(("Iso", live, 2), (error.Tool!.Id, error.File.FullPath, error.LineNumber));
        Assert.Equal(new[] { "Pid", "Iso" }, entries.Skip(1).Take(2).Select(e => e.Tool!.Id));
        Assert.Equal(new[] { "Pid_Log.txt" }, source.NonUtf8Files);
    }

    [Fact]
    public void ReadNew_GivesOnlyWhatWasAdded_AcrossATruncationAndARollover()
    {
        // The steps below share one source and must stay in this order, since each poll continues
        // from where the previous one stopped.
        using var folder = new LogFolder();
        folder.Write("Iso_Log.txt.1", Line("INFO", "09:00:00", "Iso.Main", "old"));
        folder.Write("Iso_Log.txt", Line("INFO", "10:00:00", "Iso.Main", "e1"));
        using var source = new DirectoryLogSource(folder.Path);
        var all = source.ReadAll().Select(e => e.Message).ToList();

        folder.Append("Iso_Log.txt", Line("INFO", "10:00:01", "Iso.Main", "e2"), Line("INFO", "10:00:02", "Iso.Main", "e3"));
        // e3 is held back because, as the last entry, more continuation lines could still follow
        // it; plain growth reports no change.
        var grown = source.ReadNew(flushPending: false);
        Assert.Equal(new[] { "e2" }, Messages(grown));
        Assert.False(grown.HasChanges);

        folder.Write("Iso_Log.txt", Line("INFO", "10:01:00", "Iso.Main", "e4"));
        // The live file is rewritten shorter than the read position, so the source reports
        // Truncated and releases the held e3; e4 now becomes the held entry.
        var truncated = source.ReadNew(flushPending: false);
        Assert.Equal(new[] { "e3" }, Messages(truncated));
        Assert.Equal(TailChange.Truncated, Assert.Single(truncated.Changes).Change);

        // log4net's rollover: every file moves one index up and a new live file begins.
        folder.Append("Iso_Log.txt", Line("INFO", "10:01:01", "Iso.Main", "e5"));
        File.Move(folder.File("Iso_Log.txt.1"), folder.File("Iso_Log.txt.2"));
        File.Move(folder.File("Iso_Log.txt"), folder.File("Iso_Log.txt.1"));
        folder.Write("Iso_Log.txt", Line("INFO", "10:02:00", "Iso.Main", "e6"));
        // Two renames give two Rotated changes; e4 and e5 are read from the renamed file, which
        // keeps generation 1.
        var rolled = source.ReadNew(flushPending: false);
        Assert.Equal(new[] { "e4", "e5" }, Messages(rolled));
        Assert.Equal(new[] { 1, 1 }, rolled.Entries.Select(e => e.FileGeneration));
        Assert.Equal(new[] { TailChange.Rotated, TailChange.Rotated }, rolled.Changes.Select(c => c.Change));

        // Flushing releases the last entry without waiting, giving e6 from the new live file with
        // generation 2.
        var opened = source.ReadNew(flushPending: true);
        Assert.Equal(2, Assert.Single(opened.Entries).FileGeneration);
        Assert.False(opened.HasChanges);

        // Joining ReadAll with every poll must give each entry exactly once, with none lost or
        // repeated across the truncation and the rollover.
        all.AddRange(new[] { grown, truncated, rolled, opened }.SelectMany(Messages));
        Assert.Equal(new[] { "old", "e1", "e2", "e3", "e4", "e5", "e6" }, all);
        // ReadAll after polling still gives every entry the files hold now.
        Assert.Equal(new[] { "old", "e4", "e5", "e6" }, source.ReadAll().Select(e => e.Message));
    }

    [Fact]
    public void ReadNew_ReportsAFileHeldByAnotherWriterAsError_AndReadsItOnTheNextPoll()
    {
        using var folder = new LogFolder();
        var live = folder.Write("Iso_Log.txt", Line("INFO", "10:00:00", "Iso.Main", "e1"));
        using var source = new DirectoryLogSource(folder.Path);
        source.ReadAll();
        folder.Append("Iso_Log.txt", Line("INFO", "10:00:01", "Iso.Main", "e2"));

        // FileShare.None makes the source's open fail while this stream is held, as a process
        // keeping the log locked would.
        using (new FileStream(live, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var refused = source.ReadNew(flushPending: true);
            Assert.Empty(refused.Entries);
            var change = Assert.Single(refused.Changes);
            Assert.Equal(TailChange.Error, change.Change);
            Assert.IsAssignableFrom<IOException>(change.Error);
        }

        // The failed poll did not move the read position, so e2 arrives once the lock is released.
        Assert.Equal(new[] { "e2" }, Messages(source.ReadNew(flushPending: true)));
    }

    [Fact]
    public void TryParseHeader_AcceptsOnlyFiveBracketedFieldsWithALog4NetTimestamp()
    {
        // The leading byte-order mark is skipped, the level matches regardless of case, the part
        // after the comma becomes milliseconds, and a bracketed prefix in the message is kept as
        // text.
        Assert.True(LogLineParser.TryParseHeader("\uFEFF[warn][2026-12-01 10:00:00,123][A.B][M][T1] [Base Initialize] - x", out var header));
        Assert.Equal(new LogHeader(LogLevel.Warn, At("10:00:00").AddMilliseconds(123), "A.B", "M", "T1", "[Base Initialize] - x"), header);

        // An unlisted level still parses, as Unknown, and a header with nothing after the fifth
        // field has an empty message.
        Assert.True(LogLineParser.TryParseHeader("[NOTICE][2026-12-01 10:00:00,000][A][M][T]", out header));
        Assert.Equal((LogLevel.Unknown, ""), (header.Level, header.Message));

        // Rejected: a stack-trace line, an empty line, a timestamp in another format and a header
        // with only four fields.
        Assert.False(LogLineParser.TryParseHeader("   at Licensing.Check()", out _));
        Assert.False(LogLineParser.TryParseHeader("", out _));
        Assert.False(LogLineParser.TryParseHeader("[INFO][01.12.2026 10:00:00][A][M][T] x", out _));
        Assert.False(LogLineParser.TryParseHeader("[INFO][2026-12-01 10:00:00,000][A][M] x", out _));
    }

    [Fact]
    public void DetectFile_TakesUtf8UnlessTheProbeHoldsAnInvalidSequence()
    {
        using var folder = new LogFolder();
        var utf8 = folder.File("utf8.txt");
        File.WriteAllBytes(utf8, Encoding.UTF8.GetBytes("Größe"));
        var latin1 = folder.File("latin1.txt");
        File.WriteAllBytes(latin1, Encoding.Latin1.GetBytes("Größe"));
        var empty = folder.File("empty.txt");
        File.WriteAllBytes(empty, Array.Empty<byte>());

        // Three bytes end inside the two-byte "ö".
        Assert.Same(EncodingDetector.Utf8NoBom, EncodingDetector.DetectFile(utf8, 3));
        // A probe longer than the file covers all of it.
        Assert.Same(EncodingDetector.Utf8NoBom, EncodingDetector.DetectFile(utf8, 100));
        // An empty file holds nothing invalid, so the detector returns the shared UTF-8 instance.
        Assert.Same(EncodingDetector.Utf8NoBom, EncodingDetector.DetectFile(empty, 100));
        // The Latin-1 high bytes do not form valid UTF-8 sequences, so the detector picks Latin-1.
        Assert.Same(Encoding.Latin1, EncodingDetector.DetectFile(latin1, 100));
    }

    [Fact]
    public void FindByIdentity_FollowsAFileAcrossARename()
    {
        using var folder = new LogFolder();
        var live = folder.Write("Iso_Log.txt", Line("INFO", "10:00:00", "Iso.Main", "e1"));
        // The identity is taken while the file is still at its live name.
        var identity = FileIdentity.FromPath(live);
        File.Move(live, folder.File("Iso_Log.txt.2"));
        // A new .1 file in the same family must not be mistaken for the renamed one.
        folder.Write("Iso_Log.txt.1", Line("INFO", "09:00:00", "Iso.Main", "another file"));
        var directory = new LogDirectory(folder.Path);
        // The tool is parsed from the old live name, whose file has already been moved away.
        LogFileNaming.TryParse(live, out var tool, out _);

        Assert.Equal(folder.File("Iso_Log.txt.2"), directory.FindByIdentity(tool!, identity));
        // No file exists at the old path any more, so its identity is empty.
        Assert.True(FileIdentity.FromPath(live).IsEmpty);
    }
}
