/*
 * Splits the run history into work sessions separated by idle gaps, and renders them as text or as
 * one HTML page. SessionBuilder first walks the runs in order and records which tests each run
 * broke or fixed against the run just before it. It then groups the same runs by time.
 * SessionNarrator turns the sessions, and a list of lost updates, into the account.
 */
using System.Net;
using System.Text;
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Core.Diagnostics;

/// <summary>Runs close together in time; Changes holds, per run id, what it broke and fixed against the run before.</summary>
public sealed record WorkSession(IReadOnlyList<RunRecord> Runs, IReadOnlyDictionary<long, string> Changes)
{
    /// <summary>
    /// Runs is never empty when built by SessionBuilder, which these indexers rely on.
    /// </summary>
    public DateTime Start => new(Runs[0].StartedUtcTicks, DateTimeKind.Utc);
    public DateTime End => new(Runs[^1].FinishedUtcTicks, DateTimeKind.Utc);
    public IReadOnlyList<string> Agents => Runs.Select(r => r.Agent).OfType<string>().Distinct().ToList();
}

public static class SessionBuilder
{
    public static IReadOnlyList<WorkSession> Build(HistoryDatabase db, string? project, int scan, TimeSpan idleGap)
    {
        var store = new RunHistoryStore(db);
        var runs = store.Runs(project, scan);
        Dictionary<long, string> changes = [];
        Dictionary<string, TestStatus>? previous = null;
        foreach (var run in runs)
        {
            // Statuses are keyed by display name, taking the first row's status.
            var now = store.Results(run.Id).GroupBy(r => r.DisplayName).ToDictionary(g => g.Key, g => g.First().Status);
            // Each run is compared with the previous run in the whole list, even across session
            // boundaries, and the first run gets no entry.
            if (previous is not null)
            {
                string Names(TestStatus from, TestStatus to) => string.Join(", ",
                    now.Where(t => t.Value == to && previous.TryGetValue(t.Key, out var before) && before == from).Select(t => t.Key));
                // Yields text such as "broke: A; fixed: B", or an empty string when nothing
                // changed.
                changes[run.Id] = string.Join("; ", new[] { ("broke", Names(TestStatus.Passed, TestStatus.Failed)), ("fixed", Names(TestStatus.Failed, TestStatus.Passed)) }
                    .Where(c => c.Item2.Length > 0).Select(c => $"{c.Item1}: {c.Item2}"));
            }
            previous = now;
        }

        List<List<RunRecord>> sessions = [];
        foreach (var run in runs)
            if (sessions.Count == 0 || run.StartedUtcTicks - sessions[^1][^1].FinishedUtcTicks > idleGap.Ticks) sessions.Add([run]);
            else sessions[^1].Add(run);
        // Every session shares the one changes dictionary, and lookups go by run id.
        return sessions.Select(runsInSession => new WorkSession(runsInSession, changes)).ToList();
    }
}

/// <summary>Tells the history as an account, as text or as one HTML page.</summary>
public static class SessionNarrator
{
    public static string ToText(IReadOnlyList<WorkSession> sessions, int narrateDetailUpTo)
    {
        if (sessions.Count == 0) return "No recorded runs yet.";
        var text = new StringBuilder();
        for (var i = 0; i < sessions.Count; i++)
        {
            var session = sessions[i];
            text.AppendLine($"Session {i + 1}: {session.Start.ToLocalTime():yyyy-MM-dd HH:mm} to {session.End.ToLocalTime():HH:mm} " +
                            $"({(session.End - session.Start).TotalMinutes:F0} min), {session.Runs.Count} run(s), " +
                            $"agents: {(session.Agents.Count == 0 ? "unknown" : string.Join(", ", session.Agents))}");
            // Only the last narrateDetailUpTo sessions list their runs: with five sessions and a
            // value of 2, sessions 4 and 5 get details.
            if (i < sessions.Count - narrateDetailUpTo) continue;
            foreach (var run in session.Runs)
            {
                text.AppendLine($"  {new DateTime(run.StartedUtcTicks, DateTimeKind.Utc).ToLocalTime():HH:mm:ss}  run {run.Id}  " +
                                $"{run.Agent ?? "-"}  {(run.Note is null ? "" : $"\"{run.Note}\"  ")}" +
                                $"{run.Passed} passed, {run.Failed} failed, {run.Skipped} skipped");
                if (session.Changes.GetValueOrDefault(run.Id) is { Length: > 0 } change) text.AppendLine("      " + change);
            }
            text.AppendLine();
        }
        // TrimEnd drops the blank line after the final session.
        return text.ToString().TrimEnd();
    }

    public static string WriteHtml(IReadOnlyList<WorkSession> sessions, IReadOnlyList<LostUpdate> losses, string path)
    {
        var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>testbench sessions</title></head><body>\n");
        html.AppendLine("<h1>Sessions</h1>");
        // Every session is detailed here, and all the text is HTML-encoded.
        html.AppendLine($"<pre>{WebUtility.HtmlEncode(ToText(sessions, sessions.Count))}</pre>");
        html.AppendLine("<h2>Discarded work</h2>");
        html.AppendLine(losses.Count == 0
            ? "<p>Nothing was discarded.</p>"
            : "<ul>" + string.Concat(losses.Select(l => $"<li><b>{WebUtility.HtmlEncode(l.Path)}</b>: {WebUtility.HtmlEncode(l.Describe())}</li>")) + "</ul>");
        html.AppendLine("</body></html>");
        var full = Path.GetFullPath(path);
        File.WriteAllText(full, html.ToString());
        // Returns the absolute path that was written.
        return full;
    }
}
