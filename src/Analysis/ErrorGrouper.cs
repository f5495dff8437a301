/*
 * Sorts error-level log entries into groups that each stand for one recurring fault. A message is
 * normalized, and the exception type named in its continuation block is extracted. These two
 * values, together with level, component, logger and method, form an ordinal grouping key. Group
 * filters the entries, clusters them by that key and orders each cluster by time. It then fills an
 * ErrorGroup from the earliest entry and adds a fixed-size time histogram for each group.
 */
using System.Text;
using System.Text.RegularExpressions;
using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// Groups error/fatal entries that came from the same code location with the same message,
/// normalizing out run-varying tokens (numbers, GUIDs, times) so "same" means same bug.
/// </summary>
public static class ErrorGrouper
{
    /// <summary>
    /// Every histogram has exactly this many buckets, spread evenly from a group's first occurrence
    /// to its last.
    /// </summary>
    public const int HistogramBuckets = 20;

    // Angle-bracketed content is not part of the message identity: the continuation points there
    // vary per run and usually live on the next line anyway.
    private static readonly Regex AngleContent = new(@"<[^<>]*>", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>A GUID becomes one "#" before the digit pass, so its hex letters cannot tell two runs apart.</summary>
    private static readonly Regex Guids = new(@"\b[0-9A-Fa-f]{8}(?:-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Runs after the GUID pass, so "Retry 3 of 12" becomes "Retry # of #".
    /// </summary>
    private static readonly Regex Digits = new(@"\d+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a leading identifier with optional dotted segments; backtick and plus are allowed so
    /// that generic arity and nested-type names stay whole.
    /// </summary>
    private static readonly Regex TypeChainRegex = new(@"^(?<type>[A-Za-z_][A-Za-z0-9_`+]*(?:\.[A-Za-z0-9_`+]+)*)",
        RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matched as substrings anywhere in the candidate, so "System.IO.IOException" passes through
    /// "Exception".
    /// </summary>
    private static readonly string[] TypeMarkers = { "Exception", "Error", "Status", "Failure" };
    /// <summary>
    /// A type can also follow a "Name: " prefix or an inner-exception arrow.
    /// </summary>
    private static readonly string[] TypePrefixSeparators = { ": ", "---> " };

    /// <summary>
    /// The order matters: angle content first, then GUIDs, then digits, because a digit pass on a
    /// GUID would leave its hex letters behind. For example, "Step 7 &lt;at 0x1F&gt; failed"
    /// becomes "Step # &lt;&gt; failed". Null or empty input gives an empty string.
    /// </summary>
    public static string NormalizeMessage(string message)
    {
        if (string.IsNullOrEmpty(message))
            return string.Empty;
        var normalized = AngleContent.Replace(message, "<>");
        normalized = Guids.Replace(normalized, "#");
        normalized = Digits.Replace(normalized, "#");
        return normalized.Trim();
    }

    /// <summary>Dotted .NET exception type name at the head of a continuation block, anywhere in the block.</summary>
    public static string? ExtractExceptionType(string? continuation)
    {
        if (string.IsNullOrEmpty(continuation))
            return null;

        // The first line that yields a type wins. A trailing '\r' is harmless because the regex
        // stops at it.
        foreach (var line in continuation.Split('\n'))
        {
            var type = ExtractTypeFromLine(line);
            if (type is not null)
                return type;
        }

        return null;
    }

    private static string? ExtractTypeFromLine(string line)
    {
        // The start of the line is tried first. After that, every ": " position is tried before
        // any "---> " position.
        if (TryTypeAt(line, 0, out var type))
            return type;

        foreach (var separator in TypePrefixSeparators)
        {
            var index = 0;
            while ((index = line.IndexOf(separator, index, StringComparison.Ordinal)) >= 0)
            {
                if (TryTypeAt(line, index + separator.Length, out type))
                    return type;
                // Stepping past the separator keeps IndexOf from finding the same match again.
                index += separator.Length;
            }
        }

        return null;
    }

    private static bool TryTypeAt(string line, int start, out string? type)
    {
        type = null;
        if (start >= line.Length)
            return false;

        // Leading whitespace is skipped, so indented stack lines still match.
        var head = line[start..].TrimStart();
        var match = TypeChainRegex.Match(head);
        if (!match.Success)
            return false;

        // "TimeoutException" passes both checks. "System.String" is dotted but has no marker, so
        // it is rejected, and a bare "Error" fails the first check.
        var candidate = match.Groups["type"].Value;
        // Anchored exception signature: fully dotted or ends in "Exception", and is a known type shape.
        if (!(candidate.Contains('.', StringComparison.Ordinal) || candidate.EndsWith("Exception", StringComparison.Ordinal)))
            return false;
        if (!TypeMarkers.Any(marker => candidate.Contains(marker, StringComparison.Ordinal)))
            return false;

        type = candidate;
        return true;
    }

    /// <summary>Groups entries at or above <paramref name="minimumLevel"/> by signature, most recurrent / most recent first.</summary>
    public static IReadOnlyList<ErrorGroup> Group(
        IEnumerable<LogEntry> entries,
        LogLevel minimumLevel = LogLevel.Error,
        bool includeTimingTraces = false)
    {
        if (entries is null) throw new ArgumentNullException(nameof(entries));

        var groups = new List<ErrorGroup>();
        // This relies on the LogLevel enum ordering severity upward.
        var considered = entries.Where(e => e.Level >= minimumLevel);
        if (!includeTimingTraces)
            considered = considered.Where(e => !TimingExtractor.IsTimingTrace(e));

        foreach (var cluster in considered.GroupBy(BuildKey, StringComparer.Ordinal))
        {
            // The earliest occurrence supplies the representative fields and the sample message.
            var occurrences = cluster.OrderBy(e => e.Timestamp).ToList();
            var representative = occurrences[0];
            var first = occurrences[0].Timestamp;
            var last = occurrences[^1].Timestamp;

            groups.Add(new ErrorGroup
            {
                Key = cluster.Key,
                Level = occurrences.Max(e => e.Level),
                Tools = occurrences.Select(e => e.Tool)
                    .DistinctBy(t => t.DisplayName)
                    .ToList(),
                Component = representative.Component,
                Logger = representative.Logger,
                Method = representative.Method,
                SampleMessage = representative.Message,
                ExceptionType = occurrences.Select(e => ExtractExceptionType(e.Continuation))
                    .FirstOrDefault(t => t is not null),
                Count = occurrences.Count,
                First = first,
                Last = last,
                Occurrences = occurrences,
                Histogram = BuildHistogram(occurrences, first, last)
            });
        }

        // Largest count first. Ties go to the group whose last occurrence is newest.
        return groups.OrderByDescending(g => g.Count).ThenByDescending(g => g.Last).ToList();
    }

    /// <summary>
    /// Fields are joined with '|', e.g. "Error|Comp|Log|Run|Timeout after #
    /// ms|System.TimeoutException". The exception part is empty when no type is found.
    /// </summary>
    private static string BuildKey(LogEntry entry)
    {
        var sb = new StringBuilder();
        sb.Append(entry.Level).Append('|')
          .Append(entry.Component).Append('|')
          .Append(entry.Logger).Append('|')
          .Append(entry.Method).Append('|')
          .Append(NormalizeMessage(entry.Message)).Append('|')
          .Append(ExtractExceptionType(entry.Continuation) ?? string.Empty);
        return sb.ToString();
    }

    private static IReadOnlyList<int> BuildHistogram(List<LogEntry> occurrences, DateTime first, DateTime last)
    {
        var buckets = new int[HistogramBuckets];
        var spanTicks = (double)(last - first).Ticks;
        // A zero span, from one occurrence or identical timestamps, puts the whole count in bucket
        // 0.
        if (spanTicks <= 0)
        {
            buckets[0] = occurrences.Count;
            return buckets;
        }

        foreach (var entry in occurrences)
        {
            // With a 10-minute span, an entry at 5 minutes maps to 0.5 * 20 = bucket 10. The last
            // entry computes to 20 and is clamped to 19.
            var index = (int)(((entry.Timestamp - first).Ticks / spanTicks) * HistogramBuckets);
            if (index >= HistogramBuckets)
                index = HistogramBuckets - 1;
            else if (index < 0)
                index = 0;
            buckets[index]++;
        }

        return buckets;
    }
}
