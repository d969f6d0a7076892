/*
 * Tests impact analysis. The impact command maps a changed file to the tests whose types reach it,
 * and it caches that map keyed by file hashes. The untested command lists unreached files and the
 * types most depended on. Unit checks cover the reach rules of ImpactAnalyzer, cache hits in
 * ImpactMapCache, and escaping in FilterBuilder.
 */
using TestBench.Core.Filtering;
using TestBench.Core.Impact;

namespace TestBench.Tests;

public class ImpactTests
{
    private static void AddFormatter(Workspace work)
    {
        // Both types sit in one file, so a test that names only the interface still reaches
        // Formatter.cs.
        work.Write("Calc/Formatter.cs", """
            namespace Calc;
            public interface IFormatter { string Format(int value); }
            public sealed class Formatter : IFormatter { public string Format(int value) => "#" + value; }
            """);
        // The test knows only the interface; the implementation is reached through it.
        work.Write("Calc.Tests/FormatterTests.cs", """
            namespace Calc.Tests;
            public class FormatterTests
            {
                [Xunit.Fact]
                public void Formats() => Xunit.Assert.Equal("#1",
                    ((IFormatter)System.Activator.CreateInstance(System.Type.GetType("Calc.Formatter, Calc")!)!).Format(1));
            }
            """);
    }

    [Fact]
    public async Task Impact_selects_the_tests_a_change_reaches_and_caches_the_map()
    {
        using var work = new Workspace();
        AddFormatter(work);
        var calculator = work.At("Calc/Calculator.cs");
        // With no cache yet, the map is built from 4 files in 2 projects. Calculator.cs reaches
        // the three calculator tests but not Formats.
        var (exit, output) = await work.Cli("impact", "-p", work.Tests, "--file", calculator);
        Assert.Equal(0, exit);
        output.Shows("Analysing 4 source file(s) across 2 project(s)...", "Rebuilding the map (no cached map)",
            "3 of 4 test(s) likely affected:");
        Assert.DoesNotContain("Formats", output);
        var filter = output.Split('\n').Select(l => l.Trim()).Last(l => l.StartsWith("FullyQualifiedName="));
        // The printed filter selects Adds, Discounts and Divides: the two Discounts cases and Adds
        // pass, and Divides is skipped.
        Assert.Contains("3 passed   0 failed   1 skipped", (await work.Cli("run", "-p", work.Tests, "--no-history", "-f", filter)).Out);

        // No source changed since the last call, so the cached map is reused.
        output = (await work.Cli("impact", "-p", work.Tests, "--file", work.At("Calc/Formatter.cs"))).Out;
        output.Shows("Using the cached map.", "1 of 4 test(s) likely affected:\n  Calc.Tests.FormatterTests.Formats");

        work.Edit("Calc/Calculator.cs", "a + b", "b + a");
        // The edit changes Calculator.cs's hash, so the map is rebuilt and names 1 changed file.
        Assert.Contains("Rebuilding the map (1 source file(s) changed)", (await work.Cli("impact", "-p", work.Tests, "--file", calculator)).Out);
        // The project file is not one of the analysed sources, so the result is incomplete and all
        // 4 tests must run.
        output = (await work.Cli("impact", "-p", work.Tests, "--file", work.At("Calc/Calc.csproj"))).Out;
        output.Shows("Cannot narrow the run: ", "Run all 4 test(s).");
        // Without --file the command exits 2.
        Assert.Equal(2, (await work.Cli("impact", "-p", work.Tests)).Exit);
    }

    [Fact]
    public async Task Untested_lists_unreached_files_and_the_most_depended_on_types()
    {
        using var work = new Workspace();
        work.Write("Calc/Unused.cs", "namespace Calc; public class Unused { } public class AlsoUnused { }");
        work.Write("Calc/Spare.cs", "namespace Calc; public class Spare { }");
        var (exit, output) = await work.Cli("untested", "-p", work.Tests);
        Assert.Equal(0, exit);
        // The 4 non-test types are Calculator, Unused, AlsoUnused and Spare, and only Calculator
        // is reached. Of the 4 files, Unused.cs and Spare.cs are unreached. All 3 tests depend on
        // Calculator.
        output.Shows("1 of 4 non-test type(s) reachable from 3 test(s); 2 of 4 file(s) reached by no test.",
            "Files no test can reach:\n  " + work.At("Calc/Spare.cs") + "\n      Calc.Spare", "Calc.Unused, Calc.AlsoUnused",
            "   3  Calc.Calculator");
        Assert.Contains("... and 1 more (raise --limit)", (await work.Cli("untested", "-p", work.Tests, "--limit", "1")).Out);
    }

