/*
 * End-to-end checks of the command-line front end. Each async test copies the fixture into a fresh
 * Workspace, drives CommandLineApp in-process through Workspace.Cli, and asserts on the captured
 * exit code and text. The synchronous tests call the option parser, the dotnet test command
 * builder and the TRX outcome mapping directly. Across these tests, exit 0 means success, 1 means
 * a failing or unbuildable run, and 2 means a usage problem such as an unknown command, a missing
 * value or an ambiguous project. Tests that really run dotnet test first change the fixture
 * sources through Workspace.Write or Edit.
 */
using TestBench.Cli;
using TestBench.Core.Execution;
using TestBench.Core.Model;

namespace TestBench.Tests;

public class RunEngineTests
{
    /// <summary>
    /// Source for an extra test class dropped into the fixture test project, so that a run has
    /// exactly one failing fact. The attribute and assertion are fully qualified so the file
    /// compiles without using directives of its own.
    /// </summary>
    private const string FailingTest = """
        namespace Calc.Tests;

        public class BrokenTests
        {
            [Xunit.Fact]
            public void Fails() => Xunit.Assert.Equal(1, 2);
        }
        """;

    [Fact]
    public async Task Help_unknown_command_and_missing_value()
    {
        using var work = new Workspace();
        // Both "help" and "?" print the command list, and "?" exits 0.
        Assert.Contains("Commands:", (await work.Cli("help")).Out);
        Assert.Equal(0, (await work.Cli("?")).Exit);
        var (exit, output) = await work.Cli("bogus");
        // The three facts are compared as one tuple so a failure shows all of them: exit 2, the
        // error naming the command, and the usage text printed after it.
        Assert.Equal((2, true, true), (exit, output.Contains("Unknown command 'bogus'."), output.Contains("Commands:")));
        (exit, output) = await work.Cli("run", "--limit");
        // A trailing option with no value is a usage error, and the whole trimmed output is that
        // single message.
        Assert.Equal((2, "--limit requires a value."), (exit, output.Trim()));
    }

    [Fact]
    public async Task Projects_lists_test_projects_of_a_folder_or_solution()
    {
        using var work = new Workspace();
        // Searching a folder lists the fixture's test project but not its library project
        // Calc.csproj.
        var folder = (await work.Cli("projects", work.Root)).Out;
        Assert.Contains("Calc.Tests.csproj", folder);
        Assert.DoesNotContain("Calc.csproj", folder);
        Assert.Contains("1 test project(s)", (await work.Cli("projects", work.At("Fixture.slnx"))).Out);
        Assert.Contains("No test projects found", (await work.Cli("projects", work.At("Calc"))).Out);
    }

    [Fact]
    public async Task Command_shows_the_dotnet_test_line_or_names_the_candidates()
    {
        using var work = new Workspace();
        // The filter, environment pair and build key are all echoed into the generated command.
        // The key selects a folder under testbench/builds/<key>, built with Path.Combine so the
        // separator matches the platform.
        var (exit, output) = await work.Cli("command", "-p", work.Tests, "-f", "Category=Pricing", "-e", "GATE=1", "--build-key", "k");
        Assert.Equal(0, exit);
        output.Shows("--filter Category=Pricing", "--environment GATE=1", Path.Combine("testbench", "builds", "k"));

        // A second copy of the test project file gives the root two candidates, so "command"
        // cannot pick one: it exits 2 and names both.
        work.Write("Other.Tests/Other.Tests.csproj", File.ReadAllText(work.At("Calc.Tests/Calc.Tests.csproj")));
        (exit, output) = await work.Cli("command", "-p", work.Root);
        Assert.Equal(2, exit);
        output.Shows("Calc.Tests.csproj", "Other.Tests.csproj");
    }

    [Fact]
    public async Task Run_reports_skips_failures_and_passes()
    {
        using var work = new Workspace();
        // --no-history keeps the run out of the database. The fixture gives 3 passes and 1 skip,
        // and the skip is listed by full name without --show-passed.
        var (exit, output) = await work.Cli("run", "-p", work.Tests, "--no-history");
        Assert.Equal(0, exit);
        output.Shows("3 passed   0 failed   1 skipped", "SKIP  Calc.Tests.CalculatorTests.Divides");

        // With BrokenTests added, the run exits 1 and reports the assertion message and stack;
        // --show-passed adds PASS lines as well.
        work.Write("Calc.Tests/BrokenTests.cs", FailingTest);
        (exit, output) = await work.Cli("run", "-p", work.Tests, "--no-history", "--show-passed");
        Assert.Equal(1, exit);
        output.Shows("FAILED  Calc.Tests.BrokenTests.Fails", "Assert.Equal() Failure", "Stack:",
            "PASS  Calc.Tests.CalculatorTests.Adds");
    }

