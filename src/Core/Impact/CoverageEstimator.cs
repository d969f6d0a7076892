/*
 * Turns an ImpactMap into a coverage summary: the files whose types no test reaches, and the ten
 * non-test types reached by the most tests.
 */
namespace TestBench.Core.Impact;

public sealed record UnreachedFile(string Path, IReadOnlyList<string> Types);

public sealed record BlastRadius(string Type, int TestCount);

public sealed record CoverageEstimate(string Summary, IReadOnlyList<UnreachedFile> UnreachedFiles,
    IReadOnlyList<BlastRadius> HighestBlastRadius);

/// <summary>Estimates reachability from an impact map: what no test gets to, and what most tests depend on.</summary>
public static class CoverageEstimator
{
    public static CoverageEstimate Estimate(ImpactMap map)
    {
        // A test name minus its last segment is its class, so Ns.FooTests.Adds gives Ns.FooTests;
        // these classes are left out of the non-test types.
        var testClasses = map.TypesByTest.Keys.Select(t => t[..t.LastIndexOf('.')]).ToHashSet(StringComparer.Ordinal);
        var testsByType = map.TypesByTest.SelectMany(t => t.Value).CountBy(type => type).ToDictionary();
        var types = map.TypesByFile.SelectMany(f => f.Value).Where(t => !testClasses.Contains(t)).Distinct().ToList();
        // Files declaring no type are skipped; a file counts as unreached only if none of its
        // types is reached by any test.
        var unreached = map.TypesByFile.Where(f => f.Value.Count > 0 && !f.Value.Any(testsByType.ContainsKey))
            .OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => new UnreachedFile(f.Key, f.Value)).ToList();
        var radius = types.Where(testsByType.ContainsKey)
            .Select(t => new BlastRadius(t, testsByType[t]))
            .OrderByDescending(b => b.TestCount).ThenBy(b => b.Type, StringComparer.Ordinal).Take(10).ToList();
        var summary = $"{types.Count(testsByType.ContainsKey)} of {types.Count} non-test type(s) reachable from " +
                      $"{map.TypesByTest.Count} test(s); {unreached.Count} of {map.TypesByFile.Count(f => f.Value.Count > 0)} " +
                      "file(s) reached by no test.";
        return new CoverageEstimate(summary, unreached, radius);
    }
}
