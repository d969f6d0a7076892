/*
 * Lists the files that changed since a test's most recent pass and narrows them to the ones an
 * impact map says the test reaches. The comparison target is the latest recorded run's manifest
 * or, when a source root is given, the files currently on disk.
 */
using TestBench.Core.History;
using TestBench.Core.Impact;
using TestBench.Core.Model;

namespace TestBench.Core.Diagnostics;

public sealed record CulpritReport(string FullyQualifiedName, DateTime? LastPassedUtc, long? LastPassingRunId, string? Note,
    IReadOnlyList<string> SuspectFiles, IReadOnlyList<FileChange> ChangedFiles)
{
    public bool HasSuspects => SuspectFiles.Count > 0;
}

/// <summary>Explains a failure by what changed since the test last passed.</summary>
public static class CulpritAnalyzer
{
    public static CulpritReport Explain(RunHistoryStore store, ImpactMap? map, string test, string? sourceRoot)
    {
        var outcomes = store.Outcomes(test);
        if (outcomes.Count == 0) return new CulpritReport(test, null, null, $"No recorded result for {test}.", [], []);
        if (outcomes.LastOrDefault(o => o.Status == TestStatus.Passed).Run is not { } passed)
            return new CulpritReport(test, null, null, $"{test} has not passed in any recorded run.", [], []);

        var passedUtc = new DateTime(passed.StartedUtcTicks, DateTimeKind.Utc);
        // A source root makes the live files the target, so the latest run's manifest is only
        // looked up without one.
        var now = sourceRoot is null ? store.LatestRun()?.ManifestId : null;
        if (passed.ManifestId is null || (sourceRoot is null && now is null))
            return new CulpritReport(test, passedUtc, passed.Id, "Its runs captured no source, so no changes can be listed.", [], []);

        var changes = FileChange.Between(store.Manifest(passed.ManifestId), sourceRoot is null
            ? store.Manifest(now)
            : RunRecorder.ReadTree(sourceRoot).ToDictionary(f => f.Path, f => f.Hash));
        var reached = map is null || sourceRoot is null
            ? []
            : map.FilesReachedBy(test).Select(f => Path.GetRelativePath(sourceRoot, f).Replace('\\', '/')).ToHashSet();
        var note = changes.Count == 0 ? "No file changed since then." : null;
        return new CulpritReport(test, passedUtc, passed.Id, note,
            changes.Where(c => reached.Contains(c.Path)).Select(c => c.Path).ToList(), changes);
    }
}
