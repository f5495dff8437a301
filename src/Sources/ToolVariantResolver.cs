using FenroNor.PlantToolsLogWatcher.Core.Model;

namespace FenroNor.PlantToolsLogWatcher.Core.Sources;

/// <summary>
/// Works out which log ids are shared by more than one kind of tool.
///
/// One id can have two tools under it: one loaded into a host application and one running
/// as a standalone executable. The id alone cannot say which tool a file belongs to, so
/// every tool under such an id is flagged as having a variant sibling.
///
/// An id whose tools are all of one kind gets nothing added. Fallback tools are not
/// taken into account.
/// </summary>
public static class ToolVariantResolver
{
    /// <summary>
    /// Returns the files as a list, with every <see cref="ToolRef"/> under an ambiguous id
    /// marked as having a variant sibling.
    ///
    /// Records are only initialised, so the marked tool is a new instance produced with
    /// <c>with</c>. Tools that are already marked are left as they are.
    /// </summary>
    public static IReadOnlyList<LogFileRef> Apply(IEnumerable<LogFileRef> files)
    {
        if (files is null) throw new ArgumentNullException(nameof(files));

        var list = files.ToList();
        // Every file's tool is passed, including fallbacks; FindAmbiguousIds drops those itself.
        var ambiguousIds = FindAmbiguousIds(list.Select(f => f.Tool));

        // The list is returned unchanged, but still as a fresh copy, never the caller's sequence.
        if (ambiguousIds.Count == 0) return list;

        for (var i = 0; i < list.Count; i++)
        {
            var file = list[i];
            // Ids are matched ignoring case, as the set was built with OrdinalIgnoreCase. A
            // fallback tool whose id is ambiguous is marked too, even though it did not count
            // towards the ambiguity.
            if (ambiguousIds.Contains(file.Tool.Id) && !file.Tool.HasVariantSibling)
            {
                // Both the file and the tool are replaced with copies; the original instances are
                // never changed.
                list[i] = file with { Tool = file.Tool with { HasVariantSibling = true } };
            }
        }

        return list;
    }

    /// <summary>
    /// The ids under which both a hosted and a standalone tool are found. Fallback tools are
    /// ignored, and an id whose tools are all of one kind is not in the set.
    /// </summary>
    public static HashSet<string> FindAmbiguousIds(IEnumerable<ToolRef> tools)
    {
        if (tools is null) throw new ArgumentNullException(nameof(tools));

        // Ids differing only in case count as one, so "Iso" hosted and "ISO" standalone make one
        // ambiguous id.
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var identifying = tools.Where(t => !t.IsFallback);

        foreach (var group in identifying.GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase))
        {
            var hosted = group.Any(t => !t.IsStandaloneExe);
            var standalone = group.Any(t => t.IsStandaloneExe);

            // The key kept is the spelling of the first tool in the group.
            if (hosted && standalone) ambiguous.Add(group.Key);
        }

        return ambiguous;
    }
}
