/*
 * Exercises the history commands and the checks printed after a real run. It uses runs written
 * straight into the workspace database by Workspace.Record instead of executing tests. Record
 * captures the workspace source at the moment it is called, so tests edit files between calls to
 * give consecutive runs the same or different code. The expected texts rely on run ids counting
 * from 1 in recording order.
 */
using TestBench.Core.Model;

namespace TestBench.Tests;

public class TimelineTests
{
    /// <summary>
    /// Full names of fixture tests, used where a real run or the -p option must match them.
    /// </summary>
    private const string Adds = "Calc.Tests.CalculatorTests.Adds", Discounts = "Calc.Tests.CalculatorTests.Discounts";
    private const TestStatus Passed = TestStatus.Passed, Failed = TestStatus.Failed;
    /// <summary>
    /// A fixed UTC start, so session gaps are measured from known points.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Drift_puts_still_passing_changes_first_and_baselines_pin_runs()
    {
        using var work = new Workspace();
        Assert.Contains("No runs recorded yet.", (await work.Cli("drift", "--db", work.Db)).Out);
        Assert.Contains("No baselines pinned.", (await work.Cli("baseline", "--db", work.Db)).Out);
        // Run 1 has Fails failing and Greets printing "Hello a". Run 2 has Fails passing, Greets
        // printing "Hello b", and a new test. Drift lists the still-passing Greets before Fails,
        // whose status changed.
        work.Record(null, Start, ("N.Fails", Failed, "x"), ("N.Greets", Passed, "Hello a"));
        work.Record(null, Start, ("N.Fails", Passed, "y"), ("N.Greets", Passed, "Hello b"), ("N.New", Passed, null));

        var output = (await work.Cli("drift", "--db", work.Db)).Out;
        Assert.Contains("Run 2 against run 1\n2 test(s) with changed output (1 still passing), 1 new.\n\n" +
                        "  N.Greets (Passed)   [still passing]\n      \"Hello a\" → \"Hello b\"\n\n  N.Fails (Failed → Passed)", output);
        Assert.Contains("New since: N.New", output);
        // --run and --against choose both sides of the comparison.
        Assert.Contains("Run 1 against run 2", (await work.Cli("drift", "--db", work.Db, "--run", "1", "--against", "2")).Out);
        // Drift against a baseline that is not pinned exits 2.
        Assert.Equal(2, (await work.Cli("drift", "--db", work.Db, "--baseline", "ref")).Exit);

        // Given a run id, baseline pins that run; without one, it moves the name to the latest
        // run, 2.
        Assert.Contains("Baseline 'ref' now points at run 1.", (await work.Cli("baseline", "1", "--db", work.Db, "--baseline", "ref", "--note", "n")).Out);
        Assert.Contains("Baseline 'ref' now points at run 2.", (await work.Cli("baseline", "--db", work.Db, "--baseline", "ref")).Out);
        Assert.Matches(@"^ref +run 2 +\S+ \S+$", (await work.Cli("baseline", "--db", work.Db)).Out.Trim());
        // The baseline now is the latest run, so nothing differs.
        Assert.Contains("Run 2 against baseline 'ref'\n0 test(s)", (await work.Cli("drift", "--db", work.Db, "--baseline", "ref")).Out);
    }

    [Fact]
    public async Task Lost_finds_changes_put_back_by_a_later_run()
    {
        using var work = new Workspace();
        Assert.Contains("No recorded run captured its source.", (await work.Cli("lost", "--db", work.Db)).Out);
        var original = File.ReadAllText(work.At("Calc/Calculator.cs"));
        // Five runs of Calculator.cs: the original, "b + a", the original again, "a + b + 0", and
        // the original again. Run 3 restores run 1's text and discards run 2's change made by
        // another agent. Run 5 discards run 4's change by the same agent, which --cross-agent
        // hides.
        foreach (var (agent, change) in new[] { ("alice", null), ("alice", "b + a"), ("bob", null), ("bob", "a + b + 0"), ("bob", null) })
        {
            File.WriteAllText(work.At("Calc/Calculator.cs"), change is null ? original : original.Replace("a + b", change));
            work.Record(agent, Start, (Adds, Passed, null));
        }

        var output = (await work.Cli("lost", "--db", work.Db)).Out;
        output.Shows("Examined 5 captured run(s) across alice, bob.",
            "run 2 (alice) changed it; run 3 (bob) later put back the content of run 1",
            "Recover with: testbench replay 2 --materialize-only", "2 discarded change(s); 1 between different agents.");
        Assert.DoesNotContain("run 4 (bob) changed", (await work.Cli("lost", "--db", work.Db, "--cross-agent")).Out);
    }

