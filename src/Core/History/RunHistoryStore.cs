/*
 * Reads the tables written by RunRecorder back into RunRecord and TestResult values through
 * HistoryDatabase.Query. Run lists come newest first by id, except Runs, which narrows to one
 * project and returns oldest first. Outcomes builds on Runs to give one status and duration per
 * run for a single test, and Timing compares the latest passing duration with earlier ones.
 */
using Microsoft.Data.Sqlite;
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>Reads recorded runs, results, manifests and file contents.</summary>
public sealed class RunHistoryStore(HistoryDatabase database)
{
    /// <summary>
    /// ReadRun reads these by position, so the order here must match its column indexes.
    /// </summary>
    private const string RunColumns =
        "id, project, started_ticks, finished_ticks, passed, failed, skipped, did_build, manifest_id, agent, note";

    public IReadOnlyList<RunRecord> RecentRuns(int limit) =>
        database.Query($"SELECT {RunColumns} FROM runs ORDER BY id DESC LIMIT $0", ReadRun, limit);

    public RunRecord? LatestRun() => RecentRuns(1).FirstOrDefault();

    public RunRecord? Run(long id) => database.Query($"SELECT {RunColumns} FROM runs WHERE id = $0", ReadRun, id).FirstOrDefault();

    // The latest runs of the project (a run whose project is the filter or lies under it), oldest first.
    public IReadOnlyList<RunRecord> Runs(string? project, int limit)
    {
        var filter = project is null ? null : Path.GetFullPath(project);
        // Filtering happens in memory on full paths with ordinal comparison: /src/App matches
        // /src/App and /src/App/T.csproj but not /src/AppOld/T.csproj; the newest limit runs are
        // kept, then reversed to oldest first.
        return database.Query($"SELECT {RunColumns} FROM runs ORDER BY id DESC", ReadRun)
            .Where(r => filter is null || r.ProjectPath == filter ||
                        r.ProjectPath.StartsWith(filter.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            .Take(limit).Reverse().ToList();
    }

    public IReadOnlyList<TestResult> Results(long runId) => database.Query(
        "SELECT fqn, name, status, duration_ms, error_message, stack_trace, output FROM results WHERE run_id = $0 ORDER BY rowid",
        r => new TestResult(r.GetString(0), r.GetString(1), Enum.Parse<TestStatus>(r.GetString(2)),
            TimeSpan.FromMilliseconds(r.GetDouble(3)), Text(r, 4), Text(r, 5), Text(r, 6)), runId);

    /// <summary>
    /// A null manifestId binds as NULL, which matches no row, so the dictionary is empty.
    /// </summary>
    public IReadOnlyDictionary<string, string> Manifest(long? manifestId) => database.Query(
        "SELECT path, hash FROM manifest_files WHERE manifest_id = $0", r => (r.GetString(0), r.GetString(1)), manifestId)
        .ToDictionary(f => f.Item1, f => f.Item2, StringComparer.Ordinal);

    public string? ManifestRoot(long? manifestId) =>
        database.Query("SELECT root FROM manifests WHERE id = $0", r => r.GetString(0), manifestId).FirstOrDefault();

    public byte[]? Blob(string hash) =>
        database.Query("SELECT content FROM blobs WHERE hash = $0", r => (byte[])r[0], hash).FirstOrDefault();

    // One entry per run holding the test (by fqn or name), oldest first; a run failed it if any matching row failed.
    internal IReadOnlyList<(RunRecord Run, TestStatus Status, double DurationMs)> Outcomes(string test, string? project = null)
    {
        var rows = database.Query("SELECT run_id, status, duration_ms FROM results WHERE fqn = $0 OR name = $0",
                r => (Id: r.GetInt64(0), Status: Enum.Parse<TestStatus>(r.GetString(1)), Ms: r.GetDouble(2)), test)
            .ToLookup(r => r.Id);
        return Runs(project, int.MaxValue).Where(run => rows.Contains(run.Id)).Select(run =>
        {
            var matching = rows[run.Id].ToList();
            // Failed outranks Passed, which outranks anything else; rows Passed 10 ms and Failed 5
            // ms in one run give Failed with 15 ms.
            var status = matching.Any(r => r.Status == TestStatus.Failed) ? TestStatus.Failed
                : matching.Any(r => r.Status == TestStatus.Passed) ? TestStatus.Passed : matching[0].Status;
            return (run, status, matching.Sum(r => r.Ms));
        }).ToList();
    }

    // The latest passing duration against the median of up to 20 earlier passing ones.
    public TestTiming? Timing(string test)
    {
        var passing = Outcomes(test).Where(o => o.Status == TestStatus.Passed).Select(o => o.DurationMs).ToList();
        if (passing.Count < 2) return null;
        var latest = passing[^1];
        var earlier = passing.Take(passing.Count - 1).TakeLast(20).Order().ToList();
        var median = earlier.Count % 2 == 1
            ? earlier[earlier.Count / 2]
            : (earlier[earlier.Count / 2 - 1] + earlier[earlier.Count / 2]) / 2;
        // Example: earlier passes of 10, 12 and 14 ms give a median of 12; a latest of 40 ms is at
        // least 18 ms and 28 ms slower, so it is a regression with a change of 233.3 percent.
        // Fewer than three earlier samples never count, and a zero median reports a change of 0.
        var isRegression = earlier.Count >= 3 && latest >= median * 1.5 && latest - median >= 20;
        return new TestTiming(latest, median, earlier.Count, isRegression, median > 0 ? (latest - median) / median * 100 : 0);
    }

    private static RunRecord ReadRun(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3),
        r.GetInt32(4), r.GetInt32(5), r.GetInt32(6), r.GetBoolean(7), r.IsDBNull(8) ? null : r.GetInt64(8), Text(r, 9), Text(r, 10));

    private static string? Text(SqliteDataReader r, int column) => r.IsDBNull(column) ? null : r.GetString(column);
}
