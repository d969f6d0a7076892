/*
 * Reports tests whose pass/fail result flipped between consecutive captured runs while the code
 * they depend on stayed the same. Detect builds each test's per-run outcome sequence and asks
 * SameCode about each adjacent pair. SameCode compares the manifests directly or, given an impact
 * map and a source root, only the files the test reaches.
 */
using TestBench.Core.History;
using TestBench.Core.Impact;
using TestBench.Core.Model;

namespace TestBench.Core.Diagnostics;

public sealed record FlakyTest(string Name, int Flips, int Runs, IReadOnlyList<string> Evidence)
{
    public string Summary() => $"{Name}: {Flips} flip(s) over {Runs} run(s)";
}

public sealed record FlakyReport(string Summary, IReadOnlyList<FlakyTest> Tests);

/// <summary>Finds tests that changed between passing and failing while their code stayed the same.</summary>
public sealed class FlakyDetector(HistoryDatabase database)
{
    private readonly RunHistoryStore store = new(database);

    public FlakyReport Detect(string? project, int scan, ImpactMap? map, string? sourceRoot)
    {
        // Runs without a manifest are left out because SameCode would have nothing to compare for
        // them.
        var runs = store.Runs(project, scan).Where(r => r.ManifestId is not null).ToList();
        // Per test, its status in each run, failed if any of its rows failed.
        var byTest = runs.SelectMany(run => store.Results(run.Id)
                .Where(r => r.Status is TestStatus.Passed or TestStatus.Failed)
                .GroupBy(r => r.FullyQualifiedName)
                .Select(g => (Test: g.Key, Run: run, Failed: g.Any(r => r.Status == TestStatus.Failed))))
            .GroupBy(o => o.Test);

        List<FlakyTest> flaky = [];
        foreach (var test in byTest)
        {
            var outcomes = test.ToList();
            List<string> evidence = [];
            for (var i = 1; i < outcomes.Count; i++)
            {
                var (a, b) = (outcomes[i - 1], outcomes[i]);
                // A flip counts only between neighbours in this sequence; P, F, F, P with
                // unchanged code gives two flips over four runs.
                if (a.Failed == b.Failed || !SameCode(test.Key, a.Run, b.Run, map, sourceRoot)) continue;
                evidence.Add($"run {a.Run.Id} {(a.Failed ? "failed" : "passed")} → run {b.Run.Id} {(b.Failed ? "failed" : "passed")}, " +
                             "code unchanged");
            }
            if (evidence.Count > 0) flaky.Add(new FlakyTest(test.Key, evidence.Count, outcomes.Count, evidence));
        }
        return new FlakyReport($"{flaky.Count} flaky test(s) across {runs.Count} captured run(s).",
            flaky.OrderByDescending(t => t.Flips).ThenBy(t => t.Name, StringComparer.Ordinal).ToList());
    }

    // The same manifest; or, with a map and root, the same content for every file the test reaches.
    private bool SameCode(string test, RunRecord a, RunRecord b, ImpactMap? map, string? sourceRoot)
    {
        if (a.ManifestId == b.ManifestId) return true;
        // A test missing from the map has no known file set, so differing manifests count as
        // different code.
        if (map is null || sourceRoot is null || !map.TypesByTest.ContainsKey(test)) return false;
        var (before, after) = (store.Manifest(a.ManifestId), store.Manifest(b.ManifestId));
        return map.FilesReachedBy(test).Select(f => Path.GetRelativePath(sourceRoot, f).Replace('\\', '/'))
            .All(f => before.GetValueOrDefault(f) == after.GetValueOrDefault(f));
    }
}
