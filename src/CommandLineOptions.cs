/*
 * Turns the testbench argument array into one options object. The first argument becomes the verb;
 * each later argument is matched as a flag, and flags that take a value consume the following
 * argument through Next. Bare words become a test id, a run id or the project path, depending on
 * the verb. Bad arguments do not throw: the first problem is stored in Error and parsing goes on,
 * so callers check Error after Parse. ToRunOptions then copies the build and run subset into a
 * RunOptions.
 */
using TestBench.Core.Execution;

namespace TestBench.Cli;

/// <summary>Parsed <c>testbench</c> command line — verb, global flags, per-command extras.</summary>
public sealed class CommandLineOptions
{
    /// <summary>
    /// Stays "help" only for an empty argument array; otherwise it is args[0] lowercased with
    /// leading dashes removed, so "--Run" and "run" both give "run".
    /// </summary>
    public string Verb { get; private set; } = "help";

    /// <summary>
    /// Set by --project/-p, or by the first bare word that no verb-specific rule claims first.
    /// </summary>
    public string? ProjectPath { get; private set; }

    public string? Filter { get; private set; }

    public bool Build { get; private set; } = true;

    public bool Restore { get; private set; } = true;

    /// <summary>
    /// A -c with no following value resets this to "Debug", because Next returns null and the ??
    /// fallback applies.
    /// </summary>
    public string Configuration { get; private set; } = "Debug";

    public string? Framework { get; private set; }

    /// <summary>
    /// Falls back to Quiet when the value is missing, blank or not a Verbosity name.
    /// </summary>
    public Verbosity Verbosity { get; private set; } = Verbosity.Quiet;

    public bool Json { get; private set; }

    public bool ShowPassed { get; private set; }

    /// <summary>
    /// Each --file appends one entry in command-line order, and duplicates are kept; blank values
    /// are skipped without an error.
    /// </summary>
    public List<string> Files { get; } = [];

    /// <summary>Data directory (`--dir`).</summary>
    public string? Directory { get; private set; }

    /// <summary>
    /// A non-numeric --limit value leaves the earlier value in place and records no error; the same
    /// holds for --max-trials, --idle-gap, --run and --against.
    /// </summary>
    public int Limit { get; private set; } = 20;

    public bool AcceptAll { get; private set; }

    public bool RejectAll { get; private set; }

    /// <summary>
    /// Filled by -t/--test, or by the first bare word when the verb is why, bisect or broke.
    /// </summary>
    public string? Test { get; private set; }

    /// <summary>
    /// The comparer is ordinal, so names differing only in case are separate entries; a repeated
    /// --env for the same name overwrites the earlier value.
    /// </summary>
    public Dictionary<string, string> Environment { get; } = new(StringComparer.Ordinal);

    public string? DatabasePath { get; private set; }

    /// <summary>`--no-history`.</summary>
    public bool NoHistory { get; private set; }

    /// <summary>
    /// Holds the enum's zero value unless --live selects Vstest.
    /// </summary>
    public TestEngine Engine { get; private set; }

    public bool IsolateBuild { get; private set; }

    public string? BuildKey { get; private set; }

    /// <summary>
    /// Comes from --run, or from a numeric bare word under the replay or baseline verbs.
    /// </summary>
    public long? RunId { get; private set; }

    public long? AgainstRunId { get; private set; }

    public string? Baseline { get; private set; }

    /// <summary><c>--agent &lt;name&gt;</c>.</summary>
    public string? Agent { get; private set; }

    /// <summary><c>--note &lt;text&gt;</c>.</summary>
    public string? Note { get; private set; }

    /// <summary><c>--out &lt;path&gt;</c>.</summary>
    public string? OutputPath { get; private set; }

    /// <summary><c>--materialize-only</c>.</summary>
    public bool MaterializeOnly { get; private set; }

    /// <summary><c>--overwrite</c>.</summary>
    public bool Overwrite { get; private set; }

    /// <summary><c>--cross-agent</c>.</summary>
    public bool CrossAgentOnly { get; private set; }

    /// <summary>`--max-trials N` (default 12).</summary>
    public int MaxTrials { get; private set; } = 12;

    /// <summary><c>--idle-gap</c> in minutes (default 45).</summary>
    public int IdleGapMinutes { get; private set; } = 45;

