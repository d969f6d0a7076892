/*
 * Runs a test project in two processes: an optional dotnet build, then dotnet vstest against the
 * built assembly. A failed build or a missing assembly ends the run early as a runner failure with
 * no tests. While vstest runs, each console line goes to the observer and per-test lines are
 * parsed into live results; the returned run is read from the TRX file in a fresh results
 * directory that is deleted afterwards.
 */
using System.Text.RegularExpressions;
using TestBench.Core.Impact;
using TestBench.Core.Model;

namespace TestBench.Core.Execution;

/// <summary>Builds, then runs the test assembly with <c>dotnet vstest</c>, reporting each result as it arrives.</summary>
public sealed partial class VsTestConsoleRunner : ITestRunner
{
    public async Task<TestRun> RunAsync(RunOptions options, ITestRunObserver? observer = null,
        CancellationToken cancellationToken = default)
    {
        var started = DateTime.UtcNow;
        // When this is not null the build writes into it through --artifacts-path, and the
        // assembly is searched for under its bin folder instead of through the locator.
        var buildDirectory = DotnetTestCommandBuilder.BuildDirectory(options);
        if (options.Build)
        {
            List<string> build = ["build", options.ProjectPath, "-c", options.Configuration,
                "--verbosity", options.Verbosity.ToString().ToLowerInvariant()];
            if (!string.IsNullOrWhiteSpace(options.Framework)) build.AddRange(["--framework", options.Framework]);
            if (!options.Restore) build.Add("--no-restore");
            if (buildDirectory is not null) build.AddRange(["--artifacts-path", buildDirectory]);
            var (exitCode, buildOutput) = await DotnetProcess.RunAsync(build, observer is null ? null : observer.OnOutput,
                cancellationToken).ConfigureAwait(false);
            if (exitCode != 0) return new TestRun([], started, DateTime.UtcNow, true, buildOutput);
        }

        var isolatedBin = buildDirectory is null ? null : Path.Combine(buildDirectory, "bin");
        // With isolation, the most recently written matching DLL in any subfolder is used when
        // several configurations or frameworks produced one; a missing bin folder yields null.
        var assembly = isolatedBin is null
            ? TestAssemblyLocator.Find(options.ProjectPath, options.Configuration)
            : Directory.Exists(isolatedBin)
                ? Directory.EnumerateFiles(isolatedBin, TestAssemblyLocator.AssemblyName(options.ProjectPath) + ".dll",
                    SearchOption.AllDirectories).MaxBy(File.GetLastWriteTimeUtc)
                : null;
        if (assembly is null)
            return new TestRun([], started, DateTime.UtcNow, true, "No built test assembly found for " + options.ProjectPath);

        var results = Trx.NewResultsDirectory();
        try
        {
            List<string> arguments = ["vstest", assembly];
            if (!string.IsNullOrWhiteSpace(options.Filter)) arguments.Add("--TestCaseFilter:" + options.Filter);
            arguments.AddRange(options.Environment.Select(e => $"--Environment:{e.Key}={e.Value}"));
            arguments.AddRange(["--logger:console;verbosity=normal", "--logger:trx;LogFileName=results.trx",
                "--ResultsDirectory:" + results]);
            // The exit code is ignored: pass and fail come from the TRX file, while the console
            // logger at normal verbosity prints the per-test lines parsed here.
            var (_, output) = await DotnetProcess.RunAsync(arguments, line =>
            {
                observer?.OnOutput(line);
                if (observer is not null && ParseResultLine(line) is { } result) observer.OnResult(result);
            }, cancellationToken).ConfigureAwait(false);
            return Trx.ToRun(results, started, output);
        }
        finally
        {
            Trx.Delete(results);
        }
    }

    // "  Passed Ns.Class.Method [12 ms]"
    internal static TestResult? ParseResultLine(string line)
    {
        var match = ResultLine().Match(line);
        if (!match.Success) return null;
        // Each number-unit pair in the bracket is summed, so "1 s 250 ms" gives 1000 + 250 = 1250
        // ms; a line without a bracket gives 0, and any unit other than ms, s or m counts as
        // hours.
        var milliseconds = DurationPart().Matches(match.Groups[3].Value).Sum(part =>
            double.Parse(part.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) *
            part.Groups[2].Value switch { "ms" => 1, "s" => 1000, "m" => 60_000, _ => 3_600_000 });
        var name = match.Groups[2].Value;
        return new TestResult(name, name, Enum.Parse<TestStatus>(match.Groups[1].Value), TimeSpan.FromMilliseconds(milliseconds), null, null, null);
    }

    [GeneratedRegex(@"^\s*(Passed|Failed|Skipped)\s+(\S.*?)(?:\s+\[([^\]]*)\])?\s*$")]
    private static partial Regex ResultLine();

    [GeneratedRegex(@"([\d.]+)\s*(ms|s|m|h)\b")]
    private static partial Regex DurationPart();
}
