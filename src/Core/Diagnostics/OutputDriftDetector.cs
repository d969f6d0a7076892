/*
 * Compares the recorded output and error messages of two runs test by test, and stores named
 * baseline runs to compare against. Every public comparison reduces to the private Compare; they
 * differ only in how the earlier run is chosen: a given id, the previous run of the same project,
 * or a baseline's run.
 */
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Core.Diagnostics;

public sealed record OutputDrift(string Name, TestStatus Before, TestStatus After, IReadOnlyList<string> Diff)
{
    /// <summary>
    /// Silent drift is a change in text while the test kept passing.
    /// </summary>
    public bool IsSilent => Before == TestStatus.Passed && After == TestStatus.Passed;

    /// <summary>
    /// Gives "A (Passed)" when the status held and "A (Passed → Failed)" when it changed.
    /// </summary>
    public string Summary() => Before == After ? $"{Name} ({After})" : $"{Name} ({Before} → {After})";
}

public sealed record DriftReport(long AfterRunId, long? BeforeRunId, string? BaselineName, string Summary,
    IReadOnlyList<OutputDrift> Drifts, IReadOnlyList<string> AddedTests);

public sealed record BaselineRecord(string Name, long RunId, long CreatedUtcTicks, string? Note);

/// <summary>Finds tests whose output or message changed between two runs, and keeps named baseline runs.</summary>
public sealed class OutputDriftDetector(HistoryDatabase database)
{
    private readonly RunHistoryStore store = new(database);

    public DriftReport Compare(long before, long after) => Compare(before, after, null);

    public DriftReport AgainstPrevious(long after)
    {
        var run = store.Run(after) ?? throw new ArgumentException($"No run {after} in {database.DatabasePath}.");
        // The previous run is the last one returned for the project with a smaller id. When there
        // is none, the result is an empty report rather than an error.
        return store.Runs(run.ProjectPath, int.MaxValue).LastOrDefault(r => r.Id < after && r.ProjectPath == run.ProjectPath) is { } previous
            ? Compare(previous.Id, after, null)
            : new DriftReport(after, null, null, $"Run {after} has no earlier run of the same project.", [], []);
    }

    public DriftReport? CompareToBaseline(long after, string name) =>
        ListBaselines().FirstOrDefault(b => b.Name == name) is { } baseline ? Compare(baseline.RunId, after, name) : null;

    public BaselineRecord SetBaseline(long runId, string? name, string? note)
    {
        var record = new BaselineRecord(name ?? "default", runId, DateTime.UtcNow.Ticks, note);
        // A missing name is stored as "default"; INSERT OR REPLACE overwrites a row that clashes
        // on a unique key instead of failing.
        database.Execute("INSERT OR REPLACE INTO baselines(name, run_id, created_ticks, note) VALUES ($0, $1, $2, $3)",
            record.Name, record.RunId, record.CreatedUtcTicks, record.Note);
        return record;
    }

    public IReadOnlyList<BaselineRecord> ListBaselines() => database.Query(
        "SELECT name, run_id, created_ticks, note FROM baselines ORDER BY name",
        r => new BaselineRecord(r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.IsDBNull(3) ? null : r.GetString(3)));

    private DriftReport Compare(long before, long after, string? baselineName)
    {
        // Tests are matched by display name and the first row per name wins, so duplicate names
        // cannot make ToDictionary throw.
        var old = store.Results(before).DistinctBy(r => r.DisplayName).ToDictionary(r => r.DisplayName);
        var now = store.Results(after).DistinctBy(r => r.DisplayName).ToList();
        // Only a change in output or error text counts; a status change with identical text is not
        // a drift. Tests present only in the earlier run are not reported.
        var drifts = now.Where(r => old.TryGetValue(r.DisplayName, out var o) && (o.Output != r.Output || o.ErrorMessage != r.ErrorMessage))
            .Select(r => new OutputDrift(r.DisplayName, old[r.DisplayName].Status, r.Status,
                LineDiff.Compare(old[r.DisplayName].Output, r.Output).Concat(LineDiff.Compare(old[r.DisplayName].ErrorMessage, r.ErrorMessage)).ToList()))
            .ToList();
        var added = now.Where(r => !old.ContainsKey(r.DisplayName)).Select(r => r.DisplayName).ToList();
        return new DriftReport(after, before, baselineName,
            $"{drifts.Count} test(s) with changed output ({drifts.Count(d => d.IsSilent)} still passing), {added.Count} new.",
            drifts, added);
    }
}