    /// <summary>
    /// Null when parsing succeeded; otherwise holds the first message, since every writer uses ??=.
    /// </summary>
    public string? Error { get; private set; }

    public static CommandLineOptions Parse(string[] args)
    {
        // Only a null array throws; every problem inside the array is reported through Error
        // instead.
        ArgumentNullException.ThrowIfNull(args);

        CommandLineOptions options = new();
        if (args.Length == 0)
        {
            return options;
        }

        options.Verb = args[0].TrimStart('-').ToLowerInvariant();
        // Index 0 is the verb, so flags start at 1; Next may advance index so that a flag's value
        // is not read again as an argument.
        for (int index = 1; index < args.Length; index++)
        {
            string argument = args[index];
            switch (argument)
            {
                case "--project" or "-p":
                    // A value-taking flag consumes the next argument even if it starts with '-',
                    // so "--filter --json" sets Filter to "--json".
                    options.ProjectPath = Next(args, ref index, options, "--project");
                    break;
                case "-f" or "--filter":
                    options.Filter = Next(args, ref index, options, "--filter");
                    break;
                case "-c" or "--configuration":
                    options.Configuration = Next(args, ref index, options, "--configuration") ?? "Debug";
                    break;
                case "--framework":
                    options.Framework = Next(args, ref index, options, "--framework");
                    break;
                case "-v" or "--verbosity":
                    options.Verbosity = ParseVerbosity(Next(args, ref index, options, "--verbosity"), options);
                    break;
                case "-e" or "--env":
                    ParseEnvironment(Next(args, ref index, options, "--env"), options);
                    break;
                case "--no-build":
                    options.Build = false;
                    break;
                case "--no-restore":
                    options.Restore = false;
                    break;
                case "--json":
                    options.Json = true;
                    break;
                case "--show-passed":
                    options.ShowPassed = true;
                    break;
                case "-d" or "--dir":
                    options.Directory = Next(args, ref index, options, "--dir");
                    break;
                case "-t" or "--test":
                    options.Test = Next(args, ref index, options, "--test");
                    break;
                case "--db":
                    options.DatabasePath = Next(args, ref index, options, "--db");
                    break;
                case "--no-history":
                    options.NoHistory = true;
                    break;
                case "--live":
                    options.Engine = TestEngine.Vstest;
                    break;
                case "--isolate-build":
                    options.IsolateBuild = true;
                    break;
                case "--build-key":
                    options.BuildKey = Next(args, ref index, options, "--build-key");
                    // A build key turns isolation on by itself, so --isolate-build is not needed
                    // alongside it.
                    options.IsolateBuild = true;
                    break;
                case "--file":
                {
                    string? value = Next(args, ref index, options, "--file");
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        options.Files.Add(value);
                    }

                    break;
                }
                case "--limit":
                {
                    string? value = Next(args, ref index, options, "--limit");
                    if (int.TryParse(value, out int limit))
                    {
                        options.Limit = limit;
                    }

                    break;
                }
                case "--accept-all":
                    options.AcceptAll = true;
                    break;
                case "--reject-all":
                    options.RejectAll = true;
                    break;
                case "--run":
                {
                    string? value = Next(args, ref index, options, "--run");
                    if (long.TryParse(value, out long runId))
                    {
                        options.RunId = runId;
                    }

                    break;
                }
                case "--against":
                {
                    string? value = Next(args, ref index, options, "--against");
                    if (long.TryParse(value, out long againstRunId))
                    {
                        options.AgainstRunId = againstRunId;
                    }

                    break;
                }
                case "--baseline":
                    options.Baseline = Next(args, ref index, options, "--baseline");
                    break;
                case "--agent":
                    options.Agent = Next(args, ref index, options, "--agent");
                    break;
                case "--note":
                    options.Note = Next(args, ref index, options, "--note");
                    break;
                case "--out":
                    options.OutputPath = Next(args, ref index, options, "--out");
                    break;
                case "--max-trials":
                {
                    string? value = Next(args, ref index, options, "--max-trials");
                    if (int.TryParse(value, out int maxTrials))
                    {
                        options.MaxTrials = maxTrials;
                    }

                    break;
                }
                case "--idle-gap":
                {
                    string? value = Next(args, ref index, options, "--idle-gap");
                    if (int.TryParse(value, out int idleGapMinutes))
                    {
                        options.IdleGapMinutes = idleGapMinutes;
                    }

                    break;
                }
                case "--materialize-only":
                    options.MaterializeOnly = true;
                    break;
                case "--overwrite":
                    options.Overwrite = true;
                    break;
                case "--cross-agent":
                    options.CrossAgentOnly = true;
                    break;
                default:
                    // For why, bisect and broke, only the first bare word becomes the test id; a
                    // second one falls through to the project-path branch.
                    if (!argument.StartsWith('-')
                        && options.Verb is "why" or "bisect" or "broke"
                        && options.Test is null)
                    {
                        // `testbench why <id>` / `bisect <id>` / `broke <id>`.
                        options.Test = argument;
                    }
                    else if (!argument.StartsWith('-'))
                    {
                        // For example, "replay 42 ./proj" gives RunId 42 and ProjectPath "./proj";
                        // "replay ./proj 42" gives ProjectPath "./proj", then 42 is still taken as
                        // RunId because RunId is null.
                        bool replayVerb = options.Verb is "replay" or "baseline";
                        if (replayVerb
                            && options.RunId is null
                            && long.TryParse(argument, out long runId))
                        {
                            options.RunId = runId;
                        }
                        else if (options.ProjectPath is null)
                        {
                            options.ProjectPath = argument;
                        }
                        else
                        {
                            // Reached by a third bare word, or a second bare word when no run-id
                            // or test-id rule applies.
                            options.Error ??= $"Unknown argument '{argument}'.";
                        }
                    }
                    else
                    {
                        // Any unmatched dash-prefixed argument ends up here, including unknown
                        // single-letter flags.
                        options.Error ??= $"Unknown argument '{argument}'.";
                    }

                    break;
            }
        }

