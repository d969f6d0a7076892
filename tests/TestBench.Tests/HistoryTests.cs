/*
 * Tests the run history. The run command should store each source snapshot once and warn when a
 * test slows down, and history should list runs newest first. Replay should write out or rerun an
 * archived tree. RunHistoryStore should filter by project, fold theory cases and apply its timing
 * thresholds.
 */
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Tests;

public class HistoryTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Run_records_the_source_once_and_warns_of_a_slower_test()
    {
        using var work = new Workspace();
        // The first run archives 5 files as manifest 1. A second run with unchanged source reuses
        // manifest 1 and writes 0 rows.
        var (exit, output) = await work.Cli("run", "-p", work.Tests, "--db", work.Db, "--agent", "alice", "--note", "first");
        Assert.Equal(0, exit);
        Assert.Contains($"Captured 5 source file(s) from {work.Root} (manifest 1, 5 row(s) written).", output);
        Assert.Contains("(manifest 1, 0 row(s) written)", (await work.Cli("run", "-p", work.Tests, "--db", work.Db)).Out);
        work.Record("alice", Start, ("Calc.Tests.CalculatorTests.Adds", TestStatus.Passed, null));

        // The Sleep block makes Adds about 300 ms slower. The old expression body after "=>" now
        // belongs to the new method Was, so the file still compiles. The changed source gives
        // manifest 2, and run 4 flags Adds as slower.
        work.Edit("Calc.Tests/CalculatorTests.cs", "public void Adds() =>", "public void Adds() { System.Threading.Thread.Sleep(300); } void Was() =>");
        (exit, output) = await work.Cli("run", "-p", work.Tests, "--db", work.Db);
        output.Shows("(manifest 2, 5 row(s) written)", "Checks on run 4:", "Slower: Calc.Tests.CalculatorTests.Adds");
    }

    [Fact]
    public async Task History_lists_runs_newest_first()
    {
        using var work = new Workspace();
        Assert.Contains("No recorded runs yet.", (await work.Cli("history", "--db", work.Db)).Out);
        work.Record(null, Start, ("N.T", TestStatus.Passed, null));
        // The second run comes 58 seconds after the first, which is still the same minute as
        // Start.
        work.Record(null, Start.AddSeconds(58), ("N.T", TestStatus.Failed, null));
        var lines = (await work.Cli("history", "--db", work.Db)).Out.Split('\n');
        // The newest run comes first. The list shows minutes only, so run 2 still prints Start's
        // minute.
        Assert.Matches($@"^\s+2\s+{Start.ToLocalTime():yyyy-MM-dd HH:mm}\s+1 failed\s+5\.00s  built", lines[0]);
        Assert.Matches(@"^\s+1 .* 1 passed ", lines[1]);
        Assert.Contains($"History: {work.Db} (", string.Join('\n', lines));
        Assert.Contains("bytes of source snapshots)", string.Join('\n', lines));
        // --limit 1 keeps only run 2, so run 1's "1 passed" disappears.
        Assert.DoesNotContain("1 passed", (await work.Cli("history", "--db", work.Db, "--limit", "1")).Out);
    }

    [Fact]
    public async Task Replay_materialize_writes_the_tree_and_keeps_local_edits()
    {
        using var work = new Workspace();
        work.Record(null, Start, ("N.T", TestStatus.Passed, null));
        var target = work.At("out");
        // --materialize-only writes the archived tree of run 1 (5 files) without running anything.
        var (exit, output) = await work.Cli("replay", "1", "--db", work.Db, "--materialize-only", "--out", target);
        Assert.Equal(0, exit);
        output.Shows($"Wrote 5 file(s) to {target}", "Test project: " + Path.Combine(target, "Calc.Tests"));

        // After a local edit, a second write leaves the file alone and reports the difference.
        // Only --overwrite restores it, rewriting just that 1 file.
        File.WriteAllText(Path.Combine(target, "Calc", "Calculator.cs"), "mine");
        output = (await work.Cli("replay", "1", "--db", work.Db, "--materialize-only", "--out", target)).Out;
        Assert.Contains("1 existing file(s) differ from the archive", output);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "Calc", "Calculator.cs")));
        output = (await work.Cli("replay", "1", "--db", work.Db, "--materialize-only", "--out", target, "--overwrite")).Out;
        Assert.Contains("Wrote 1 file(s)", output);
        Assert.Equal(File.ReadAllText(work.At("Calc/Calculator.cs")), File.ReadAllText(Path.Combine(target, "Calc", "Calculator.cs")));

        (exit, output) = await work.Cli("replay", "999", "--db", work.Db, "--materialize-only");
        // An unknown run number exits 2.
        Assert.Equal((2, true), (exit, output.Contains("No run 999")));
    }

    [Fact]
    public async Task Replay_reruns_an_archived_tree_and_reports_what_differs()
    {
        using var work = new Workspace();
        // Gated passes only when GATE is 1, and Fails always fails.
        work.Write("Calc.Tests/GateTests.cs", """
            namespace Calc.Tests;
            public class GateTests
            {
                [Xunit.Fact] public void Gated() => Xunit.Assert.Equal("1", System.Environment.GetEnvironmentVariable("GATE"));
                [Xunit.Fact] public void Fails() => Xunit.Assert.True(false);
            }
            """);
        // Run 1 sets GATE=1 and run 2 does not, so Gated passes only in run 1.
        await work.Cli("run", "-p", work.Tests, "--db", work.Db, "-e", "GATE=1");
        await work.Cli("run", "-p", work.Tests, "--db", work.Db);

        // Run 2 had 6 results: Adds, two Discounts cases, Divides, Gated and Fails. Its replay
        // reproduces every one of them, so the exit code is 0.
        var (exit, output) = await work.Cli("replay", "2", "--db", work.Db);
        Assert.Equal(0, exit);
        Assert.Contains("all 6 test(s) came out as archived", output);
        (exit, output) = await work.Cli("replay", "1", "--db", work.Db);
        // The replay runs without GATE=1, so Gated differs from its archived pass and the exit
        // code is 1. Fails failed both times and is not listed.
        Assert.Equal(1, exit);
        Assert.Contains("Calc.Tests.GateTests.Gated: archived Passed, replayed Failed", output);
        Assert.DoesNotContain("GateTests.Fails:", output);
    }

    [Fact]
    public void Store_rules_project_filter_theory_rows_and_timing_thresholds()
    {
        using var work = new Workspace();
        var recorder = new RunRecorder(work.Db, null);
        // Each name's full name is cut at '(', so "T(x: 1)" and "T(x: 2)" share the name "T".
        void Save(string project, params (string Name, TestStatus Status, double Ms)[] results) => recorder.SaveRun(new TestRun(
            results.Select(r => new TestResult(r.Name.Split('(')[0], r.Name, r.Status, TimeSpan.FromMilliseconds(r.Ms), null, null, null)).ToList(),
            Start, Start, false, ""), project, true, null, null, null);
        // Runs 1 to 3 belong to A/A.csproj: Two takes 10, 10 and 100 ms, while Small and Slow take
        // 10 ms each time. Run 4 belongs to A2, with Small at 25 ms and Slow at 30 ms. Run 5
        // belongs to B, where one case of T passes and one fails.
        for (var i = 0; i < 3; i++) Save(work.At("A/A.csproj"), ("Two", TestStatus.Passed, i == 2 ? 100 : 10), ("Small", TestStatus.Passed, 10), ("Slow", TestStatus.Passed, 10));
        Save(work.At("A2/A2.csproj"), ("Small", TestStatus.Passed, 25), ("Slow", TestStatus.Passed, 30));
        Save(work.At("B.csproj"), ("T(x: 1)", TestStatus.Passed, 1), ("T(x: 2)", TestStatus.Failed, 1));

        using var database = HistoryDatabase.Open(work.Db);
        var store = new RunHistoryStore(database);
        // Filtering by folder A matches A/A.csproj but not A2/A2.csproj. With a limit of 2 the
        // result holds the latest two runs, in ascending order.
        Assert.Equal([1L, 2, 3], store.Runs(work.At("A"), 10).Select(r => r.Id));
        Assert.Equal([2L, 3], store.Runs(work.At("A/A.csproj"), 2).Select(r => r.Id));
        // Both cases of T collapse into one outcome, which is Failed because one case failed.
        Assert.Equal(TestStatus.Failed, store.Outcomes("T").Single().Status);
        Assert.False(store.Timing("Two")!.IsRegression);
        Assert.False(store.Timing("Small")!.IsRegression);
        // Slow at 30 ms against the earlier 10 ms is a change of (30 - 10) / 10 = 200% and is
        // flagged. Small at +150% is not flagged, and neither is Two despite its jump to 100 ms.
        // Together these cases pin down where the store's thresholds lie.
        Assert.Equal((true, 200), (store.Timing("Slow")!.IsRegression, store.Timing("Slow")!.ChangePercent));
        // T yields no timing at all.
        Assert.Null(store.Timing("T"));
    }
}
