using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Tailing;

/// <summary>What one <see cref="FileTailer.Read"/> call produced; Error is set for <see cref="TailChange.Error"/>.</summary>
public sealed record TailResult(IReadOnlyList<LogEntry> Entries, TailChange Change, Exception? Error);
