/*
 * Parses the command line, runs the handler chosen by the verb, and turns each handler's outcome
 * into a process exit code: 0 for success, 1 for failed or incomplete work, 2 for usage errors.
 * RunAsync owns a cancellation source tied to Ctrl+C and passes its token through DispatchAsync to
 * the asynchronous handlers. Synchronous handlers are wrapped in completed tasks. Most handlers
 * either resolve a test project through TryResolveProject or open the history database, call one
 * service, and print its report. The run verb is the main path: it builds the test command,
 * optionally captures source into history, runs the tests through the runner the engine selects,
 * saves the run and then checks it. The impact, why, flaky and untested verbs share dependency-map
 * loading that reuses a cached map when source file hashes still match.
 */
using System.Text.Json;
using TestBench.Core.Diagnostics;
using TestBench.Core.Discovery;
using TestBench.Core.Execution;
using TestBench.Core.Filtering;
using TestBench.Core.Impact;
using TestBench.Core.History;
using TestBench.Core;
using TestBench.Core.Model;
using TestBench.Core.Snapshots;

namespace TestBench.Cli;

/// <summary>
/// Runs the testbench command line.
/// </summary>
public static class CommandLineApp
{
    /// <summary>Everything passed. Also returned when a command is informational.</summary>
    public const int ExitSuccess = 0;

    /// <summary>A test ran and failed, or the run did not complete.</summary>
    public const int ExitTestsFailed = 1;

    /// <summary>Bad arguments, never a result about the code under test.</summary>
    public const int ExitUsageError = 2;

    /// <summary>
    /// Returns the process exit code. A parse error is reported before any Ctrl+C handling is wired
    /// up. Only cancellation and ArgumentException are mapped to codes here; any other exception
    /// propagates to the caller.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // Parse reports problems through options.Error rather than by throwing, so a bad argument
        // never reaches the dispatch below.
        var options = CommandLineOptions.Parse(args);
        if (options.Error is not null)
        {
            // Usage problems go to standard error, so standard output stays clean for verbs such
            // as discover --json.
            Console.Error.WriteLine(options.Error);
            return ExitUsageError;
        }

