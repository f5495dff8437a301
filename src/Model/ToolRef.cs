namespace FenroNor.PlantToolsLogWatcher.Core.Model;

/// <summary>
/// The PlantTools tool a log file belongs to, as its file name gives it.
/// </summary>
public sealed record ToolRef
{
    public required string Id { get; init; }

    /// <summary>The tool runs as a standalone executable (a <c>_Exe</c> log).</summary>
    public bool IsStandaloneExe { get; init; }

    /// <summary>The log is a fallback log (a leading <c>_</c>).</summary>
    public bool IsFallback { get; init; }

    /// <summary>Another tool of the other kind (hosted or standalone) shares this Id.</summary>
    public bool HasVariantSibling { get; init; }

    /// <summary>
    /// The Id; under an Id shared by a hosted and a standalone tool the kind is added, e.g.
    /// "Iso (standalone)" and "Iso (hosted)", so everything keyed on it keeps the two apart.
    /// </summary>
    public string DisplayName =>
        HasVariantSibling ? Id + (IsStandaloneExe ? " (standalone)" : " (hosted)") : Id;
}