    [Fact]
    public void Map_rules_reach_through_base_types_and_partials_and_incomplete_results()
    {
        using var work = new Workspace();
        // Write returns each file's path, so sources[i] is the i-th file below.
        string[] sources =
        [
            work.Write("m/Base.cs", "abstract class Base { }"),
            work.Write("m/Derived.cs", "class Derived : Base { }"),
            work.Write("m/Part1.cs", "partial class Both { }"),
            work.Write("m/Part2.cs", "partial class Both { Dep d; }"),
            work.Write("m/Dep.cs", "class Dep { }"),
            work.Write("m/Empty.cs", "// nothing"),
            work.Write("m/Tests.cs", "class BaseTests { [Fact] void UsesBase() { Base b; } } class BothTests { [Theory] void UsesBoth() { Both b; } }"),
        ];
        // The empty path supplies only the runtime's platform assemblies.
        var map = ImpactAnalyzer.Create(sources, ProjectSourceCollector.CollectReferenceAssemblies("")).BuildMap();
        // A change to Derived.cs reaches UsesBase, which names only Base, because Derived derives
        // from Base. Part1 reaches UsesBoth through the partial type, and Dep reaches it through
        // the field declared in Part2.
        Assert.Equal(["BaseTests.UsesBase"], map.TestsAffectedBy([sources[1]]).AffectedTests);
        Assert.Equal(["BothTests.UsesBoth"], map.TestsAffectedBy([sources[2]]).AffectedTests);
        Assert.Equal(["BothTests.UsesBoth"], map.TestsAffectedBy([sources[4]]).AffectedTests);
        // A file that declares no type makes the result incomplete and gives the reason.
        Assert.Equal((false, $"{sources[5]} declares no type."), (map.TestsAffectedBy([sources[5]]).IsComplete, map.TestsAffectedBy([sources[5]]).Reason));
        // A path that is not among the analysed sources is named in the reason.
        Assert.Contains("Other.cs", map.TestsAffectedBy([sources[0], work.At("Other.cs")]).Reason);
    }

    [Fact]
    public void Cache_hits_only_for_the_same_hashes()
    {
        using var work = new Workspace();
        var file = work.At("Calc/Calculator.cs");
        var path = ImpactMapCache.DefaultPath(work.At("Calc/Calc.csproj"));
        // A map built by hand: each file lists the types it declares, and each test lists the
        // types it uses.
        var map = new ImpactMap(new Dictionary<string, IReadOnlyList<string>> { [file] = ["Calc.Calculator"] },
            new Dictionary<string, IReadOnlyList<string>> { ["T.A"] = ["Calc.Calculator"] });
        // A load before any save misses with "no cached map". After a save the same hashes hit,
        // and after an edit the hash differs and the load misses with the count of changed files.
        Assert.Null(ImpactMapCache.TryLoad(path, ImpactMapCache.HashFiles([file]), out var reason));
        Assert.Equal("no cached map", reason);
        ImpactMapCache.Save(path, map, ImpactMapCache.HashFiles([file]));
        Assert.Equal(["T.A"], ImpactMapCache.TryLoad(path, ImpactMapCache.HashFiles([file]), out _)!.AllTests);
        work.Edit("Calc/Calculator.cs", "a + b", "b + a");
        Assert.Null(ImpactMapCache.TryLoad(path, ImpactMapCache.HashFiles([file]), out reason));
        Assert.Equal("1 source file(s) changed", reason);
    }

    [Fact]
    public void Filter_escapes_the_filter_syntax() =>
        Assert.Equal(@"FullyQualifiedName=N.C.T\(x: \!a\|b\=c\&d\~e\\\)|FullyQualifiedName=N.C.U",
            FilterBuilder.FromFullyQualifiedNames([@"N.C.T(x: !a|b=c&d~e\)", "N.C.U"]));
}
