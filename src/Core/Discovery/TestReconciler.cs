/*
 * Pairs statically discovered test names with the names the runner reported, comparing both
 * ordinally.
 */
using TestBench.Core.Model;

namespace TestBench.Core.Discovery;

public sealed record ReconciledTest(string FullyQualifiedName, bool HasRun, bool IsRuntimeOnly);

/// <summary>Matches statically discovered tests with the runner's results by fully qualified name.</summary>
public static class TestReconciler
{
    public static IReadOnlyList<ReconciledTest> Reconcile(IReadOnlyList<DiscoveredTest> discovered, IReadOnlyList<TestResult> results)
    {
        var known = discovered.Select(t => t.FullyQualifiedName).ToHashSet(StringComparer.Ordinal);
        var ran = results.Select(r => r.FullyQualifiedName).ToHashSet(StringComparer.Ordinal);
        // Discovered names come first, with HasRun set by membership in the results. Names only
        // the runner reported follow as runtime-only. The sets collapse duplicate names.
        return known.Select(name => new ReconciledTest(name, ran.Contains(name), false))
            .Concat(ran.Where(name => !known.Contains(name)).Select(name => new ReconciledTest(name, true, true)))
            .ToList();
    }
}
