/*
 * Covers test discovery end to end through the CLI and in isolation. The discover command should
 * print tests grouped by class, both as text and as JSON. Verify compares static discovery with
 * what the runner actually executed. RoslynTestDiscoverer should read tests from syntax alone, and
 * TestReconciler should fold theory cases into a single method.
 */
using TestBench.Core.Discovery;
using TestBench.Core.Model;

namespace TestBench.Tests;

public class DiscoveryTests
{
    [Fact]
    public async Task Discover_lists_tests_by_class_as_text_and_json()
    {
        using var work = new Workspace();
        // The sample project holds three tests: Adds, the theory Discounts tagged
        // Category=Pricing, and Divides skipped with "not yet".
        var (exit, output) = await work.Cli("discover", "-p", work.Tests);
        Assert.Equal(0, exit);
        output.Shows("Calc.Tests.CalculatorTests", "[Theory] Discounts  [Category=Pricing]",
            "[Fact]   Divides  (skipped: not yet)");
        Assert.EndsWith("3 test(s).", output.Trim());
        Assert.Contains("\"FullyQualifiedName\": \"Calc.Tests.CalculatorTests.Discounts\"", (await work.Cli("discover", "-p", work.Tests, "--json")).Out);
        // A project path that does not exist ends with exit code 2.
        Assert.Equal(2, (await work.Cli("discover", "-p", work.At("missing"))).Exit);
    }

    [Fact]
    public async Task Verify_matches_discovery_with_the_runner()
    {
        using var work = new Workspace();
        // The filter runs only Discounts, whose two theory cases make up the 2 results. Those
        // reconcile to 1 matched method, and the other 2 discovered tests count as not executed.
        var (exit, output) = await work.Cli("verify", "-p", work.Tests, "-f", "Category=Pricing");
        Assert.Equal(0, exit);
        output.Shows("Discovered 3 test(s) statically.", "Runner reported 2 result(s).", "Matched:      1", "Not executed: 2");

        work.Write("Calc.Tests/HiddenTests.cs", """
            namespace Calc.Tests;
            public sealed class CheckAttribute : Xunit.FactAttribute { }
            public class HiddenTests { [Check] public void Hidden() { } }
            """);
        (exit, output) = await work.Cli("verify", "-p", work.Tests);
        // The [Check] attribute derives from FactAttribute, so the runner executes Hidden while
        // static discovery does not see it. Verify then exits 1 and lists it as runtime-only.
        Assert.Equal(1, exit);
        output.Shows("Runtime-only: 1", "  Calc.Tests.HiddenTests.Hidden");
    }

    [Fact]
    public async Task Discovery_reads_namespaces_skips_and_traits_from_syntax()
    {
        using var work = new Workspace();
        // The cases cover nested namespace blocks, the global namespace, a fully qualified
        // attribute with a Skip argument, and several attributes in one list. NotATest has no
        // attribute, so it must not appear.
        work.Write("Calc.Tests/Forms.cs", """
            namespace Outer { namespace Inner { class Block { [Xunit.FactAttribute(Skip = "later")] void A() { } } } }
            class Global { [Theory, Trait("Speed", "Slow"), Trait("Area", "Io")] void B(int x) { } void NotATest() { } }
            """);
        var tests = (await new RoslynTestDiscoverer().DiscoverAsync(work.At("Calc.Tests/Calc.Tests.csproj"), CancellationToken.None))
            .ToDictionary(t => t.FullyQualifiedName);
        Assert.Equal(["Calc.Tests.CalculatorTests.Adds", "Calc.Tests.CalculatorTests.Discounts", "Calc.Tests.CalculatorTests.Divides",
            "Global.B", "Outer.Inner.Block.A"], tests.Keys.Order());
        Assert.Equal("later", tests["Outer.Inner.Block.A"].SkipReason);
        // Traits keep the order in which they appear in source.
        Assert.Equal([new TestTrait("Speed", "Slow"), new TestTrait("Area", "Io")], tests["Global.B"].Traits);
        Assert.True(tests["Global.B"].IsTheory);
    }

    [Fact]
    public void Reconciler_matches_theory_cases_to_one_method_and_keeps_runtime_only_tests()
    {
        DiscoveredTest theory = new("N", "C", "T", true, [], null), fact = new("N", "C", "F", false, [], null);
        // Like the runner, each result's full name is the display name cut at '(', so both T cases
        // share the name "N.C.T".
        TestResult Result(string name) => new(name.Split('(')[0], name, TestStatus.Passed, TimeSpan.Zero, null, null, null);
        var reconciled = TestReconciler.Reconcile([theory, fact], [Result("N.C.T(x: 1)"), Result("N.C.T(x: 2)"), Result("N.C.R")]);
        // The two cases of T become one entry, F appears with both flags false, and R, which
        // discovery never found, is still listed.
        Assert.Equal([new("N.C.T", true, false), new("N.C.F", false, false), new ReconciledTest("N.C.R", true, true)], reconciled);
    }
}
