namespace FenroNor.PlantToolsLogWatcher.Core.Parsing;

/// <summary>One physical line of a log file, with the byte offset it starts at and its 1-based number.</summary>
public sealed record LogLine(string Text, long Offset, int LineNumber);
