/*
 * Scan pairs each X.received.ext with X.verified.ext and records a line diff for each new or
 * changed snapshot. AcceptAll and RejectAll then act on the paths carried in the list that Scan
 * returned.
 */
namespace TestBench.Core.Snapshots;

public sealed record SnapshotChange(string Name, string ReceivedPath, string VerifiedPath, bool IsNew,
    IReadOnlyList<string> Differences);

/// <summary>Finds pending <c>X.received.ext</c> files and accepts or rejects them against <c>X.verified.ext</c>.</summary>
public sealed class SnapshotReviewService
{
    public IReadOnlyList<SnapshotChange> Scan(string root)
    {
        List<SnapshotChange> changes = [];
        // Ordinal sorting keeps the order stable across runs; bin and obj are not searched.
        foreach (var received in SourceTree.Files(root, "*.received.*").Order(StringComparer.Ordinal))
        {
            var fileName = Path.GetFileName(received);
            // LastIndexOf targets the final ".received." in the name, so "A.received.txt" maps to
            // "A.verified.txt".
            var at = fileName.LastIndexOf(".received.", StringComparison.Ordinal);
            var verified = Path.Combine(Path.GetDirectoryName(received)!,
                fileName[..at] + ".verified." + fileName[(at + ".received.".Length)..]);
            var name = Path.GetRelativePath(root, verified);
            var content = File.ReadAllText(received);
            // With no verified file the change is new, and every line of the received text becomes
            // a "+" entry.
            if (!File.Exists(verified))
            {
                changes.Add(new SnapshotChange(name, received, verified, true,
                    LineDiff.Compare(null, content)));
                continue;
            }
            var old = File.ReadAllText(verified);
            // When the contents are identical, nothing is reported and the received file is left
            // where it is.
            if (old != content) changes.Add(new SnapshotChange(name, received, verified, false, LineDiff.Compare(old, content)));
        }
        return changes;
    }

    public int AcceptAll(IReadOnlyList<SnapshotChange> changes)
    {
        // The received file replaces any existing verified file. The returned count is the number
        // of changes passed in.
        foreach (var change in changes) File.Move(change.ReceivedPath, change.VerifiedPath, overwrite: true);
        return changes.Count;
    }

    public int RejectAll(IReadOnlyList<SnapshotChange> changes)
    {
        foreach (var change in changes) File.Delete(change.ReceivedPath);
        return changes.Count;
    }
}
