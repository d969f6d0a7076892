/*
 * Defines the settings for one test run, the observer that receives output lines and results while
 * it runs, and the choice of runner: TestRunnerFactory picks VsTestConsoleRunner when Engine is
 * VsTestConsole and DotnetTestRunner for everything else.
 */
using TestBench.Core.Model;

namespace TestBench.Core.Execution;

public enum Verbosity { Quiet, Minimal, Normal, Detailed, Diagnostic }

/// <summary>
/// Vstest has the same value as VsTestConsole, so both select the vstest runner; the default value,
/// DotnetTest, selects dotnet test.
/// </summary>
public enum TestEngine { DotnetTest, VsTestConsole, Vstest = VsTestConsole }

/// <summary>What to run and how.</summary>
public sealed record RunOptions
{
    public string ProjectPath { get; init; } = string.Empty;
    public string? Filter { get; init; }
    public bool Build { get; init; } = true;
    public bool Restore { get; init; } = true;
    public string Configuration { get; init; } = "Debug";
    public string? Framework { get; init; }
    public Verbosity Verbosity { get; init; } = Verbosity.Quiet;
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();
    public TestEngine Engine { get; init; }
    public bool IsolateBuildOutput { get; init; }
    public string? BuildIsolationKey { get; init; }
}

public interface ITestRunObserver
{
    void OnOutput(string line);
    void OnResult(TestResult result);
}

public sealed class DelegateTestRunObserver(Action<string>? onOutput, Action<TestResult>? onResult) : ITestRunObserver
{
    /// <summary>
    /// Either callback may be null, and then that notification is dropped.
    /// </summary>
    public void OnOutput(string line) => onOutput?.Invoke(line);
    public void OnResult(TestResult result) => onResult?.Invoke(result);
}

public interface ITestRunner
{
    Task<TestRun> RunAsync(RunOptions options, ITestRunObserver? observer = null, CancellationToken cancellationToken = default);
}

public static class TestRunnerFactory
{
    public static ITestRunner Create(RunOptions options) =>
        options.Engine == TestEngine.VsTestConsole ? new VsTestConsoleRunner() : new DotnetTestRunner();
}
