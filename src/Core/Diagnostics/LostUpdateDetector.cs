using TestBench.Core.History;

namespace TestBench.Core.Diagnostics;

public sealed record LostUpdate(string Path, long LostRunId, string? LostAgent, long OverwritingRunId, string? OverwritingAgent,
    long RestoredRunId)
{
    public bool IsCrossAgent => LostAgent is not null && OverwritingAgent is not null && LostAgent != OverwritingAgent;

    public string Describe() =>
        $"run {LostRunId} ({LostAgent ?? "unknown agent"}) changed it; run {OverwritingRunId} ({OverwritingAgent ?? "unknown agent"}) " +
        $"later put back the content of run {RestoredRunId}, discarding that change.";
}

public sealed record LostUpdateReport(int RunsExamined, IReadOnlyList<string> Agents, IReadOnlyList<LostUpdate> LostUpdates, string? Note)
{
    public IReadOnlyList<LostUpdate> CrossAgent => LostUpdates.Where(l => l.IsCrossAgent).ToList();
}

/// <summary>Finds work that one run wrote and a later run silently put back to earlier content.</summary>
public sealed class LostUpdateDetector(HistoryDatabase database)
{
    private readonly RunHistoryStore store = new(database);

    public LostUpdateReport Detect(string? project, int scan)
    {
        var runs = store.Runs(project, scan).Where(r => r.ManifestId is not null).ToList();
        List<LostUpdate> losses = [];
        // Each captured root has its own file history: for every path, the versions in the order runs wrote them.
        foreach (var group in runs.GroupBy(r => store.ManifestRoot(r.ManifestId)))
        {
            Dictionary<string, List<(string Hash, RunRecord Run)>> versions = [];
            foreach (var run in group)
            {
                foreach (var (path, hash) in store.Manifest(run.ManifestId))
                {
                    if (!versions.TryGetValue(path, out var history)) versions[path] = history = [];
                    if (history.Count > 0 && history[^1].Hash == hash) continue;
                    // Putting back an earlier version discards the newer one that stood until now.
                    var restored = history.FindLastIndex(v => v.Hash == hash);
                    if (restored >= 0)
                        losses.Add(new LostUpdate(path, history[^1].Run.Id, history[^1].Run.Agent, run.Id, run.Agent, history[restored].Run.Id));
                    history.Add((hash, run));
                }
            }
        }
        return new LostUpdateReport(runs.Count,
            runs.Select(r => r.Agent).OfType<string>().Distinct().Order(StringComparer.Ordinal).ToList(),
            losses, runs.Count == 0 ? "No recorded run captured its source." : null);
    }
}
