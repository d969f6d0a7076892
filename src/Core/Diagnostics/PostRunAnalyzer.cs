/*
 * Gathers warnings about one just-recorded run from three checks. These are lost updates where
 * this run did the overwriting, silent output drift against the project's previous run, and timing
 * regressions of the tests it ran.
 */
using TestBench.Core.History;

namespace TestBench.Core.Diagnostics;

public sealed record PostRunReport(IReadOnlyList<string> Warnings)
{
    public bool HasFindings => Warnings.Count > 0;
}

/// <summary>Checks a just-recorded run for discarded work, silent output changes and slower tests.</summary>
public static class PostRunAnalyzer
{
    public static PostRunReport Analyze(string? databasePath, long runId, string projectPath)
    {
        // The database is opened here and disposed of when Analyze returns.
        using var database = HistoryDatabase.Open(databasePath);
        var store = new RunHistoryStore(database);
        List<string> warnings = [];
        // Detect gets no project and a scan of 200, and only the losses this run caused are kept.
        warnings.AddRange(new LostUpdateDetector(database).Detect(null, 200).LostUpdates
            .Where(l => l.OverwritingRunId == runId).Select(l => $"Discarded work in {l.Path}: {l.Describe()}"));
        // AgainstPrevious throws when runId is not recorded, so Analyze throws too.
        warnings.AddRange(new OutputDriftDetector(database).AgainstPrevious(runId).Drifts
            .Where(d => d.IsSilent).Select(d => $"Output changed while still passing: {d.Name} (see testbench drift)"));
        foreach (var test in store.Results(runId).Select(r => r.FullyQualifiedName).Distinct())
            if (store.Timing(test) is { IsRegression: true } timing)
                warnings.Add($"Slower: {test} took {timing.LatestMs:F0} ms against a median of {timing.MedianMs:F0} ms " +
                             $"(+{timing.ChangePercent:F0}%)");
        return new PostRunReport(warnings);
    }
}
