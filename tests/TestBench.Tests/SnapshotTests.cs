/*
 * Covers snapshot review through the CLI and the two helpers behind it. Pending lays out
 * received/verified file pairs in a workspace folder, and the CLI tests review, accept or reject
 * them. The unit tests call the pattern analyzer and the line diff directly. Accepting overwrites
 * each *.verified.txt with its *.received.txt, and rejecting deletes the received file.
 */
using TestBench.Core;
using TestBench.Core.Snapshots;

namespace TestBench.Tests;

public class SnapshotTests
{
    // One new snapshot, two sharing one change, one with an unrelated change, one unchanged.
    private static string Pending(Workspace work)
    {
        // A received file with no verified partner is reported as NEW.
        work.Write("s/New.received.txt", "Name: x\n");
        // Both pairs differ only in "Version: 1" → "Version: 2", so that difference repeats.
        foreach (var name in new[] { "a/One", "a/Two" })
        {
            work.Write($"s/{name}.verified.txt", $"Name: {name}\nVersion: 1\n");
            work.Write($"s/{name}.received.txt", $"Name: {name}\nVersion: 2\n");
        }
        // Every line differs here, which gives a change that no repeated pattern covers.
        work.Write("s/Long.verified.txt", string.Join("\n", Enumerable.Range(0, 12)));
        work.Write("s/Long.received.txt", string.Join("\n", Enumerable.Range(100, 12)));
        // An identical pair is not a change, so the review counts 4 rather than 5.
        work.Write("s/Same.verified.txt", "same");
        work.Write("s/Same.received.txt", "same");
        return work.At("s");
    }

    [Fact]
    public async Task Review_lists_changes_and_repeated_patterns()
    {
        using var work = new Workspace();
        var (exit, output) = await work.Cli("snapshots", "--dir", Pending(work));
        Assert.Equal(0, exit);
        output.Shows("Snapshot Changes: 4", "NEW      New.verified.txt\n             + Name: x",
            "CHANGED  " + Path.Combine("a", "One.verified.txt"), "... and 2 more");
        Assert.DoesNotContain("Same", output);
        // One and Two are both explained by the Version pattern alone. Without --accept-all or
        // --reject-all, the review leaves the files untouched.
        output.Shows("Repeated changes:\n  \"Version: 1\" → \"Version: 2\"", "2 of 2 can be accepted on this pattern alone",
            "Nothing changed. Pass --accept-all or --reject-all");
        // With no folder given, the command exits 2; -p also names the folder.
        Assert.Equal(2, (await work.Cli("snapshots")).Exit);
        Assert.Contains("Snapshot Changes: 4", (await work.Cli("snapshots", "-p", work.At("s"))).Out);
    }

    [Fact]
    public async Task Accept_all_replaces_the_verified_files()
    {
        using var work = new Workspace();
        var root = Pending(work);
        Assert.Contains("Accepted 4 snapshot(s).", (await work.Cli("snapshots", "--dir", root, "--accept-all")).Out);
        // The verified file now holds the received text.
        Assert.Equal("Name: a/One\nVersion: 2\n", File.ReadAllText(work.At("s/a/One.verified.txt")));
        Assert.Contains("No pending snapshot changes.", (await work.Cli("snapshots", "--dir", root)).Out);
    }

    [Fact]
    public async Task Reject_all_deletes_the_received_files()
    {
        using var work = new Workspace();
        Assert.Contains("Rejected 4 snapshot(s).", (await work.Cli("snapshots", "--dir", Pending(work), "--reject-all")).Out);
        Assert.False(File.Exists(work.At("s/a/One.received.txt")));
        Assert.Equal("Name: a/One\nVersion: 1\n", File.ReadAllText(work.At("s/a/One.verified.txt")));
    }

    [Fact]
    public void Patterns_count_changed_snapshots_and_explain_those_fully_covered()
    {
        SnapshotChange Change(string name, bool isNew, params string[] differences) => new(name, "", "", isNew, differences);
        // Patterns count changed snapshots rather than occurrences and skip new ones. "x" is in a
        // and b (c is new), giving 2, and "y" is in a and twice in d, also giving 2.
        var changes = new[] { Change("a", false, "x", "y"), Change("b", false, "x"), Change("c", true, "x", "y"), Change("d", false, "y", "y") };
        var patterns = SnapshotPatternAnalyzer.FindPatterns(changes, minimumRepeats: 2);
        Assert.Equal([new SnapshotPattern("x", 2), new SnapshotPattern("y", 2)], patterns);
        // Only b has every difference equal to "x". With both patterns, a, b and d are fully
        // covered, while the new c is still excluded.
        Assert.Equal(["b"], SnapshotPatternAnalyzer.ChangesFullyExplainedBy([patterns[0]], changes).Select(c => c.Name));
        Assert.Equal(["a", "b", "d"], SnapshotPatternAnalyzer.ChangesFullyExplainedBy(patterns, changes).Select(c => c.Name));
    }

    /// <summary>
    /// The replaced line b is paired with B, c is removed, e is added, and the unchanged a and d
    /// are omitted.
    /// </summary>
    [Fact]
    public void Line_diff_pairs_replaced_lines_in_order() =>
        Assert.Equal(["\"b\" → \"B\"", "- c", "+ e"], LineDiff.Compare("a\nb\nc\nd", "a\nB\nd\ne"));
}
