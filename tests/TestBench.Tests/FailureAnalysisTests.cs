/*
 * Tests the why, broke and bisect commands and BisectService.FindTransition against a recorded
 * history. Broken builds that history: Adds passes in two runs, two files are edited, and Adds
 * fails in the third run. Bisect builds its own history with real CLI runs, so the archived trees
 * can be rebuilt and tested.
 */
using TestBench.Core.Diagnostics;
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Tests;

public class FailureAnalysisTests
{
    private const string Adds = "Calc.Tests.CalculatorTests.Adds", Discounts = "Calc.Tests.CalculatorTests.Discounts";
    /// <summary>
    /// A fixed UTC start with runs recorded hours apart gives the history a fixed order.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc);

    // Adds passes twice, then fails after Calculator.cs (which it reaches) and Notes.cs (which it does not) change.
    private static Workspace Broken()
    {
        var work = new Workspace();
        // Notes.cs is written before the first recorded run. It is therefore in the archive, and
        // its later edit shows as "modified".
        work.Write("Calc/Notes.cs", "namespace Calc; class Notes { }");
        work.Record("alice", Start, (Adds, TestStatus.Passed, null), (Discounts, TestStatus.Passed, null));
        work.Record("alice", Start.AddHours(1), (Adds, TestStatus.Passed, null), (Discounts, TestStatus.Passed, null));
        work.Edit("Calc/Calculator.cs", "a + b", "a - b");
        work.Edit("Calc/Notes.cs", "{ }", "{ int n; }");
        work.Record("bob", Start.AddHours(2), (Adds, TestStatus.Failed, null), (Discounts, TestStatus.Passed, null));
        return work;
    }

    [Fact]
    public async Task Why_names_the_changed_files_the_test_reaches()
    {
        using var work = Broken();
        // With -p the command can tell that Adds reaches Calculator.cs but not Notes.cs, so it
        // ranks Calculator.cs first. Without -p it only counts all changed files.
        var (exit, output) = await work.Cli("why", Adds, "-p", work.Tests, "--db", work.Db);
        Assert.Equal(0, exit);
        Assert.Matches(@"Last passed: \S+ \S+ \(run 2\)", output);
        output.Shows("Most likely cause (1 of 2 changed files this test depends on):\n  Calc/Calculator.cs\n",
            "modified  Calc/Notes.cs", "Timing: latest 5 ms, median 5 ms over 1 sample(s)");
        output = (await work.Cli("why", Adds, "--db", work.Db)).Out;
        Assert.Contains("All files changed since then: 2", output);
        Assert.DoesNotContain("Most likely cause", output);
        // A missing test name exits 2, while an unknown name is only reported.
        Assert.Equal(2, (await work.Cli("why", "--db", work.Db)).Exit);
        Assert.Contains("No recorded result for N.Nope.", (await work.Cli("why", "N.Nope", "--db", work.Db)).Out);
    }

    [Fact]
    public async Task Broke_names_the_runs_around_the_break()
    {
        using var work = Broken();
        // --limit 1 prints one changed file and counts the remaining one. The output ends by
        // suggesting the bisect command.
        var (exit, output) = await work.Cli("broke", Adds, "--db", work.Db, "--limit", "1");
        Assert.Equal(0, exit);
        Assert.Contains($"{Adds} last passed in run 2 and first failed in run 3; 2 file(s) changed between them.", output);
        Assert.Matches(@"Last passed:  run 2 at \S+ \S+", output);
        Assert.Matches(@"First failed: run 3 at \S+ \S+", output);
        output.Shows("modified  Calc/Calculator.cs\n  ... and 1 more (raise --limit)", "testbench bisect " + Adds);
        // Discounts never failed, so broke reports that it passes in the latest run, run 3.
        Assert.Equal($"{Discounts} passes in the latest run (run 3).", (await work.Cli("broke", Discounts, "--db", work.Db)).Out.Trim());
    }

    [Fact]
    public async Task Bisect_proves_the_file_that_broke_the_test_by_experiment()
    {
        using var work = new Workspace();
        work.Write("Calc/Notes.cs", "namespace Calc; class Notes { }");
        await work.Cli("run", "-p", work.Tests, "--db", work.Db);
        work.Edit("Calc/Calculator.cs", "a + b", "a - b");
        work.Edit("Calc/Notes.cs", "{ }", "{ int n; }");
        await work.Cli("run", "-p", work.Tests, "--db", work.Db);

        // The trials check that 0 changes still pass and that all 2 changes fail, then try 1 of 2,
        // which still fails and proves Calculator.cs. --out keeps the tree that was tested.
        var (exit, output) = await work.Cli("bisect", Adds, "--db", work.Db, "--out", work.At("tree"));
        Assert.Equal(0, exit);
        Assert.Contains("Trial 1: 0 of 2 change(s) applied: passes\n  Trial 2: 2 of 2 change(s) applied: fails\n" +
                        "  Trial 3: 1 of 2 change(s) applied: fails", output);
        output.Shows("Proven: ", "\n  Calc/Calculator.cs\n", "Tree under test left at: " + work.At("tree"));
        (exit, output) = await work.Cli("bisect", Adds, "--db", work.Db, "--max-trials", "2");
        // Two trials are not enough to reach the third, so bisect stops with exit 1. Discounts
        // never broke, so bisecting it also exits 1.
        Assert.Equal((1, true), (exit, output.Contains("Ran out of trials")));
        Assert.Equal(1, (await work.Cli("bisect", Discounts, "--db", work.Db)).Exit);
    }

    [Fact]
    public void Transition_is_the_latest_pass_to_fail()
    {
        using var work = new Workspace();
        // Records the statuses Passed, Failed, Passed, Skipped, Failed as runs 1 to 5. The latest
        // pass is run 3 and the skip in run 4 is passed over, so the transition is 3 to 5 and not
        // 1 to 2.
        foreach (var (status, hour) in new[] { TestStatus.Passed, TestStatus.Failed, TestStatus.Passed, TestStatus.Skipped, TestStatus.Failed }.Select((s, i) => (s, i)))
            work.Record(null, Start.AddHours(hour), ("N.T", status, null));
        using var database = HistoryDatabase.Open(work.Db);
        var transition = new BisectService(database).FindTransition("N.T", null);
        Assert.Equal((true, 3L, 5L), (transition.Found, transition.LastPassingRunId, transition.FirstFailingRunId));
        // Limited to a project path that no recorded run belongs to, no transition is found.
        Assert.False(new BisectService(database).FindTransition("N.T", work.At("Other")).Found);
    }
}