        return options;
    }

    /// <summary>
    /// Carries only build and run settings; Files, Limit, history and reporting options stay on
    /// this object. A missing project path becomes an empty string rather than null.
    /// </summary>
    public RunOptions ToRunOptions()
    {
        return new RunOptions
        {
            ProjectPath = ProjectPath ?? string.Empty,
            Filter = Filter,
            Build = Build,
            Restore = Restore,
            Configuration = Configuration,
            Framework = Framework,
            Verbosity = Verbosity,
            Environment = Environment,
            Engine = Engine,
            IsolateBuildOutput = IsolateBuild,
            BuildIsolationKey = BuildKey,
        };
    }

    /// <summary>
    /// Returns the following argument and moves index onto it. On the last argument it records
    /// "&lt;name&gt; requires a value.", returns null and leaves index unchanged. For example, args
    /// ["run","--db"] at index 1 gives 2 &gt;= 2, so it records the error.
    /// </summary>
    private static string? Next(string[] args, ref int index, CommandLineOptions options, string name)
    {
        if (index + 1 >= args.Length)
        {
            options.Error ??= $"{name} requires a value.";
            return null;
        }

        index++;
        return args[index];
    }

    /// <summary>
    /// Empty or missing values quietly mean Quiet; matching ignores case, so "detailed" and
    /// "Detailed" both parse, and Enum.TryParse also accepts numeric strings.
    /// </summary>
    private static Verbosity ParseVerbosity(string? value, CommandLineOptions options)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Verbosity.Quiet;
        }

        if (Enum.TryParse(value, ignoreCase: true, out Verbosity parsed))
        {
            return parsed;
        }

        options.Error ??= $"Unknown verbosity '{value}'.";
        return Verbosity.Quiet;
    }

    /// <summary>
    /// Blank values return without an error; a missing value has already been reported by Next.
    /// </summary>
    private static void ParseEnvironment(string? value, CommandLineOptions options)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        int separator = value.IndexOf('=');
        // A result of -1 (no '=') and a result of 0 (empty name, as in "=x") are both rejected.
        if (separator <= 0)
        {
            options.Error ??= $"--env expects NAME=VALUE, got '{value}'.";
            return;
        }

        // Splits at the first '=', so "A=b=c" stores A as "b=c" and "A=" stores an empty value.
        options.Environment[value[..separator]] = value[(separator + 1)..];
    }
}
