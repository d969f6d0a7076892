/*
 * Builds the dotnet test argument list from run options, and offers a quoted one-line form of it
 * for display.
 */
namespace TestBench.Core.Execution;

public sealed record TestCommand(string FileName, IReadOnlyList<string> Arguments)
{
    public string ToDisplayString() =>
        string.Join(" ", Arguments.Prepend(FileName).Select(a =>
            a.Length == 0 || a.Contains(' ') || a.Contains('"') ? "\"" + a.Replace("\"", "\\\"") + "\"" : a));
}

/// <summary>Turns run options into the <c>dotnet test</c> command line.</summary>
public static class DotnetTestCommandBuilder
{
    public static TestCommand Build(RunOptions options)
    {
        // Options map to flags in a fixed order. For p.csproj with filter A, building off, restore
        // on, Debug and Minimal verbosity, the arguments read: test p.csproj --filter A --no-build
        // -c Debug --verbosity minimal.
        List<string> arguments = ["test", options.ProjectPath];
        if (!string.IsNullOrWhiteSpace(options.Filter)) arguments.AddRange(["--filter", options.Filter]);
        if (!options.Build) arguments.Add("--no-build");
        if (!options.Restore) arguments.Add("--no-restore");
        arguments.AddRange(["-c", options.Configuration]);
        if (!string.IsNullOrWhiteSpace(options.Framework)) arguments.AddRange(["--framework", options.Framework]);
        arguments.AddRange(["--verbosity", options.Verbosity.ToString().ToLowerInvariant()]);
        foreach (var (name, value) in options.Environment) arguments.AddRange(["--environment", $"{name}={value}"]);
        if (BuildDirectory(options) is { } directory) arguments.AddRange(["--artifacts-path", directory]);
        return new TestCommand("dotnet", arguments);
    }

    // The private build folder; keyed by process when no key is given, so every call in one process agrees.
    internal static string? BuildDirectory(RunOptions options) => options.IsolateBuildOutput
        ? Path.Combine(Path.GetTempPath(), "testbench", "builds", options.BuildIsolationKey ?? $"pid-{Environment.ProcessId}")
        : null;
}
