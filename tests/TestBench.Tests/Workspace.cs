/*
 * Gives each test a private copy of the tests/fixture tree in a new temp folder, with a history
 * database file beside it, and runs the CLI in-process while capturing everything it prints. The
 * assembly attribute turns off parallel tests, which Cli needs because it swaps the process-wide
 * Console writers. Dispose clears SQLite pools before deleting the folder and database.
 */
using TestBench.Cli;
using TestBench.Core.History;
using TestBench.Core.Model;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TestBench.Tests;

/// <summary>A temp copy of tests/fixture with its own history database.</summary>
internal sealed class Workspace : IDisposable
{
    public Workspace()
    {
        // Walks up from the test output folder until a tests/fixture folder appears.
        var fixture = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(fixture, "tests", "fixture"))) fixture = Path.GetDirectoryName(fixture)!;
        fixture = Path.Combine(fixture, "tests", "fixture");
        foreach (var file in Directory.GetFiles(fixture, "*", SearchOption.AllDirectories))
            Write(Path.GetRelativePath(fixture, file), File.ReadAllText(file));
    }

    /// <summary>
    /// Initialized before the constructor body runs, so Write already has a root.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("testbench-tests-").FullName;

    /// <summary>
    /// The database lies outside Root, so it is never part of the captured source.
    /// </summary>
    public string Db => Root + ".db";

    public string Tests => Path.Combine(Root, "Calc.Tests");

    public string At(string relative) => Path.Combine(Root, relative);

    public string Write(string relative, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(At(relative))!);
        File.WriteAllText(At(relative), content);
        return At(relative);
    }

    public void Edit(string relative, string from, string to) => File.WriteAllText(At(relative), File.ReadAllText(At(relative)).Replace(from, to));

    // Records a run without running anything: the tree as it is now (when captured) and the given results.
    public long Record(string? agent, DateTime started, params (string Name, TestStatus Status, string? Output)[] results)
    {
        var recorder = new RunRecorder(Db, null);
        var manifest = recorder.CaptureSource(Root, CancellationToken.None)?.ManifestId;
        // Each result gets the name up to its first '(' alongside the full name, and a fixed 5 ms
        // duration.
        var tests = results.Select(r => new TestResult(r.Name.Split('(')[0], r.Name, r.Status, TimeSpan.FromMilliseconds(5), null, null, r.Output)).ToList();
        return recorder.SaveRun(new TestRun(tests, started, started.AddSeconds(5), false, ""), At("Calc.Tests/Calc.Tests.csproj"), true, manifest, agent, null);
    }

    public async Task<(int Exit, string Out)> Cli(params string[] args)
    {
        // The original writers are saved so that finally restores them even if the command throws.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // Line endings are normalized so that expected texts written with \n match on every
            // platform.
            return (await CommandLineApp.RunAsync(args), output.ToString().ReplaceLineEndings("\n"));
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would make File.Delete fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
        File.Delete(Db);
    }
}

internal static class Expect
{
    public static void Shows(this string output, params string[] texts)
    {
        // Each text must appear somewhere in the output; their order is not checked.
        foreach (var text in texts) Assert.Contains(text, output);
    }
}
