/*
 * Hands the command-line arguments to CommandLineApp.RunAsync and returns its result as the
 * process exit code.
 */
using TestBench.Cli;

return await CommandLineApp.RunAsync(args);
