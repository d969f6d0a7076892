/*
 * Rebuilds the source tree of a recorded run from its manifest and blobs, then runs its tests
 * again with DotnetTestRunner and compares each test's status with the archived one. Materialize
 * is the first step and also maps the recorded project path into the new directory; ReplayAsync
 * stops with the note when no project could be mapped.
 */
using TestBench.Core.Execution;
using TestBench.Core.Model;

namespace TestBench.Core.History;

public sealed record ReplayOptions
{
    public string? TargetDirectory { get; init; }
    public bool Overwrite { get; init; }
    public string Configuration { get; init; } = "Debug";
    public string? Framework { get; init; }
    public string? Filter { get; init; }
}

public sealed record MaterializeResult(int FilesWritten, string Directory, IReadOnlyList<string> Conflicts,
    string? ProjectPath, string? Note);

public sealed record StatusChange(string FullyQualifiedName, TestStatus Before, TestStatus After);

public sealed record ReplayResult(string Summary, IReadOnlyList<StatusChange> Differed, bool IsFaithful);

/// <summary>Writes a recorded run's source back to disk and runs it again.</summary>
public sealed class RunReplayService(HistoryDatabase database)
{
    private readonly RunHistoryStore store = new(database);

    public MaterializeResult Materialize(long runId, string? targetDirectory, bool overwrite, CancellationToken cancellationToken)
    {
        var run = store.Run(runId) ?? throw new ArgumentException($"No run {runId} in {database.DatabasePath}.");
        // Without a target the tree goes to a fixed temp folder per run id, so repeated calls
        // reuse it.
        var directory = Path.GetFullPath(targetDirectory ?? Path.Combine(Path.GetTempPath(), "testbench", $"run-{runId}"));
        var root = store.ManifestRoot(run.ManifestId);
        if (root is null) return new MaterializeResult(0, directory, [], null, $"Run {runId} captured no source.");

        var written = 0;
        List<string> conflicts = [];
        foreach (var (path, hash) in store.Manifest(run.ManifestId).OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var content = store.Blob(hash)!;
            var target = Path.Combine(directory, path);
            // A file with identical bytes is neither written nor counted; a differing file is
            // recorded as a conflict and left alone unless overwrite is set.
            if (File.Exists(target))
            {
                if (File.ReadAllBytes(target).AsSpan().SequenceEqual(content)) continue;
                if (!overwrite)
                {
                    conflicts.Add(path);
                    continue;
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, content);
            written++;
        }

        // Example: root /repo and project /repo/tests/A.csproj give tests/A.csproj under the new
        // directory; a result starting with .. or still rooted, as on another drive, means the
        // project was outside the captured tree.
        var relative = Path.GetRelativePath(root, run.ProjectPath);
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? new MaterializeResult(written, directory, conflicts, null, $"The project {run.ProjectPath} lies outside the captured root {root}.")
            : new MaterializeResult(written, directory, conflicts, Path.Combine(directory, relative), null);
    }

    public async Task<ReplayResult> ReplayAsync(long runId, ReplayOptions options, CancellationToken cancellationToken)
    {
        // The default target carries a new GUID, so each replay starts in an empty folder.
        var tree = Materialize(runId, options.TargetDirectory ??
            Path.Combine(Path.GetTempPath(), "testbench", $"replay-{runId}-{Guid.NewGuid():N}"), options.Overwrite, cancellationToken);
        if (tree.ProjectPath is null) return new ReplayResult(tree.Note!, [], false);

        var replayed = await new DotnetTestRunner().RunAsync(new RunOptions
        {
            ProjectPath = tree.ProjectPath,
            Configuration = options.Configuration,
            Framework = options.Framework,
            Filter = options.Filter,
        }, cancellationToken: cancellationToken).ConfigureAwait(false);

        var before = StatusByName(store.Results(runId));
        var after = StatusByName(replayed.Tests);
        // With a filter only the replayed names are compared, since tests the filter left out
        // would otherwise appear as changed to NotRun.
        var names = options.Filter is null ? before.Keys.Union(after.Keys) : after.Keys;
        var differed = names.Order(StringComparer.Ordinal)
            .Select(name => new StatusChange(name, before.GetValueOrDefault(name, TestStatus.NotRun), after.GetValueOrDefault(name, TestStatus.NotRun)))
            .Where(change => change.Before != change.After).ToList();
        // The runner output is appended only when differences were found and the runner itself
        // failed.
        var summary = differed.Count == 0
            ? $"Replayed run {runId} in {tree.Directory}: all {after.Count} test(s) came out as archived."
            : $"Replayed run {runId} in {tree.Directory}: {differed.Count} test(s) came out differently." +
              (replayed.IsRunnerFailure ? Environment.NewLine + replayed.RunnerOutput : "");
        return new ReplayResult(summary, differed, differed.Count == 0);
    }

    /// <summary>
    /// Results are keyed by display name; when a name repeats, the first result's status is used.
    /// </summary>
    private static Dictionary<string, TestStatus> StatusByName(IEnumerable<TestResult> results) =>
        results.GroupBy(r => r.DisplayName).ToDictionary(g => g.Key, g => g.First().Status, StringComparer.Ordinal);
}
