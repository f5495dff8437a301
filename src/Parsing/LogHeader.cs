using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Parsing;

/// <summary>Kopf einer PlantTools-Meldung: <c>[Level][Datum-Zeit][Logger][Methode][Thread] Melding …</c>.</summary>
public readonly record struct LogHeader(LogLevel Level, DateTime Timestamp, string Logger, string Method, string Thread, string Message);
