namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

using Model;

/// <summary>
/// One PlantTools tool's complete set of log files: the live file plus its rotated
/// generations. This is the unit the tree view, the chart picker and the sources
/// window all work in - "which tool" rather than individual "file" rows.
/// </summary>
/// <param name="Key">
/// Stable, unique grouping key (see <see cref="LogFileNaming.GetFamilyKey"/>). The raw
/// tool id is NOT usable as a key: a <c>ToolName_Exe_Log.txt</c> yields id
/// <c>ToolName</c> flagged as standalone, which would collide with the ordinary log of
/// the tool named <c>ToolName</c>.
/// </param>
/// <param name="Tool">The tool every file in the family belongs to.</param>
/// <param name="Files">The files of the family.</param>
public sealed record LogFileFamily(string Key, ToolRef Tool, IReadOnlyList<LogFileRef> Files)
{
	/// <summary>The live file - the one without a rotation suffix, when it exists.</summary>
	public LogFileRef? Active => Files.FirstOrDefault(f => f.IsActive);

	/// <summary>Number of files in the family - live plus rotated generations.</summary>
	public int FileCount => Files.Count;
}
