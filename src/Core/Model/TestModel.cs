/*
 * Shared data records: runner results per test case, one run with its counts and duration, tests
 * found statically in source, and their traits.
 */
namespace TestBench.Core.Model;

public enum TestStatus { Passed, Failed, Skipped, NotRun }

/// <summary>One test case's outcome; a theory's cases share FullyQualifiedName.</summary>
public sealed record TestResult(string FullyQualifiedName, string DisplayName, TestStatus Status, TimeSpan Duration,
    string? ErrorMessage, string? StackTrace, string? Output);

/// <summary>The results of one runner invocation.</summary>
public sealed record TestRun(IReadOnlyList<TestResult> Tests, DateTime StartedUtc, DateTime FinishedUtc,
    bool IsRunnerFailure, string RunnerOutput)
{
    /// <summary>
    /// The counts scan Tests on every access. NotRun falls in none of them, so Passed + Failed +
    /// Skipped can be less than Tests.Count.
    /// </summary>
    public int Passed => Tests.Count(t => t.Status == TestStatus.Passed);
    public int Failed => Tests.Count(t => t.Status == TestStatus.Failed);
    public int Skipped => Tests.Count(t => t.Status == TestStatus.Skipped);
    public TimeSpan Duration => FinishedUtc - StartedUtc;
}

/// <summary>A test method found in source.</summary>
public sealed record DiscoveredTest(string Namespace, string ClassName, string MethodName, bool IsTheory,
    IReadOnlyList<TestTrait> Traits, string? SkipReason)
{
    /// <summary>
    /// An empty namespace drops the leading dot, so a class in the global namespace gives
    /// "Global.B".
    /// </summary>
    public string FullyQualifiedName =>
        (string.IsNullOrEmpty(Namespace) ? "" : Namespace + ".") + ClassName + "." + MethodName;
}

public sealed record TestTrait(string Name, string Value);
