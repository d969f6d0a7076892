/*
 * Runs the dotnet CLI with the given arguments and returns the exit code with the collected
 * output. Stdout and stderr go into one text in arrival order, and each line is also passed to a
 * callback.
 */
using System.Diagnostics;
using System.Text;

namespace TestBench.Core.Execution;

/// <summary>Starts <c>dotnet</c>, hands each output line on, and kills the tree on cancellation.</summary>
internal static class DotnetProcess
{
    public static async Task<(int ExitCode, string Output)> RunAsync(IEnumerable<string> arguments,
        Action<string>? onLine, CancellationToken cancellationToken, string? workingDirectory = null)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? string.Empty,
        };
        // ArgumentList passes each argument as-is, so no quoting is needed.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
        info.Environment["DOTNET_NOLOGO"] = "1";

        var output = new StringBuilder();
        using var process = new Process { StartInfo = info };
        // Both streams share this handler and their events can arrive on different threads, hence
        // the lock. A null Data marks the end of a stream.
        DataReceivedEventHandler handler = (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        process.OutputDataReceived += handler;
        process.ErrorDataReceived += handler;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills dotnet and the processes it started before the exception is
            // rethrown.
            process.Kill(entireProcessTree: true);
            throw;
        }
        return (process.ExitCode, output.ToString());
    }
}
