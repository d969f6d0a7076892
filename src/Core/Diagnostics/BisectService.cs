/*
 * Finds the pair of recorded runs where a test went from passing to failing, then bisects the
 * files that changed between them. FindTransition reads outcome history and manifests from the
 * store. BisectAsync calls it, rebuilds the passing run's sources in a directory, and then runs
 * only the one test after each rewrite of the changed files. Every trial is kept as a line of
 * text, and the directory is left holding whatever the last trial wrote.
 */
using TestBench.Core.Execution;
using TestBench.Core.Filtering;
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Core.Diagnostics;

public sealed record Transition(bool Found, string Summary, long? LastPassingRunId, DateTime? LastPassedUtc,
    long? FirstFailingRunId, DateTime? FirstFailedUtc, IReadOnlyList<FileChange> ChangedFiles);

public sealed record BisectResult(IReadOnlyList<string> Trials, string Summary, IReadOnlyList<string> CulpritFiles,
    string? Directory, bool IsProven);

/// <summary>Finds the run a test broke in, and proves by experiment which changed file broke it.</summary>
public sealed class BisectService(HistoryDatabase database)
{
    private readonly RunHistoryStore store = new(database);

    public Transition FindTransition(string test, string? project)
    {
        // Skipped and other statuses are dropped, so only pass/fail history decides the
        // transition; the last element is taken as the latest run.
        var outcomes = store.Outcomes(test, project).Where(o => o.Status is TestStatus.Passed or TestStatus.Failed).ToList();
        Transition NotFound(string summary) => new(false, summary, null, null, null, null, []);
        if (outcomes.Count == 0) return NotFound($"No recorded result for {test}.");
        if (outcomes[^1].Status == TestStatus.Passed) return NotFound($"{test} passes in the latest run (run {outcomes[^1].Run.Id}).");

        // The last element failed here, so the last pass sits before it and index + 1 is always in
        // range. For P, F, P, F, F the last pass is at 2 and the first failure taken is at 3.
        var index = outcomes.FindLastIndex(o => o.Status == TestStatus.Passed);
        if (index < 0) return NotFound($"{test} has not passed in any recorded run.");
        var (passed, failed) = (outcomes[index].Run, outcomes[index + 1].Run);
        // Without a manifest on either side there is nothing to diff, so the transition is still
        // reported, with zero changed files.
        var changes = passed.ManifestId is null || failed.ManifestId is null
            ? []
            : FileChange.Between(store.Manifest(passed.ManifestId), store.Manifest(failed.ManifestId));
        return new Transition(true,
            $"{test} last passed in run {passed.Id} and first failed in run {failed.Id}; {changes.Count} file(s) changed between them.",
            passed.Id, new DateTime(passed.StartedUtcTicks, DateTimeKind.Utc),
            failed.Id, new DateTime(failed.StartedUtcTicks, DateTimeKind.Utc), changes);
    }

    public async Task<BisectResult> BisectAsync(string test, string? project, int maxTrials, string? outputPath,
        CancellationToken cancellationToken)
    {
        var transition = FindTransition(test, project);
        if (!transition.Found) return new BisectResult([], transition.Summary, [], null, false);
        var changes = transition.ChangedFiles;
        if (changes.Count == 0)
            return new BisectResult([], $"No captured file changed between run {transition.LastPassingRunId} and run " +
                                        $"{transition.FirstFailingRunId}; nothing to bisect.", [], null, false);

        var tree = new RunReplayService(database).Materialize(transition.LastPassingRunId!.Value,
            outputPath ?? Path.Combine(Path.GetTempPath(), "testbench", $"bisect-{Guid.NewGuid():N}"), overwrite: true, cancellationToken);
        if (tree.ProjectPath is null) return new BisectResult([], tree.Note!, [], tree.Directory, false);

        var before = store.Manifest(store.Run(transition.LastPassingRunId.Value)!.ManifestId);
        var after = store.Manifest(store.Run(transition.FirstFailingRunId!.Value)!.ManifestId);
        List<string> trials = [];

        // Applies the first `count` changes (in path order) and runs only the test; true when it passes.
        async Task<bool> PassesWith(int count)
        {
            for (var i = 0; i < changes.Count; i++)
            {
                var target = Path.Combine(tree.Directory, changes[i].Path);
                // The first count changes take the failing run's version and the rest take the
                // passing run's. A path absent from the chosen manifest is deleted, which covers
                // added and removed files. Every changed path is rewritten, so each trial is
                // independent of the ones before it.
                var hash = (i < count ? after : before).GetValueOrDefault(changes[i].Path);
                if (hash is null) File.Delete(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await File.WriteAllBytesAsync(target, store.Blob(hash)!, cancellationToken).ConfigureAwait(false);
                }
            }
            var run = await new DotnetTestRunner().RunAsync(new RunOptions
            {
                ProjectPath = tree.ProjectPath,
                Filter = FilterBuilder.FromFullyQualifiedNames([test]),
            }, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A run with no passed test counts as failing, so a filter that matches nothing cannot
            // pass as a success.
            var passes = !run.IsRunnerFailure && run.Failed == 0 && run.Passed > 0;
            trials.Add($"Trial {trials.Count + 1}: {count} of {changes.Count} change(s) applied: {(passes ? "passes" : "fails")}" +
                       (run.IsRunnerFailure ? " (no results: build failed)" : ""));
            return passes;
        }

        BisectResult Result(string summary, IEnumerable<FileChange> culprits, bool proven) =>
            new(trials, summary, culprits.Select(c => c.Path).ToList(), tree.Directory, proven);

        // With no changes applied the tree matches the passing run; if the test still fails, the
        // changed files cannot explain it. A budget below one runs no trial.
        if (maxTrials < 1 || !await PassesWith(0).ConfigureAwait(false))
            return Result(trials.Count == 0 ? "No trial allowed." : "The test fails even with none of the changes applied.", [], false);
        // trials.Count < 2 tells a spent budget (one trial) from a passing all-changes trial
        // (two). Past here, zero changes is known to pass and all changes to fail.
        if (trials.Count >= maxTrials || await PassesWith(changes.Count).ConfigureAwait(false))
            return Result(trials.Count < 2 ? "Ran out of trials." : "The test passes with every change applied; the failure is not in the source.", [], false);

        // good is always a prefix length seen passing and bad one seen failing. With 8 changes: 4
        // passes (good 4), 6 fails (bad 6), 5 passes (good 5), which names changes[5] after five
        // trials.
        int good = 0, bad = changes.Count;
        while (bad - good > 1 && trials.Count < maxTrials)
        {
            var middle = (good + bad) / 2;
            if (await PassesWith(middle).ConfigureAwait(false)) good = middle;
            else bad = middle;
        }
        // Adjacent good and bad mean two observed trials differ only by changes[good]; otherwise
        // the open range changes[good..bad) is returned unproven.
        return bad - good == 1
            ? Result($"Proven: {test} passes with the first {good} change(s) and fails once {changes[good].Path} is applied.",
                [changes[good]], true)
            : Result($"Ran out of trials: the culprit is one of {bad - good} change(s).", changes.Skip(good).Take(bad - good), false);
    }
}
