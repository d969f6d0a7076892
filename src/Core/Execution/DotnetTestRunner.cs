/*
 * Runs dotnet test with a TRX logger writing into a fresh temporary folder, then builds the test
 * run from that file and deletes the folder. The exit code is ignored: whether the tests ran is
 * decided by whether a TRX file appeared. Each result's name, status, duration, messages and
 * output come from the TRX XML.
 */
using System.Xml.Linq;
using TestBench.Core.Model;

namespace TestBench.Core.Execution;

/// <summary>Runs <c>dotnet test</c> and reads its TRX log.</summary>
public sealed class DotnetTestRunner : ITestRunner
{
    public async Task<TestRun> RunAsync(RunOptions options, ITestRunObserver? observer = null,
        CancellationToken cancellationToken = default)
    {
        var results = Trx.NewResultsDirectory();
        try
        {
            var started = DateTime.UtcNow;
            var arguments = DotnetTestCommandBuilder.Build(options).Arguments
                .Concat(["--logger", "trx;LogFileName=results.trx", "--results-directory", results]);
            // Each output line goes to the observer as it arrives, and the whole output is kept
            // for the run.
            var (_, output) = await DotnetProcess.RunAsync(arguments, observer is null ? null : observer.OnOutput,
                cancellationToken).ConfigureAwait(false);
            return Trx.ToRun(results, started, output);
        }
        finally
        {
            // The folder is removed even when the run throws or is cancelled.
            Trx.Delete(results);
        }
    }
}

/// <summary>Reads the results a runner wrote as TRX.</summary>
internal static class Trx
{
    private static readonly XNamespace Ns = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";

    public static string NewResultsDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "testbench", "results", Guid.NewGuid().ToString("N"))).FullName;

    public static void Delete(string directory)
    {
        // Only IOException is swallowed, which leaves behind a folder that could not be removed.
        try { Directory.Delete(directory, recursive: true); } catch (IOException) { }
    }

    // No TRX means the runner never got to the tests (build error, bad project): a runner failure.
    public static TestRun ToRun(string resultsDirectory, DateTime startedUtc, string output)
    {
        var file = Directory.EnumerateFiles(resultsDirectory, "*.trx", SearchOption.AllDirectories).FirstOrDefault();
        return file is null
            ? new TestRun([], startedUtc, DateTime.UtcNow, true, output)
            : new TestRun(Read(file), startedUtc, DateTime.UtcNow, false, output);
    }

    public static IReadOnlyList<TestResult> Read(string trxPath)
    {
        var document = XDocument.Load(trxPath);
        // Maps each UnitTest id to className.name; entries without a TestMethod map to null.
        var methods = document.Descendants(Ns + "UnitTest").ToDictionary(
            u => (string?)u.Attribute("id") ?? "",
            u => u.Element(Ns + "TestMethod") is { } m ? $"{(string?)m.Attribute("className")}.{(string?)m.Attribute("name")}" : null);
        return document.Descendants(Ns + "UnitTestResult").Select(r =>
        {
            var name = (string?)r.Attribute("testName") ?? "";
            var output = r.Element(Ns + "Output");
            var error = output?.Element(Ns + "ErrorInfo");
            return new TestResult(
                methods.GetValueOrDefault((string?)r.Attribute("testId") ?? "") ?? name, name,
                Status((string?)r.Attribute("outcome")),
                TimeSpan.TryParse((string?)r.Attribute("duration"), out var duration) ? duration : TimeSpan.Zero,
                (string?)error?.Element(Ns + "Message"), (string?)error?.Element(Ns + "StackTrace"),
                (string?)output?.Element(Ns + "StdOut"));
        }).ToList();
    }

    public static TestStatus Status(string? outcome) => outcome switch
    {
        "Passed" => TestStatus.Passed,
        "NotExecuted" => TestStatus.Skipped,
        _ => TestStatus.Failed,
    };
}
