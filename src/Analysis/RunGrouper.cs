using FenroNor.PlantToolsLogWatcher.Core.Model;
using FenroNor.PlantToolsLogWatcher.Core.Sources;

namespace FenroNor.PlantToolsLogWatcher.Core.Analysis;

/// <summary>
/// Groups tool <see cref="Session"/>s into overall <see cref="LogRun"/>s.
/// Sessions sharing a log file form one cluster; a standalone or fallback tool is its own run;
/// clusters of <em>different</em> families starting within the window are linked into one run.
/// </summary>
public static class RunGrouper
{
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(60);

    public static IReadOnlyList<LogRun> Group(IEnumerable<Session> sessions, TimeSpan? window = null)
    {
        if (sessions is null) throw new ArgumentNullException(nameof(sessions));
        var span = window ?? DefaultWindow;

        var runs = new List<LogRun>();
        var hostCandidates = new List<FileCluster>();

        foreach (var cluster in ClusterByFile(sessions))
        {
            // Standalone and fallback tools never join a multi-tool run, even when they start
            // inside the window.
            if (cluster.Tool.IsStandaloneExe || cluster.Tool.IsFallback)
                runs.Add(ToRun(new[] { cluster }, false));
            else
                hostCandidates.Add(cluster);
        }

        var current = new List<FileCluster>();
        var currentFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ordering by display name makes grouping repeatable when several clusters start at the
        // same instant.
        foreach (var candidate in hostCandidates.OrderBy(c => c.Start).ThenBy(c => c.Tool.DisplayName, StringComparer.Ordinal))
        {
            var family = LogFileNaming.GetFamilyKey(candidate.Tool);
            // The window is measured from the run's first cluster, not the previous one, so a
            // chain of clusters each 40 s apart still splits after 60 s. A second cluster of a
            // family already present always starts a new run.
            var startsNewRun = current.Count > 0
                && (candidate.Start - current[0].Start > span || currentFamilies.Contains(family));

            if (startsNewRun)
            {
                // A run is host-grouped only when it links clusters of at least two families.
                runs.Add(ToRun(current, isHostGrouped: currentFamilies.Count > 1));
                current = new List<FileCluster>();
                currentFamilies.Clear();
            }

            current.Add(candidate);
            currentFamilies.Add(family);
        }

        if (current.Count > 0)
            runs.Add(ToRun(current, isHostGrouped: currentFamilies.Count > 1));

        // Newest runs come first.
        return runs.OrderByDescending(r => r.Start).ToList();
    }

    /// <summary>
    /// A system whose host writes per-session files (<c>…-YYYYMMDD-HHmmssSSS.log</c>) plus a
    /// stable file is as one system as it writes: all of its file keys cluster together.
    /// </summary>
    private static IEnumerable<FileCluster> ClusterByFile(IEnumerable<Session> sessions)
    {
        var clusters = new List<FileCluster>();
        var byFileKey = new Dictionary<string, FileCluster>(StringComparer.OrdinalIgnoreCase);

        foreach (var session in sessions.OrderBy(s => s.Start).ThenBy(s => s.Tool.DisplayName, StringComparer.Ordinal))
        {
            // Sessions without a FileKeys list fall back to their single FileKey.
            var keys = session.FileKeys.Count > 0 ? session.FileKeys : new[] { session.FileKey };
            // When a session's keys hit several existing clusters, only the first match is used.
            // The other clusters stay separate, but their keys are remapped to this cluster below.
            var cluster = keys.Select(k => byFileKey.TryGetValue(k, out var existing) ? existing : null)
                              .FirstOrDefault(c => c is not null);

            if (cluster is null)
            {
                // The cluster's tool is that of its earliest session; later sessions of other
                // tools sharing a file join under it.
                cluster = new FileCluster(session.Tool);
                clusters.Add(cluster);
            }

            cluster.Sessions.Add(session);
            foreach (var key in keys)
            {
                cluster.FileKeys.Add(key);
                byFileKey[key] = cluster;
            }
        }

        return clusters;
    }

    private sealed class FileCluster
    {
        public FileCluster(ToolRef tool) => Tool = tool;

        public ToolRef Tool { get; }
        public List<Session> Sessions { get; } = new();
        public HashSet<string> FileKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Recomputed on each read, so it reflects sessions added after the cluster was created.
        /// </summary>
        public DateTime Start => Sessions.Min(s => s.Start);
    }

    private static LogRun ToRun(IReadOnlyList<FileCluster> clusters, bool isHostGrouped)
    {
        var sessions = clusters.SelectMany(c => c.Sessions).OrderBy(s => s.Start).ToList();
        // A run counts as still active if any session's first file is active. Its End is then
        // null, because sessions that are still running may have no End. Otherwise a session
        // without an end line ends at its LastActivity.
        var anyActive = sessions.Any(s => s.FirstEntry?.File.IsActive ?? false);

        return new LogRun
        {
            Id = sessions[0].FileKey,
            Sessions = sessions,
            FileKeys = clusters.SelectMany(c => c.FileKeys).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Start = sessions[0].Start,
            LastActivity = sessions.Max(s => s.LastActivity),
            End = anyActive ? null : sessions.Max(s => s.End ?? s.LastActivity),
            Tools = sessions.Select(s => s.Tool).Distinct().ToList(),
            EntryCount = sessions.Sum(s => s.EntryCount),
            ErrorCount = sessions.Sum(s => s.ErrorCount),
            WarnCount = sessions.Sum(s => s.WarnCount),
            IsHostGrouped = isHostGrouped,
            IsActive = anyActive
        };
    }
}