    [Fact]
    public async Task Run_live_prints_each_result_as_it_finishes()
    {
        using var work = new Workspace();
        var (exit, output) = await work.Cli("run", "-p", work.Tests, "--no-history", "--live");
        Assert.Equal(0, exit);
        Assert.Contains("Engine: vstest.console (live results)", output);
        // In live mode each result line follows a closing bracket, which the regex escapes.
        Assert.Matches(@"\] PASS  Calc\.Tests\.CalculatorTests\.Adds", output);
        Assert.Matches(@"\] SKIP  Calc\.Tests\.CalculatorTests\.Divides", output);
    }

    [Fact]
    public async Task Run_detailed_streams_the_build_output_and_records_nothing_without_history()
    {
        using var work = new Workspace();
        // The database is named explicitly, yet --no-history leaves it empty, which the history
        // command then confirms.
        var (exit, output) = await work.Cli("run", "-p", work.Tests, "--no-history", "-v", "detailed", "--db", work.Db);
        Assert.Equal(0, exit);
        Assert.Contains("Build started", output);
        Assert.Contains("No recorded runs yet.", (await work.Cli("history", "--db", work.Db)).Out);
    }

    [Fact]
    public async Task Run_of_a_tree_that_does_not_compile_shows_the_compiler_errors()
    {
        using var work = new Workspace();
        // Turning "a + b;" into "a + ;" breaks the library build, so the run exits 1 and passes
        // the compiler's CS error codes through.
        work.Edit("Calc/Calculator.cs", "a + b;", "a + ;");
        var (exit, output) = await work.Cli("run", "-p", work.Tests, "--no-history");
        Assert.Equal(1, exit);
        output.Shows("The runner produced no results", "error CS");
    }

    [Fact]
    public void Parser_rules()
    {
        // "why" takes a test name, then an optional project path.
        Assert.Equal("T", CommandLineOptions.Parse(["why", "T", "proj"]).Test);
        Assert.Equal("proj", CommandLineOptions.Parse(["why", "T", "proj"]).ProjectPath);
        // "replay" parses its first positional as a long run id and its second as the project
        // path.
        var replay = CommandLineOptions.Parse(["replay", "7", "8"]);
        Assert.Equal((7L, "8"), (replay.RunId, replay.ProjectPath));
        // After run's project path, a further positional is rejected.
        Assert.Equal("Unknown argument 'c'.", CommandLineOptions.Parse(["run", "a", "c"]).Error);
        Assert.Equal("--db requires a value.", CommandLineOptions.Parse(["history", "--db"]).Error);
        // Giving a build key is enough to turn on build isolation.
        Assert.True(CommandLineOptions.Parse(["run", "--build-key", "k"]).IsolateBuild);
        // -e splits at the first '=' only, so "A=b=c" yields "b=c" and "B=" yields an empty value.
        var env = CommandLineOptions.Parse(["run", "-e", "A=b=c", "-e", "B="]).Environment;
        Assert.Equal(("b=c", ""), (env["A"], env["B"]));
        Assert.Equal("--env expects NAME=VALUE, got 'A'.", CommandLineOptions.Parse(["run", "-e", "A"]).Error);
        // Verbosity names match regardless of case.
        Assert.Equal(Verbosity.Detailed, CommandLineOptions.Parse(["run", "-v", "DETAILED"]).Verbosity);
        Assert.Equal("Unknown verbosity 'loud'.", CommandLineOptions.Parse(["run", "-v", "loud"]).Error);
        Assert.Equal(TestEngine.VsTestConsole, CommandLineOptions.Parse(["run", "--live"]).Engine);
    }

    [Fact]
    public void Command_builder_keeps_one_private_folder_per_process_and_quotes_spaces()
    {
        // The space in the project path forces quoting in the display string.
        var options = new RunOptions { ProjectPath = "/a b/T.csproj", IsolateBuildOutput = true };
        var first = DotnetTestCommandBuilder.Build(options);
        // Two builds in one process give identical arguments because the isolated folder ends in
        // pid-<process id>, the last argument.
        Assert.Equal(first.Arguments, DotnetTestCommandBuilder.Build(options).Arguments);
        Assert.EndsWith($"pid-{Environment.ProcessId}", first.Arguments[^1]);
        Assert.StartsWith("dotnet test \"/a b/T.csproj\" -c Debug --verbosity quiet --artifacts-path", first.ToDisplayString());
    }

    [Fact]
    public void Trx_outcomes_map_to_statuses()
    {
        // NotExecuted maps to skipped, and Timeout counts as a failure.
        Assert.Equal(TestStatus.Passed, Trx.Status("Passed"));
        Assert.Equal(TestStatus.Skipped, Trx.Status("NotExecuted"));
        Assert.Equal(TestStatus.Failed, Trx.Status("Timeout"));
    }
}
