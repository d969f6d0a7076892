/*
 * Holds the row shape of a recorded run, the result of a timing comparison, and a per-path diff
 * between two manifests given as path-to-hash maps.
 */
namespace TestBench.Core.History;

public sealed record RunRecord(long Id, string ProjectPath, long StartedUtcTicks, long FinishedUtcTicks, int Passed,
    int Failed, int Skipped, bool DidBuild, long? ManifestId, string? Agent, string? Note);

public sealed record TestTiming(double LatestMs, double MedianMs, int SampleSize, bool IsRegression, double ChangePercent);

public sealed record FileChange(string Path, string Kind)
{
    public override string ToString() => $"{Kind,-9} {Path}";

    /// <summary>
    /// Paths come out in ordinal order: missing before is added, missing after is deleted,
    /// different hashes are modified, and equal hashes are left out.
    /// </summary>
    public static IReadOnlyList<FileChange> Between(IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after) =>
        before.Keys.Union(after.Keys).Order(StringComparer.Ordinal)
            .Select(path => (before.GetValueOrDefault(path), after.GetValueOrDefault(path)) switch
            {
                (null, _) => new FileChange(path, "added"),
                (_, null) => new FileChange(path, "deleted"),
                var (old, now) when old != now => new FileChange(path, "modified"),
                _ => null,
            })
            .OfType<FileChange>().ToList();
}