    [Fact]
    public async Task Flaky_counts_flips_only_where_the_code_stayed_the_same()
    {
        using var work = new Workspace();
        // A second source file, so the code can change without touching the tested arithmetic.
        work.Write("Calc/Notes.cs", "namespace Calc; class Notes { }");
        work.Record(null, Start, (Adds, Passed, null), (Discounts, Passed, null));
        // Discounts flips pass → fail between runs 1 and 2 with identical code, the only flip the
        // default report counts. It exists in three runs only.
        work.Record(null, Start, (Adds, Passed, null), (Discounts, Failed, null));
        work.Edit("Calc/Calculator.cs", "a + b", "a - b");
        // Changing the arithmetic makes the code differ, so Adds failing here is not a flip.
        work.Record(null, Start, (Adds, Failed, null), (Discounts, Failed, null));
        work.Edit("Calc/Notes.cs", "{ }", "{ int n; }");
        work.Record(null, Start, (Adds, Passed, null));

        var output = (await work.Cli("flaky", "--db", work.Db)).Out;
        output.Shows("1 flaky test(s) across 4 captured run(s).",
            $"{Discounts}: 1 flip(s) over 3 run(s)\n      run 1 passed → run 2 failed, code unchanged");
        // With -p, the run 3 → 4 recovery of Adds, after only Notes.cs changed, is also counted as
        // a flip.
        output = (await work.Cli("flaky", "--db", work.Db, "-p", work.Tests)).Out;
        Assert.Contains($"{Adds}: 1 flip(s) over 4 run(s)\n      run 3 failed → run 4 passed", output);
    }

    [Fact]
    public async Task Sessions_split_at_the_idle_gap_and_tell_what_broke()
    {
        using var work = new Workspace();
        work.Record("alice", Start, ("N.T", Passed, null));
        // Ten minutes after the first run stays in session 1; two hours later starts session 2.
        // The test is reported as broken by the failing run and as passing again in the next
        // session.
        work.Record("bob", Start.AddMinutes(10), ("N.T", Failed, null));
        work.Record("alice", Start.AddHours(2), ("N.T", Passed, null));

        var output = (await work.Cli("sessions", "--db", work.Db, "--out", work.At("report.html"))).Out;
        Assert.Matches(@"Session 1: .*, 2 run\(s\), agents: alice, bob", output);
        Assert.Matches(@"Session 2: .*, 1 run\(s\), agents: alice", output);
        output.Shows("broke: N.T", "fixed: N.T", "Report written to " + work.At("report.html"));
        Assert.Contains("<pre>Session 1", File.ReadAllText(work.At("report.html")));
        // An idle gap of 200 keeps all three runs in one session.
        Assert.DoesNotContain("Session 2", (await work.Cli("sessions", "--db", work.Db, "--idle-gap", "200")).Out);
    }

    [Fact]
    public async Task Run_warns_of_discarded_work_and_silent_output_changes()
    {
        using var work = new Workspace();
        // Runs 1 and 2 differ only by the swapped operands, and the edit is then undone. The real
        // run 3 therefore carries run 1's source, which is reported as discarded work. Its Adds
        // output differs from "old" while still passing.
        work.Record("alice", Start, (Adds, Passed, "old"));
        work.Edit("Calc/Calculator.cs", "a + b", "b + a");
        work.Record("alice", Start, (Adds, Passed, "old"));
        work.Edit("Calc/Calculator.cs", "b + a", "a + b");

        var output = (await work.Cli("run", "-p", work.Tests, "--db", work.Db, "--agent", "bob")).Out;
        output.Shows("Checks on run 3:", "Discarded work in Calc/Calculator.cs: run 2 (alice) changed it; run 3 (bob)",
            $"Output changed while still passing: {Adds}");
    }
}
