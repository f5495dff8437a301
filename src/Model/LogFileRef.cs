using System.Text;

namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// Identity of one on-disk file of a rotated log chain: one active file
/// (<c>RotationIndex == 0</c>) followed by its predecessors.
/// </summary>
public sealed record LogFileRef
{
    public required string FullPath { get; init; }
    public required ToolRef Tool { get; init; }

    /// <summary>0 = the active/bare file; ≥1 = a rotated file.</summary>
    public required int RotationIndex { get; init; }

    /// <summary>
    /// Null when no encoding was detected for the file.
    /// </summary>
    public Encoding? DetectedEncoding { get; init; }

    /// <summary>First timestamp read from the file; <c>null</c> when none
    /// could be read.</summary>
    public DateTime? FirstTimestamp { get; init; }

    /// <summary>
    /// Only index 0 is active; every rotated predecessor is 1 or higher.
    /// </summary>
    public bool IsActive => RotationIndex == 0;

    public override string ToString() => FullPath;
}