        // The using declaration disposes the source only when RunAsync returns, which is after the
        // awaited dispatch has finished with the token.
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process alive, so the running handler can see the token and
            // unwind. Without it, Ctrl+C would end the process at once, and neither the
            // "Cancelled." message nor exit code 1 would appear.
            e.Cancel = true;
            cancellation.Cancel();
        };

        try
        {
            // DispatchAsync is called inside the try block. Exceptions thrown synchronously by the
            // wrapped handlers are therefore caught below, just like faults from the awaited
            // tasks.
            return await DispatchAsync(options, cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Cancelled.");
            // A cancelled run is reported as failed rather than successful, which matches the
            // documented meaning of ExitTestsFailed: the run did not complete.
            return ExitTestsFailed;
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException thrown anywhere below is treated as bad input from the user and
            // gets the usage exit code rather than a test-failure code.
            Console.Error.WriteLine(exception.Message);
            return ExitUsageError;
        }
    }

    /// <summary>
    /// Verbs are matched as exact, case-sensitive strings. The synchronous handlers run during the
    /// switch itself, so only discover, run, verify, bisect and replay ever observe the
    /// cancellation token. Any unmatched verb falls to UnknownVerb, which prints help and returns
    /// 2.
    /// </summary>
    private static Task<int> DispatchAsync(CommandLineOptions options, CancellationToken cancellationToken) =>
        options.Verb switch
        {
            "discover" => DiscoverAsync(options, cancellationToken),
            "projects" => Task.FromResult(ShowProjects(options)),
            "run" => RunTestsAsync(options, cancellationToken),
            "verify" => VerifyAsync(options, cancellationToken),
            "snapshots" => Task.FromResult(ReviewSnapshots(options)),
            "history" => Task.FromResult(ShowHistory(options)),
            "why" => Task.FromResult(ExplainFailure(options)),
            "impact" => Task.FromResult(ShowImpact(options)),
            "command" => Task.FromResult(ShowCommand(options)),
            "lost" => Task.FromResult(ShowLostUpdates(options)),
            "drift" => Task.FromResult(ShowDrift(options)),
            "baseline" => Task.FromResult(SetOrListBaseline(options)),
            "broke" => Task.FromResult(ShowWhenItBroke(options)),
            "bisect" => BisectAsync(options, cancellationToken),
            "replay" => ReplayAsync(options, cancellationToken),
            "sessions" => Task.FromResult(ShowSessions(options)),
            "flaky" => Task.FromResult(ShowFlaky(options)),
            "untested" => Task.FromResult(ShowUntested(options)),
            "help" or "?" or "h" => Task.FromResult(ShowHelp()),
            _ => Task.FromResult(UnknownVerb(options.Verb)),
        };

    // ------------------------------------------------------------------ discover

    private static async Task<int> DiscoverAsync(CommandLineOptions options, CancellationToken cancellationToken)
    {
        // TryResolveProject has already printed the reason on failure, so each caller only has to
        // return the usage code.
        if (!TryResolveProject(options, out var projectPath)) return ExitUsageError;

        var discoverer = new RoslynTestDiscoverer();
        // Discovery is static analysis of the project's source; no tests are built or run here.
        var tests = await discoverer.DiscoverAsync(projectPath, cancellationToken).ConfigureAwait(false);

        if (options.Json)
        {
            // In JSON mode only the indented list of discovered tests is written to standard
            // output, so the output can be piped straight into another tool.
            Console.WriteLine(JsonSerializer.Serialize(tests, new JsonSerializerOptions { WriteIndented = true }));
            return ExitSuccess;
        }

        PrintDiscovered(tests);
        return ExitSuccess;
    }

    /// <summary>
    /// Lists test projects under -p, or under the current directory when -p is absent. Finding none
    /// still exits 0, because this verb is informational.
    /// </summary>
    private static int ShowProjects(CommandLineOptions options)
    {
        var directory = options.ProjectPath ?? Directory.GetCurrentDirectory();
        var projects = TestProjectFinder.Find(directory);

        if (projects.Count == 0)
        {
            Console.WriteLine($"No test projects found under {Path.GetFullPath(directory)}.");
            // The hint points to naming the .csproj directly, because the finder did not recognise
            // any project in this directory as a test project.
            Console.WriteLine("If the tests use a custom framework reference, name the .csproj directly.");
            return ExitSuccess;
        }

        Console.WriteLine($"{projects.Count} test project(s) under {Path.GetFullPath(directory)}:");
        Console.WriteLine();
        foreach (var project in projects) Console.WriteLine("  " + project);
        Console.WriteLine();
        Console.WriteLine("Run one with: testbench run -p <path>");

        return ExitSuccess;
    }

    // ------------------------------------------------------------------ run

    private static async Task<int> RunTestsAsync(CommandLineOptions options, CancellationToken cancellationToken)
    {
        // The resolved path replaces whatever the user typed; per the help text, -p may be a
        // .csproj, a solution or a directory.
        if (!TryResolveProject(options, out var projectPath)) return ExitUsageError;

        // The with expression copies the parsed run options and swaps in the resolved ProjectPath,
        // so the command builder and the runner both see the same resolved project.
        var runOptions = options.ToRunOptions() with { ProjectPath = projectPath };
        // The command is built even when the vstest engine will do the work; in that case it is
        // only printed, as the equivalent dotnet test line.
        var command = DotnetTestCommandBuilder.Build(runOptions);

        var usingVstest = runOptions.Engine is TestEngine.VsTestConsole;

        if (usingVstest)
        {
            // The console engine does not produce a `dotnet test` line, so show
            // what is actually being invoked.
            Console.WriteLine("Engine: vstest.console (live results)");
            // The vstest branch labels the line as an equivalent, because that engine does not run
            // this command itself.
            Console.WriteLine("Equivalent: " + command.ToDisplayString());
        }
        else
        {
            Console.WriteLine(command.ToDisplayString());
        }
        Console.WriteLine();

        // Verbosity at Detailed or above turns on streaming of the runner's raw output lines.
        var verbose = options.Verbosity >= Verbosity.Detailed;
        // An observer is created only when something will consume it. Verbose mode passes
        // Console.WriteLine as the line sink, and the vstest engine passes PrintLiveResult for
        // each result. For example, the default engine at normal verbosity gets a null observer,
        // while vstest at quiet verbosity gets an observer with only the per-result callback.
        var observer = usingVstest || verbose
            ? new DelegateTestRunObserver(verbose ? Console.WriteLine : null,
                                          usingVstest ? PrintLiveResult : null)
            : null;

        // With --no-history there is no recorder. Source capture, saving the run and the post-run
        // checks all depend on the recorder being non-null, so all three are skipped together.
        var recorder = options.NoHistory ? null : new RunRecorder(options.DatabasePath, log: null);
        SourceCaptureResult? capture = null;

        if (recorder is not null)
        {
            // Source is captured before the tests run, so the stored manifest reflects the tree as
            // it stood when the run began. Changes made while tests are running do not enter it.
            var sourceRoot = ProjectLocator.FindSourceRoot(projectPath);
            capture = recorder.CaptureSource(sourceRoot, cancellationToken);
            // A null capture means the capture was skipped. The run still goes ahead, and it is
            // saved without a manifest id.
            Console.WriteLine(capture is null
                ? $"Source capture skipped for {sourceRoot}."
                : $"Captured {capture.FileCount:N0} source file(s) from {sourceRoot} " +
                  $"(manifest {capture.ManifestId}, {capture.ManifestRowsWritten} row(s) written).");
            Console.WriteLine();
        }

        // The factory picks the runner implementation from runOptions, which is where the engine
        // choice lives.
        var runner = TestRunnerFactory.Create(runOptions);
        var run = await runner.RunAsync(runOptions, observer, cancellationToken).ConfigureAwait(false);

        // runId stays null when history is off. The manifest id links the saved run to its
        // captured source, and it is null when the capture was skipped.
        var runId = recorder?.SaveRun(run, projectPath, options.Build, capture?.ManifestId,
                                      options.Agent, options.Note);

        // Results are printed before the post-run checks, so any warnings appear after the
        // pass/fail summary.
        PrintRun(run, options.ShowPassed);

        // The post-run checks read the run back from the database by its id, so they run only when
        // the run was actually saved.
        if (runId is { } id)
        {
            var checks = PostRunAnalyzer.Analyze(options.DatabasePath, id, projectPath);
            PrintPostRunChecks(checks, id);
        }

        // A runner failure produces no results, so Failed can be 0. It must still count as a
        // failure, or a broken build would exit 0.
        return run.Failed > 0 || run.IsRunnerFailure ? ExitTestsFailed : ExitSuccess;
    }

    /// <summary>
    /// Compares what static discovery finds against what the runner actually executes. It always
    /// uses DotnetTestRunner, whatever engine was selected, and it passes no observer.
    /// </summary>
    private static async Task<int> VerifyAsync(CommandLineOptions options, CancellationToken cancellationToken)
    {
        if (!TryResolveProject(options, out var projectPath)) return ExitUsageError;

        var discoverer = new RoslynTestDiscoverer();
        var discovered = await discoverer.DiscoverAsync(projectPath, cancellationToken).ConfigureAwait(false);

        Console.WriteLine($"Discovered {discovered.Count} test(s) statically.");

        var run = await new DotnetTestRunner().RunAsync(
            options.ToRunOptions() with { ProjectPath = projectPath },
            cancellationToken: cancellationToken).ConfigureAwait(false);

        Console.WriteLine($"Runner reported {run.Tests.Count} result(s).");
        Console.WriteLine();

        // Reconcile merges the two lists into one entry per test, each flagged as runtime-only or
        // not, and as run or not.
        var reconciled = TestReconciler.Reconcile(discovered, run.Tests);
        var runtimeOnly = reconciled.Where(t => t.IsRuntimeOnly).ToList();
        // Runtime-only entries are excluded here, so the two lists are disjoint and every
        // reconciled entry lands in exactly one of the three counts.
        var notRun = reconciled.Where(t => !t.IsRuntimeOnly && !t.HasRun).ToList();

        // Matched is found by subtraction. For example, 50 reconciled entries with 3 runtime-only
        // and 5 not executed give 42 matched.
        Console.WriteLine($"Matched:      {reconciled.Count - runtimeOnly.Count - notRun.Count}");
        Console.WriteLine($"Runtime-only: {runtimeOnly.Count}");
        Console.WriteLine($"Not executed: {notRun.Count}");

        if (runtimeOnly.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("Reported by the runner but not found by static discovery:");
            foreach (var test in runtimeOnly) Console.WriteLine("  " + test.FullyQualifiedName);
        }

        if (notRun.Count > 0)
        {
            Console.WriteLine();
            // Tests that were discovered but not run are listed without failing the command,
            // because a filter can legitimately exclude them.
            Console.WriteLine("Discovered but not executed (expected when a filter was applied):");
            foreach (var test in notRun) Console.WriteLine("  " + test.FullyQualifiedName);
        }

        // Only runtime-only results fail verify: they are tests that static discovery cannot see.
        // Test failures themselves do not affect this exit code.
        return runtimeOnly.Count > 0 ? ExitTestsFailed : ExitSuccess;
    }

    // ------------------------------------------------------------------ impact

    /// <summary>
    /// Builds the impact map for the selected project, from a cached copy when
    /// nothing has changed since it was built.
    /// </summary>
    private static ImpactMap? TryLoadImpactMap(CommandLineOptions options, out string? sourceRoot)
    {
        // sourceRoot is set first so that every early return leaves the out value defined. A null
        // map tells callers that no project was given or that it could not be resolved; unlike
        // TryResolveProject, this path prints nothing.
        sourceRoot = null;
        if (string.IsNullOrWhiteSpace(options.ProjectPath) ||
            !ProjectLocator.TryResolve(options.ProjectPath, out var projectPath, out _))
        {
            return null;
        }

        sourceRoot = ProjectLocator.FindSourceRoot(projectPath);
        var sources = ProjectSourceCollector.CollectSourceFiles(projectPath);
        // These hashes of the current sources are the cache key. TryLoad compares them with the
        // hashes saved alongside the map, and returns null when it cannot reuse the map.
        var hashes = ImpactMapCache.HashFiles(sources);
        var cachePath = ImpactMapCache.DefaultPath(projectPath);

        var cached = ImpactMapCache.TryLoad(cachePath, hashes, out _);
        if (cached is not null) return cached;

        // The test assembly's location depends on the configuration. When it is not found, an
        // empty string is passed, so references are collected from no assembly path.
        var testAssembly = TestAssemblyLocator.Find(projectPath, options.Configuration);
        var references = ProjectSourceCollector.CollectReferenceAssemblies(testAssembly ?? string.Empty);
        var built = ImpactAnalyzer.Create(sources, references).BuildMap();
        // The map is saved with the same hashes it was built from, so the next call on unchanged
        // source can load it instead of rebuilding.
        ImpactMapCache.Save(cachePath, built, hashes);
        return built;
    }

    /// <summary>
    /// Repeats the cache-or-build steps of TryLoadImpactMap inline, so that it can report why the
    /// cache was not used. It then maps the changed files to the tests they may affect.
    /// </summary>
    private static int ShowImpact(CommandLineOptions options)
    {
        if (!TryResolveProject(options, out var projectPath)) return ExitUsageError;

        // At least one --file is required, because an empty change set has nothing to analyse.
        if (options.Files.Count == 0)
        {
            Console.Error.WriteLine("Pass at least one changed file with --file <path> (repeatable).");
            return ExitUsageError;
        }

        var sources = ProjectSourceCollector.CollectSourceFiles(projectPath);
        var references = ProjectSourceCollector.CollectReferenceAssemblies(
            TestAssemblyLocator.Find(projectPath, options.Configuration) ?? string.Empty);

        Console.WriteLine($"Analysing {sources.Count} source file(s) across " +
                          $"{ProjectSourceCollector.CollectProjects(projectPath).Count} project(s)...");

        // Reuse the saved map when the source is unchanged.
        var cachePath = ImpactMapCache.DefaultPath(projectPath);
        var hashes = ImpactMapCache.HashFiles(sources);
        // When TryLoad returns null, cacheReason carries the explanation that is printed on the
        // rebuild line.
        var map = ImpactMapCache.TryLoad(cachePath, hashes, out var cacheReason);

        if (map is null)
        {
            Console.WriteLine("Rebuilding the map (" + cacheReason + ")");
            map = ImpactAnalyzer.Create(sources, references).BuildMap();
            ImpactMapCache.Save(cachePath, map, hashes);
        }
        else
        {
            Console.WriteLine("Using the cached map.");
        }
        Console.WriteLine();

        // Paths are made absolute, with relative ones resolved against the current directory, so
        // they can be compared with the paths the map holds.
        var changed = options.Files.Select(Path.GetFullPath).ToList();
        var result = map.TestsAffectedBy(changed);

        // An incomplete result means the map cannot bound the affected set. The advice is then to
        // run every test, and the command still exits 0 because it is only advisory.
        if (!result.IsComplete)
        {
            Console.WriteLine("Cannot narrow the run: " + result.Reason);
            Console.WriteLine($"Run all {map.AllTests.Count} test(s).");
            return ExitSuccess;
        }

        // A complete result with no affected tests may carry its own reason. That reason is
        // printed in place of the generic message.
        if (result.AffectedTests.Count == 0)
        {
            Console.WriteLine(result.Reason ?? "No tests appear to be affected.");
            return ExitSuccess;
        }

        Console.WriteLine($"{result.AffectedTests.Count} of {map.AllTests.Count} test(s) likely affected:");
        foreach (var test in result.AffectedTests) Console.WriteLine("  " + test);
        Console.WriteLine();
        Console.WriteLine("Suggested filter:");
        // FilterBuilder turns the fully qualified names into a single filter expression that can
        // be passed back with -f.
        Console.WriteLine("  " + FilterBuilder.FromFullyQualifiedNames(result.AffectedTests));

        return ExitSuccess;
    }

    private static int ShowHistory(CommandLineOptions options)
    {
        using var database = HistoryDatabase.Open(options.DatabasePath);
        var store = new RunHistoryStore(database);
        // --limit caps how many of the most recent runs are listed.
        var runs = store.RecentRuns(options.Limit);

        if (runs.Count == 0)
        {
            Console.WriteLine("No recorded runs yet.");
            return ExitSuccess;
        }

        foreach (var run in runs)
        {
            // Start times are stored as UTC ticks and converted to local time only for display.
            var started = new DateTime(run.StartedUtcTicks, DateTimeKind.Utc).ToLocalTime();
            // Duration is the tick difference between finish and start, shown below in seconds
            // with two decimals.
            var duration = TimeSpan.FromTicks(run.FinishedUtcTicks - run.StartedUtcTicks);
            // A run with any failures shows its failure count, otherwise its pass count. For
            // example, 40 passed with 2 failed shows "2 failed".
            var result = run.Failed > 0 ? $"{run.Failed} failed" : $"{run.Passed} passed";

            // Fixed widths keep the columns aligned: the id is right-aligned in 5 characters, the
            // result is left-aligned in 14, and the duration is 6 wide.
            Console.WriteLine(
                $"  {run.Id,5}  {started:yyyy-MM-dd HH:mm}  {result,-14}  {duration.TotalSeconds,6:F2}s  {(run.DidBuild ? "built" : "no-build")}");
        }

        Console.WriteLine();
        // The footer names the database file and the total size of the stored source snapshots.
        Console.WriteLine($"History: {database.DatabasePath} ({database.TotalBlobBytes():N0} bytes of source snapshots)");
        return ExitSuccess;
    }

    private static int ExplainFailure(CommandLineOptions options)
    {
        // why needs a test name; without one it prints usage and returns 2 before the database is
        // opened.
        if (string.IsNullOrWhiteSpace(options.Test))
        {
            Console.Error.WriteLine("Usage: testbench why <FullyQualifiedTestName>");
            return ExitUsageError;
        }

        using var database = HistoryDatabase.Open(options.DatabasePath);
        var store = new RunHistoryStore(database);

        // The impact map is what turns "these files changed" into "and these
        // are the ones this test plausibly depends on". Build or reuse it when
        // the project is known.
        var impactMap = TryLoadImpactMap(options, out var changedRoot);
        // Without a resolvable -p, both the map and changedRoot are null, and the explanation gets
        // no dependency information to narrow the changed files.
        var report = CulpritAnalyzer.Explain(store, impactMap, options.Test!, changedRoot);

        Console.WriteLine(report.FullyQualifiedName);
        Console.WriteLine();

        // This line is printed only when the report carries a last-pass time.
        if (report.LastPassedUtc is { } passed)
            Console.WriteLine($"Last passed: {passed.ToLocalTime():yyyy-MM-dd HH:mm:ss} (run {report.LastPassingRunId})");

        if (report.Note is not null) Console.WriteLine(report.Note);

        // The suspects are the subset of changed files that this test depends on, so the header
        // shows that subset's size against all the changed files.
        if (report.HasSuspects)
        {
            Console.WriteLine();
            Console.WriteLine($"Most likely cause ({report.SuspectFiles.Count} of {report.ChangedFiles.Count} changed files this test depends on):");
            foreach (var file in report.SuspectFiles) Console.WriteLine("  " + file);
        }

        if (report.ChangedFiles.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine($"All files changed since then: {report.ChangedFiles.Count}");
            foreach (var change in report.ChangedFiles) Console.WriteLine("  " + change);
        }

        // Timing is read straight from the history store, independently of the failure report, so
        // it is shown even when no changes were found.
        var timing = store.Timing(options.Test!);
        if (timing is not null)
        {
            Console.WriteLine();
            // The regression marker and percentage appear only when the store flags the latest
            // duration as a regression against the median.
            Console.WriteLine(
                $"Timing: latest {timing.LatestMs:F0} ms, median {timing.MedianMs:F0} ms " +
                $"over {timing.SampleSize} sample(s)" +
                (timing.IsRegression ? $"  REGRESSION +{timing.ChangePercent:F0}%" : string.Empty));
        }

        return ExitSuccess;
    }

    // ------------------------------------------------------------------ snapshots

    private static int ReviewSnapshots(CommandLineOptions options)
    {
        // --dir takes precedence; -p is used as the snapshot root only when --dir is absent.
        var directory = options.Directory ?? options.ProjectPath;
        if (string.IsNullOrWhiteSpace(directory))
        {
            Console.Error.WriteLine("--dir is required (the snapshot root to scan).");
            return ExitUsageError;
        }

        var service = new SnapshotReviewService();
        // The directory is made absolute before scanning, so relative input resolves against the
        // current directory.
        var changes = service.Scan(Path.GetFullPath(directory));

        if (changes.Count == 0)
        {
            Console.WriteLine("No pending snapshot changes.");
            return ExitSuccess;
        }

        Console.WriteLine($"Snapshot Changes: {changes.Count}");
        Console.WriteLine();

        foreach (var change in changes)
        {
            Console.WriteLine(change.IsNew ? "  NEW      " + change.Name : "  CHANGED  " + change.Name);
            // At most ten differences are shown per snapshot. For example, 14 differences show ten
            // lines, then "... and 4 more".
            foreach (var difference in change.Differences.Take(10))
                Console.WriteLine("             " + difference);
            if (change.Differences.Count > 10)
                Console.WriteLine($"             ... and {change.Differences.Count - 10} more");
        }

        // Repeated changes of the same shape are the fast path: one review
        // covers every snapshot they appear in.
        var patterns = SnapshotPatternAnalyzer.FindPatterns(changes, minimumRepeats: 2);
        if (patterns.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("Repeated changes:");
            foreach (var pattern in patterns)
            {
                // For each pattern, this counts the changes that the pattern alone fully explains,
                // and compares it with how many snapshots the pattern appears in.
                var explained = SnapshotPatternAnalyzer.ChangesFullyExplainedBy(new[] { pattern }, changes).Count;
                Console.WriteLine("  " + pattern);
                Console.WriteLine($"     {explained} of {pattern.SnapshotCount} can be accepted on this pattern alone");
            }
        }

        // Accept is checked before reject, so when both flags are passed only the accept runs and
        // the method returns.
        if (options.AcceptAll)
        {
            var accepted = service.AcceptAll(changes);
            Console.WriteLine();
            Console.WriteLine($"Accepted {accepted} snapshot(s).");
            return ExitSuccess;
        }

        if (options.RejectAll)
        {
            var rejected = service.RejectAll(changes);
            Console.WriteLine();
            Console.WriteLine($"Rejected {rejected} snapshot(s).");
            return ExitSuccess;
        }

        // With neither flag, the scan has written nothing; the review is read-only.
        Console.WriteLine();
        Console.WriteLine("Nothing changed. Pass --accept-all or --reject-all to apply a decision.");
        return ExitSuccess;
    }
    /// <summary>
    /// Prints nothing at all when the analysis has no findings, so clean runs add no extra output.
    /// </summary>
    private static void PrintPostRunChecks(PostRunReport report, long runId)
    {
        if (!report.HasFindings) return;

        Console.WriteLine();
        Console.WriteLine($"Checks on run {runId}:");
        foreach (var warning in report.Warnings) Console.WriteLine("  " + warning);
    }
    private static int ShowLostUpdates(CommandLineOptions options)
    {
        using var database = HistoryDatabase.Open(options.DatabasePath);
        var detector = new LostUpdateDetector(database);
        // At least DefaultLossScan runs are examined. --limit can raise that number but not lower
        // it: a limit of 50 scans 200 runs, and a limit of 500 scans 500.
        var report = detector.Detect(options.ProjectPath, Math.Max(options.Limit, DefaultLossScan));

        // --cross-agent narrows the list to collisions between different agents; otherwise every
        // lost update is listed.
        var losses = options.CrossAgentOnly ? report.CrossAgent : report.LostUpdates;

        Console.WriteLine($"Examined {report.RunsExamined} captured run(s)" +
                          (report.Agents.Count == 0 ? "." : " across " + string.Join(", ", report.Agents) + "."));
        Console.WriteLine();

        if (losses.Count == 0)
        {
            // The report's note, when present, explains why nothing was found; otherwise a generic
            // message is printed.
            Console.WriteLine(report.Note ?? "Nothing was discarded.");
            return ExitSuccess;
        }

        foreach (var loss in losses)
        {
            Console.WriteLine("  " + loss.Path);
            Console.WriteLine("    " + loss.Describe());
            // Each loss suggests a replay command that writes out the run holding the discarded
            // version, without building it.
            Console.WriteLine($"    Recover with: testbench replay {loss.LostRunId} --materialize-only");
            Console.WriteLine();
        }

        // The cross-agent count is printed from the full report, whichever list was shown above.
        Console.WriteLine($"{losses.Count} discarded change(s); {report.CrossAgent.Count} between different agents.");
        return ExitSuccess;
    }

    /// <summary>How many runs to consider when looking for a previous version of a file.</summary>
    private const int DefaultLossScan = 200;

    private static int ShowDrift(CommandLineOptions options)
    {
        using var database = HistoryDatabase.Open(options.DatabasePath);
        var store = new RunHistoryStore(database);
        var detector = new OutputDriftDetector(database);

        // --run selects the later run of the comparison, and the latest recorded run is the
        // default.
        var afterRun = options.RunId ?? store.LatestRun()?.Id;
        if (afterRun is not { } after)
        {
            Console.WriteLine("No runs recorded yet.");
            return ExitSuccess;
        }

        // The baseline takes precedence over --against, which takes precedence over the previous
        // run. Only the baseline path can return null, so a null report is reported as a missing
        // baseline.
        var report = options.Baseline is not null
            ? detector.CompareToBaseline(after, options.Baseline)   // null when no such baseline
            : options.AgainstRunId is { } before
                ? detector.Compare(before, after)
                : detector.AgainstPrevious(after);

        if (report is null)
        {
            Console.Error.WriteLine($"No baseline named '{options.Baseline}'. Pin one with: testbench baseline <runId> --baseline <name>");
            return ExitUsageError;
        }

        Console.WriteLine($"Run {report.AfterRunId} against " +
                          (report.BaselineName is null ? $"run {report.BeforeRunId}" : $"baseline '{report.BaselineName}'"));
        Console.WriteLine(report.Summary);

        // OrderByDescending on the boolean puts silent drifts first: tests whose output changed
        // while they still pass.
        foreach (var drift in report.Drifts.OrderByDescending(d => d.IsSilent))
        {
            Console.WriteLine();
            Console.WriteLine("  " + drift.Summary() + (drift.IsSilent ? "   [still passing]" : string.Empty));

            foreach (var line in drift.Diff) Console.WriteLine("      " + line);
        }

        if (report.AddedTests.Count > 0)
        {
            Console.WriteLine();
            // At most ten newly added test names are listed, on one line.
            Console.WriteLine("  New since: " + string.Join(", ", report.AddedTests.Take(10)));
        }

        return ExitSuccess;
    }

    private static int SetOrListBaseline(CommandLineOptions options)
    {
        using var database = HistoryDatabase.Open(options.DatabasePath);
        var detector = new OutputDriftDetector(database);
        var store = new RunHistoryStore(database);

        // With neither --run nor --baseline, the verb lists the existing pins. With either one, it
        // pins a run.
        if (options.RunId is null && options.Baseline is null)
        {
            // No arguments: list what exists.
            var existing = detector.ListBaselines();
            if (existing.Count == 0)
            {
                Console.WriteLine("No baselines pinned. Pin one with: testbench baseline <runId> --baseline <name>");
                return ExitSuccess;
            }

            foreach (var entry in existing)
            {
                var created = new DateTime(entry.CreatedUtcTicks, DateTimeKind.Utc).ToLocalTime();
                Console.WriteLine($"  {entry.Name,-20} run {entry.RunId,-6} {created:yyyy-MM-dd HH:mm}  {entry.Note}");
            }
            return ExitSuccess;
        }

        // --baseline given alone pins the latest recorded run.
        var runId = options.RunId ?? store.LatestRun()?.Id;
        if (runId is not { } id)
        {
            Console.WriteLine("No runs recorded yet.");
            return ExitSuccess;
        }

        // When only --run is given, Baseline is null and is passed as it is; the confirmation
        // prints the name from the returned record.
        var record = detector.SetBaseline(id, options.Baseline, options.Note);
        Console.WriteLine($"Baseline '{record.Name}' now points at run {record.RunId}.");
        Console.WriteLine("Compare against it with: testbench drift --baseline " + record.Name);
        return ExitSuccess;
    }

    /// <summary>
    /// Answers from recorded history alone: it finds the last passing run and the first failing
    /// run, with nothing built or run.
    /// </summary>
    private static int ShowWhenItBroke(CommandLineOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Test))
        {
            Console.Error.WriteLine("Usage: testbench broke <FullyQualifiedTestName>");
            return ExitUsageError;
        }

        using var database = HistoryDatabase.Open(options.DatabasePath);
        var service = new BisectService(database);
        var transition = service.FindTransition(options.Test, options.ProjectPath);

        Console.WriteLine(transition.Summary);

        // When no transition is found, only the summary is printed, and the command still exits 0.
        if (!transition.Found) return ExitSuccess;

        Console.WriteLine();
        // A null timestamp formats as empty text, rather than failing the interpolation.
        Console.WriteLine($"  Last passed:  run {transition.LastPassingRunId} at {transition.LastPassedUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        Console.WriteLine($"  First failed: run {transition.FirstFailingRunId} at {transition.FirstFailedUtc?.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        Console.WriteLine();

        // --limit caps the changed files listed. For example, 30 changes with a limit of 20 show
        // 20 lines, then "... and 10 more".
        foreach (var change in transition.ChangedFiles.Take(options.Limit))
            Console.WriteLine($"  {change}");

        if (transition.ChangedFiles.Count > options.Limit)
            Console.WriteLine($"  ... and {transition.ChangedFiles.Count - options.Limit} more (raise --limit)");

        Console.WriteLine();
        Console.WriteLine("Prove which one did it with: testbench bisect " + options.Test);

        return ExitSuccess;
    }

    /// <summary>
    /// Unlike broke, this builds and tests trees to prove a culprit, so it takes the cancellation
    /// token and can run for minutes.
    /// </summary>
    private static async Task<int> BisectAsync(CommandLineOptions options, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(options.Test))
        {
            Console.Error.WriteLine("Usage: testbench bisect <FullyQualifiedTestName> [-p <project>]");
            return ExitUsageError;
        }

        using var database = HistoryDatabase.Open(options.DatabasePath);
        var service = new BisectService(database);

        Console.WriteLine("Bisecting " + options.Test + ". Each trial builds the tree, so this takes a few minutes.");
        Console.WriteLine();

        // MaxTrials caps the number of build-and-test experiments, and OutputPath is passed on as
        // where to work.
        var result = await service.BisectAsync(
            options.Test!, options.ProjectPath, options.MaxTrials,
            options.OutputPath, cancellationToken).ConfigureAwait(false);

        foreach (var trial in result.Trials) Console.WriteLine("  " + trial);

        Console.WriteLine();
        Console.WriteLine(result.Summary);

        if (result.CulpritFiles.Count > 0)
        {
            Console.WriteLine();
            foreach (var file in result.CulpritFiles) Console.WriteLine("  " + file);
        }

        // The directory of the tree under test is reported only when the service returned one.
        if (!string.IsNullOrEmpty(result.Directory))
        {
            Console.WriteLine();
            Console.WriteLine("Tree under test left at: " + result.Directory);
        }

        // A bisect that could not prove a culprit exits 1, so scripts can tell a proven answer
        // from an inconclusive one.
        return result.IsProven ? ExitSuccess : ExitTestsFailed;
    }

    private static async Task<int> ReplayAsync(CommandLineOptions options, CancellationToken cancellationToken)
    {
        using var database = HistoryDatabase.Open(options.DatabasePath);
        var store = new RunHistoryStore(database);

        // Defaults to the latest recorded run when --run is absent.
        var runId = options.RunId ?? store.LatestRun()?.Id;
        if (runId is not { } id)
        {
            Console.WriteLine("No runs recorded yet.");
            return ExitSuccess;
        }

        var service = new RunReplayService(database);

        // Materialize-only writes the archived files and returns without building or running
        // anything.
        if (options.MaterializeOnly)
        {
            // Without --overwrite, existing files that differ from the archive are kept and
            // reported as conflicts.
            var materialized = service.Materialize(id, options.OutputPath, options.Overwrite, cancellationToken);

            Console.WriteLine($"Wrote {materialized.FilesWritten:N0} file(s) to {materialized.Directory}");
            var conflicts = materialized.Conflicts;
            if (conflicts.Count > 0)
                Console.WriteLine($"{conflicts.Count:N0} existing file(s) differ from the archive and were " +
                                  "left alone; pass --overwrite to replace them.");
            // The note is shown in place of the project path when the materialized tree has no
            // test project path.
            Console.WriteLine(materialized.ProjectPath is null ? materialized.Note : "Test project: " + materialized.ProjectPath);
            return ExitSuccess;
        }

        Console.WriteLine($"Replaying run {id}. This builds from scratch, so allow a few minutes.");
        Console.WriteLine();

        // The replay settings are taken from the command-line options for this run.
        var result = await service.ReplayAsync(id, new ReplayOptions
        {
            TargetDirectory = options.OutputPath,
            Overwrite = options.Overwrite,
            Configuration = options.Configuration,
            Framework = options.Framework,
            Filter = options.Filter,
        }, cancellationToken).ConfigureAwait(false);

        Console.WriteLine(result.Summary);

        // One line is printed for each test whose replayed outcome differs from the archived one.
        foreach (var change in result.Differed)
            Console.WriteLine($"  {change.FullyQualifiedName}: archived {change.Before}, " +
                              $"replayed {change.After}");

        // Exits 0 only when the replay reproduced the archived results.
        return result.IsFaithful ? ExitSuccess : ExitTestsFailed;
    }

    private static int ShowSessions(CommandLineOptions options)
    {
        using var database = HistoryDatabase.Open(options.DatabasePath);
        // At least 100 runs are scanned, and --limit can only raise that.
        var scan = Math.Max(options.Limit, 100);
        // The idle gap is clamped to at least one minute, so zero or negative input becomes one
        // minute.
        var sessions = SessionBuilder.Build(
            database, options.ProjectPath, scan,
            idleGap: TimeSpan.FromMinutes(Math.Max(options.IdleGapMinutes, 1)));

        // The text narrative is always printed, with a detail limit of 5 passed to the narrator.
        Console.WriteLine(SessionNarrator.ToText(sessions, narrateDetailUpTo: 5));

        // The HTML report and its lost-update detection run only when --out is given.
        if (options.OutputPath is null) return ExitSuccess;

        // Lost updates are detected over the same scan window, so the HTML report covers the same
        // runs as the sessions.
        var losses = new LostUpdateDetector(database).Detect(options.ProjectPath, scan).LostUpdates;
        var written = SessionNarrator.WriteHtml(sessions, losses, options.OutputPath);

        Console.WriteLine();
        Console.WriteLine("Report written to " + written);
        return ExitSuccess;
    }

    private static int ShowFlaky(CommandLineOptions options)
    {
        using var database = HistoryDatabase.Open(options.DatabasePath);
        // The impact map is optional here; without a resolvable -p, both the map and sourceRoot
        // are null.
        var impactMap = TryLoadImpactMap(options, out var sourceRoot);

        var report = new FlakyDetector(database).Detect(
            options.ProjectPath, Math.Max(options.Limit, 100), impactMap, sourceRoot);

        Console.WriteLine(report.Summary);

        foreach (var test in report.Tests)
        {
            Console.WriteLine();
            Console.WriteLine("  " + test.Summary());

            // At most five pieces of evidence are printed for each flaky test.
            foreach (var evidence in test.Evidence.Take(5))
                Console.WriteLine("      " + evidence);
        }

        return ExitSuccess;
    }

    private static int ShowUntested(CommandLineOptions options)
    {
        // Unlike flaky, this verb requires a resolvable project and exits 2 without one.
        if (!TryResolveProject(options, out var projectPath)) return ExitUsageError;

        var map = TryLoadImpactMap(options, out var sourceRoot);
        // The map is built again through TryLoadImpactMap from options.ProjectPath, and a null map
        // is a usage error here.
        if (map is null)
        {
            Console.Error.WriteLine("Could not build a dependency map for that project.");
            return ExitUsageError;
        }

        // The estimate is derived only from the dependency map, with no tests executed.
        var estimate = CoverageEstimator.Estimate(map);

        Console.WriteLine(estimate.Summary);
        Console.WriteLine();
        Console.WriteLine("Reachability, not execution coverage: a reached type has a test that can get to it, " +
                          "not necessarily one that checks it.");

        if (estimate.UnreachedFiles.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("Files no test can reach:");
            // --limit caps both the unreached files listed and the "more" count below it.
            foreach (var file in estimate.UnreachedFiles.Take(options.Limit))
            {
                Console.WriteLine("  " + file.Path);
                // At most five type names are shown for each unreached file.
                Console.WriteLine("      " + string.Join(", ", file.Types.Take(5)));
            }
            if (estimate.UnreachedFiles.Count > options.Limit)
                Console.WriteLine($"  ... and {estimate.UnreachedFiles.Count - options.Limit} more (raise --limit)");
        }

        if (estimate.HighestBlastRadius.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("Most depended on (a change here touches the most tests):");
            foreach (var entry in estimate.HighestBlastRadius)
                Console.WriteLine($"  {entry.TestCount,4}  {entry.Type}");
        }

        return ExitSuccess;
    }

    // ------------------------------------------------------------------ other

    private static int ShowCommand(CommandLineOptions options)
    {
        if (!TryResolveProject(options, out var projectPath)) return ExitUsageError;

        // Builds the same command as run does, from the resolved project, and only prints it.
        var command = DotnetTestCommandBuilder.Build(options.ToRunOptions() with { ProjectPath = projectPath });
        Console.WriteLine(command.ToDisplayString());
        return ExitSuccess;
    }

    private static void PrintDiscovered(IReadOnlyList<DiscoveredTest> tests)
    {
        // Tests are grouped under Namespace.ClassName, or the class name alone when the namespace
        // is empty, and sorted ordinally. For example, OrderTests with no namespace is grouped
        // under "OrderTests".
        foreach (var group in tests.GroupBy(t => string.IsNullOrEmpty(t.Namespace) ? t.ClassName : t.Namespace + "." + t.ClassName)
                                   .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            Console.WriteLine(group.Key);
            foreach (var test in group.OrderBy(t => t.MethodName, StringComparer.Ordinal))
            {
                // "[Fact]" is padded to the width of "[Theory]", so method names line up.
                var kind = test.IsTheory ? "[Theory]" : "[Fact]  ";
                var traits = test.Traits.Count == 0
                    ? string.Empty
                    : "  " + string.Join(" ", test.Traits.Select(t => $"[{t.Name}={t.Value}]"));
                var skip = test.SkipReason is null ? string.Empty : "  (skipped: " + test.SkipReason + ")";
                Console.WriteLine($"  {kind} {test.MethodName}{traits}{skip}");
            }
            Console.WriteLine();
        }

        Console.WriteLine($"{tests.Count} test(s).");
    }

    /// <summary>
    /// Called once per result by the vstest observer, and stamped with local time to the
    /// millisecond.
    /// </summary>
    private static void PrintLiveResult(TestResult test)
    {
        // Any status other than the three named ones is shown as its upper-cased enum name.
        var status = test.Status switch
        {
            TestStatus.Passed => "PASS",
            TestStatus.Failed => "FAIL",
            TestStatus.Skipped => "SKIP",
            _ => test.Status.ToString().ToUpperInvariant(),
        };

        Console.WriteLine($"  [{DateTime.Now:HH:mm:ss.fff}] {status}  {test.DisplayName}  " +
                          $"({test.Duration.TotalMilliseconds:F0} ms)");
    }

    private static void PrintRun(TestRun run, bool showPassed)
    {
        // When the runner itself failed, its raw output is printed instead of results, and the
        // summary line is skipped.
        if (run.IsRunnerFailure)
        {
            Console.WriteLine("The runner produced no results (build failure or bad project path).");
            Console.WriteLine();
            Console.WriteLine(run.RunnerOutput);
            return;
        }

        foreach (var test in run.Tests)
        {
            // Passing tests are hidden unless --show-passed is given; skipped and failing tests
            // are always shown.
            if (test.Status == TestStatus.Passed && !showPassed) continue;

            if (test.Status == TestStatus.Passed)
            {
                Console.WriteLine($"PASS  {test.DisplayName}  ({test.Duration.TotalMilliseconds:F0} ms)");
            }
            else if (test.Status == TestStatus.Skipped)
            {
                Console.WriteLine("SKIP  " + test.DisplayName);
            }
            else
            {
                // Every status that is neither passed nor skipped gets the full failure detail.
                PrintFailure(test);
            }
        }

        Console.WriteLine();
        Console.WriteLine($"{run.Passed} passed   {run.Failed} failed   {run.Skipped} skipped   " +
                          $"{run.Duration.TotalSeconds:F2} sec");
    }

    private static void PrintFailure(TestResult test)
    {
        Console.WriteLine();
        Console.WriteLine($"{test.Status.ToString().ToUpperInvariant()}  {test.DisplayName}  " +
                          $"({test.Duration.TotalMilliseconds:F0} ms)");

        // Each section is printed only when the result carries it.
        if (test.ErrorMessage is not null) Console.WriteLine(Indent(test.ErrorMessage));

        if (test.Output is not null)
        {
            Console.WriteLine("  Output:");
            Console.WriteLine(Indent(test.Output, "    "));
        }

        if (test.StackTrace is not null)
        {
            Console.WriteLine("  Stack:");
            Console.WriteLine(Indent(test.StackTrace, "    "));
        }
    }

    /// <summary>
    /// CRLF is normalised to LF before splitting, so no line keeps a stray carriage return. The
    /// lines are rejoined with the platform newline. For example, "a\r\nb" becomes "  a", a
    /// newline, then "  b".
    /// </summary>
    private static string Indent(string text, string prefix = "  ")
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        return string.Join(Environment.NewLine, lines.Select(line => prefix + line));
    }

    /// <summary>
    /// Prints the resolver's error to standard error on failure, so callers only need to return the
    /// usage code.
    /// </summary>
    private static bool TryResolveProject(CommandLineOptions options, out string? projectPath)
    {
        if (ProjectLocator.TryResolve(options.ProjectPath, out projectPath, out var error))
            return true;

        Console.Error.WriteLine(error);
        return false;
    }

    /// <summary>
    /// Help goes to standard output after the error, and the verb still exits 2 even though
    /// ShowHelp itself returns 0.
    /// </summary>
    private static int UnknownVerb(string verb)
    {
        Console.Error.WriteLine($"Unknown command '{verb}'.");
        ShowHelp();
        return ExitUsageError;
    }

    /// <summary>
    /// The raw string literal's indentation is stripped relative to its closing quotes, so the help
    /// text prints flush left.
    /// </summary>
    private static int ShowHelp()
    {
        Console.WriteLine(
            """
            testbench <command> [options]

            Commands:
              projects   List the test projects under a directory or in a solution
              discover   List tests found by static (Roslyn) discovery
              run        Run tests and report results
              verify     Discover, run, and report any result discovery missed
              snapshots  Review pending snapshot changes (accept or reject)
              history    List recent recorded runs
              why        Show what changed since a test last passed
              impact     Suggest which tests some changed files could affect
              command    Print the equivalent dotnet test command and exit
              help       Show this help

            Analysis (reads recorded history; no version control required):
              lost       Find work that was written and then silently overwritten
              drift      Show tests whose output changed, including ones still passing
              baseline   Pin a run as the reference behaviour, or list the pins
              broke      Find the run a test stopped passing in (instant)
              bisect     Prove which changed file broke a test, by experiment
              replay     Rebuild an archived run's source and run it again
              sessions   Render history as an account of what happened
              flaky      Find tests that changed outcome without their code changing
              untested   List code no test can reach

            Options:
              -p, --project <path>    Test .csproj, a .sln with one test project, or a directory
              -f, --filter <expr>     VSTest filter, e.g. "Category=Pricing&Speed!=Slow"
              -c, --configuration     Debug (default) or Release
              -v, --verbosity <lvl>   quiet|minimal|normal|detailed|diagnostic
                  --framework <tfm>   Target framework, e.g. net8.0
              -e, --env NAME=VALUE    Environment gate; repeatable
                  --no-build          Skip the build
                  --no-restore        Skip the restore
                  --json              Machine-readable output (discover)
                  --show-passed       List passing tests too (run)
              -t, --test <name>       Fully qualified test name (why)
                  --db <path>         History database (default: per-user file)
                  --live              Stream results as they finish (vstest.console engine)
                  --isolate-build     Build into a private directory (avoids concurrent collisions)
                  --build-key <name>  Reuse a named private build directory (keeps it incremental)
                  --no-history        Skip recording this run
                  --limit <n>         Rows to list (history)
                  --file <path>       Changed file (impact); repeatable
              -d, --dir <path>        Snapshot root (snapshots)
                  --accept-all        Approve every pending snapshot (snapshots)
                  --reject-all        Discard every pending snapshot (snapshots)
                  --agent <name>      Who is running; recorded for attribution (run)
                  --note <text>       What this run was for; also the baseline note
                  --run <id>          Run to act on (drift, replay, baseline)
                  --against <id>      Compare against this run instead (drift)
                  --baseline <name>   Pinned baseline to use or create (drift, baseline)
                  --out <path>        Where to write a report or materialised tree
                  --materialize-only  Write the tree out without running it (replay)
                  --overwrite         Replace files in --out that differ from the archive (replay)
                  --max-trials <n>    Trial budget (bisect); default 12
                  --idle-gap <mins>   Idle time that ends a session (sessions); default 45
                  --cross-agent       Only collisions between different agents (lost)

            Examples:
              testbench discover -p TestBench.UnitTests
              testbench run -p TestBench.UnitTests --no-build --agent claude --note "rounding fix"
              testbench lost --cross-agent
              testbench baseline --note "matches the reference implementation"
              testbench drift --baseline default
              testbench broke Sample.OrderTests.CalculatesTotal
              testbench bisect Sample.OrderTests.CalculatesTotal -p Sample.Tests
              testbench sessions --out session-report.html
            """);

        // Help is informational, so it exits 0.
        return ExitSuccess;
    }
}
