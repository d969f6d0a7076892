/*
 * Writes to the history file, opening its own HistoryDatabase for each call and doing all inserts
 * of a call in one transaction. CaptureSource reads the tree under a root, stores each file's
 * bytes under its SHA-256 hash, and records the path-hash pairs as a manifest, reusing one when
 * the same root already has an identical tree. SaveRun stores a run, optionally linked to a
 * manifest id, with one results row per test.
 */
using System.Security.Cryptography;
using System.Text;
using TestBench.Core.Model;

namespace TestBench.Core.History;

public sealed record SourceCaptureResult(long ManifestId, int FileCount, int ManifestRowsWritten);

/// <summary>Saves runs and the source tree they ran against; file contents are stored once.</summary>
public sealed class RunRecorder(string? databasePath, Action<string>? log)
{
    public SourceCaptureResult? CaptureSource(string root, CancellationToken cancellationToken)
    {
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) return null;

        using var database = HistoryDatabase.Open(databasePath);
        // A cancellation throws before Commit, and disposing the uncommitted transaction rolls
        // back the blobs already inserted.
        using var transaction = database.Connection.BeginTransaction();
        SortedDictionary<string, string> files = new(StringComparer.Ordinal);
        foreach (var (path, content, hash) in ReadTree(root))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // INSERT OR IGNORE keeps the first row for a hash, so identical content across files
            // or captures is stored once.
            database.Execute("INSERT OR IGNORE INTO blobs(hash, content) VALUES ($0, $1)", hash, content);
            files[path] = hash;
        }

        // The sorted dictionary fixes the order of the path-NUL-hash lines, so the same tree
        // yields the same manifest hash whatever order the files were read in.
        var manifestHash = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Concat(files.Select(f => $"{f.Key}\0{f.Value}\n")))));
        var existing = database.Query("SELECT id FROM manifests WHERE root = $0 AND hash = $1", r => r.GetInt64(0), root, manifestHash);
        if (existing.Count > 0)
        {
            transaction.Commit();
            // An identical tree for this root reuses the existing manifest and writes no manifest
            // rows, which the zero in the result reports.
            return new SourceCaptureResult(existing[0], files.Count, 0);
        }

        var id = database.Query("INSERT INTO manifests(root, hash) VALUES ($0, $1) RETURNING id", r => r.GetInt64(0), root, manifestHash)[0];
        foreach (var (path, hash) in files)
            database.Execute("INSERT INTO manifest_files(manifest_id, path, hash) VALUES ($0, $1, $2)", id, path, hash);
        transaction.Commit();
        log?.Invoke($"Captured {files.Count} file(s) from {root} as manifest {id}.");
        return new SourceCaptureResult(id, files.Count, files.Count);
    }

    // The files a capture takes: root-relative paths with '/', outside build output, test results and dot folders.
    internal static IEnumerable<(string Path, byte[] Content, string Hash)> ReadTree(string root) =>
        SourceTree.Files(root, "*", name => name is "bin" or "obj" or "TestResults" || name.StartsWith('.')).Select(file =>
        {
            var content = File.ReadAllBytes(file);
            // Separators become '/', so the same tree gives the same paths and manifest hash
            // whichever separator the platform uses.
            return (Path.GetRelativePath(root, file).Replace('\\', '/'), content, Convert.ToHexStringLower(SHA256.HashData(content)));
        });

    public long SaveRun(TestRun run, string projectPath, bool didBuild, long? manifestId, string? agent, string? note)
    {
        using var database = HistoryDatabase.Open(databasePath);
        using var transaction = database.Connection.BeginTransaction();
        var id = database.Query("""
            INSERT INTO runs(project, started_ticks, finished_ticks, passed, failed, skipped, did_build, runner_failure,
                manifest_id, agent, note) VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10) RETURNING id
            """, r => r.GetInt64(0), Path.GetFullPath(projectPath), run.StartedUtc.Ticks, run.FinishedUtc.Ticks,
            run.Passed, run.Failed, run.Skipped, didBuild, run.IsRunnerFailure, manifestId, agent, note)[0];
        foreach (var test in run.Tests)
            database.Execute("""
                INSERT INTO results(run_id, name, fqn, status, duration_ms, error_message, stack_trace, output)
                VALUES ($0, $1, $2, $3, $4, $5, $6, $7)
                """, id, test.DisplayName, test.FullyQualifiedName, test.Status.ToString(),
                test.Duration.TotalMilliseconds, test.ErrorMessage, test.StackTrace, test.Output);
        transaction.Commit();
        log?.Invoke($"Saved run {id}.");
        return id;
    }
}
