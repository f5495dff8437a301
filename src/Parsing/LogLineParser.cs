using System.Globalization;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Parsing;

/// <summary>
/// Reads the head of a PlantTools entry: five bracketed fields back to back,
/// <c>[LEVEL][yyyy-MM-dd HH:mm:ss,fff][Logger][Method][Thread] Message</c>.
/// </summary>
public static class LogLineParser
{
    /// <summary>log4net's default date layout.</summary>
    private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss,fff";

    /// <summary>
    /// True when the line starts an entry. Continuation lines, stack traces and blank lines give
    /// false, as does a second field that is not a timestamp in <see cref="TimestampFormat"/>.
    /// </summary>
    public static bool TryParseHeader(string line, out LogHeader header)
    {
        header = default;
        if (string.IsNullOrEmpty(line))
        {
            return false;
        }

        // A byte order mark at the start of a file is not part of the line.
        var position = line[0] == '\uFEFF' ? 1 : 0;
        var fields = new string[5];
        for (var i = 0; i < fields.Length; i++)
        {
            // Each field opens right where the previous one closed and runs to the next ']'.
            if (position >= line.Length || line[position] != '[')
            {
                return false;
            }
            var close = line.IndexOf(']', position + 1);
            if (close < 0)
            {
                return false;
            }
            fields[i] = line[(position + 1)..close];
            position = close + 1;
        }

        if (!DateTime.TryParseExact(fields[1], TimestampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var timestamp))
        {
            return false;
        }

        // The one space after the fifth field separates it from the message, which may itself
        // start with '['.
        if (position < line.Length && line[position] == ' ')
        {
            position++;
        }

        header = new LogHeader(ParseLevel(fields[0]), timestamp, fields[2], fields[3], fields[4], line[position..]);
        return true;
    }

    private static LogLevel ParseLevel(string text) => text.ToUpperInvariant() switch
    {
        "TRACE" => LogLevel.Trace,
        "DEBUG" => LogLevel.Debug,
        "INFO" => LogLevel.Info,
        "WARN" => LogLevel.Warn,
        "ERROR" => LogLevel.Error,
        "FATAL" => LogLevel.Fatal,
        _ => LogLevel.Unknown,
    };
}
