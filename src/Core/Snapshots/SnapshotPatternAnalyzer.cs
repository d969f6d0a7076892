/*
 * Looks for difference lines shared by several changed snapshots, so that one decision can settle
 * all of them. It also picks out the changes whose differences are all among those patterns.
 */
namespace TestBench.Core.Snapshots;

public sealed record SnapshotPattern(string Difference, int SnapshotCount)
{
    public override string ToString() => $"{Difference}  (in {SnapshotCount} snapshot(s))";
}

/// <summary>Finds the same difference repeated across changed snapshots, so one review settles them all.</summary>
public static class SnapshotPatternAnalyzer
{
    /// <summary>
    /// Distinct counts a line at most once per snapshot, and new snapshots take no part. With
    /// minimumRepeats 2, a line found in 3 snapshots becomes a pattern with count 3. Results run
    /// from most frequent to least, with ties in ordinal text order.
    /// </summary>
    public static IReadOnlyList<SnapshotPattern> FindPatterns(IReadOnlyList<SnapshotChange> changes, int minimumRepeats) =>
        changes.Where(c => !c.IsNew)
            .SelectMany(c => c.Differences.Distinct())
            .GroupBy(d => d)
            .Where(g => g.Count() >= minimumRepeats)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new SnapshotPattern(g.Key, g.Count()))
            .ToList();

    public static IReadOnlyList<SnapshotChange> ChangesFullyExplainedBy(IEnumerable<SnapshotPattern> patterns,
        IReadOnlyList<SnapshotChange> changes)
    {
        var known = patterns.Select(p => p.Difference).ToHashSet(StringComparer.Ordinal);
        // A change with an empty Differences list passes All and so counts as explained.
        return changes.Where(c => !c.IsNew && c.Differences.All(known.Contains)).ToList();
    }
}
