/*
 * Turns a user's path into exactly one test project, or an error that explains why there isn't
 * one. FindSourceRoot climbs from a project to the folder that looks like its repository root.
 * SourceTree is the recursive file walk that project collection and snapshot scanning both use.
 */
using System.Diagnostics.CodeAnalysis;
using TestBench.Core.Discovery;

namespace TestBench.Core;

/// <summary>Turns what the user named (project, solution, folder or nothing) into one test project.</summary>
public static class ProjectLocator
{
    /// <summary>
    /// Checks run in this order. A null or blank path means the current directory, and an existing
    /// .csproj is taken as given. A path that is neither a solution nor an existing folder is an
    /// error. A folder holding exactly one .csproj at its top level wins without further search.
    /// Otherwise TestProjectFinder must return exactly one candidate.
    /// </summary>
    public static bool TryResolve(string? path, [NotNullWhen(true)] out string? projectPath, out string? error)
    {
        projectPath = null;
        error = null;
        var full = Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? Directory.GetCurrentDirectory() : path);
        if (File.Exists(full) && full.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            projectPath = full;
            return true;
        }

        var isSolution = File.Exists(full) && (full.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) ||
                                               full.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase));
        if (!isSolution && !Directory.Exists(full))
        {
            error = $"Project path not found: {full}";
            return false;
        }

        // The list pattern matches only a single file. With none or several, and always for a
        // solution, resolution falls through to the test-project search.
        if (!isSolution && Directory.GetFiles(full, "*.csproj") is [var only])
        {
            projectPath = only;
            return true;
        }

        var candidates = TestProjectFinder.Find(full);
        if (candidates.Count == 1)
        {
            projectPath = candidates[0];
            return true;
        }

        // With several candidates the error lists each on its own indented line, so the user can
        // pass one with -p.
        error = candidates.Count == 0
            ? $"No test project found in {full}."
            : $"Several test projects found in {full}; pick one with -p:" + Environment.NewLine +
              string.Join(Environment.NewLine, candidates.Select(c => "  " + c));
        return false;
    }

    /// <summary>
    /// Starts at the project's own folder and returns the first ancestor that has a .git folder, a
    /// Directory.Build.props, or a .sln or .slnx file. If the walk reaches the drive root without a
    /// match, it returns the project folder.
    /// </summary>
    public static string FindSourceRoot(string projectPath)
    {
        var projectDirectory = Path.GetDirectoryName(Path.GetFullPath(projectPath))!;
        for (var directory = new DirectoryInfo(projectDirectory); directory is not null; directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, ".git")) ||
                File.Exists(Path.Combine(directory.FullName, "Directory.Build.props")) ||
                directory.EnumerateFiles("*.sln").Any() || directory.EnumerateFiles("*.slnx").Any())
                return directory.FullName;
        }
        return projectDirectory;
    }
}

/// <summary>Walks a folder tree, leaving out the folders that skip names (build output by default).</summary>
internal static class SourceTree
{
    /// <summary>
    /// Yields a folder's own files before descending depth-first into its subfolders. skip sees
    /// only a folder's name, so the default leaves out every bin and obj at any depth.
    /// </summary>
    public static IEnumerable<string> Files(string root, string pattern, Func<string, bool>? skip = null)
    {
        skip ??= name => name is "bin" or "obj";
        foreach (var file in Directory.EnumerateFiles(root, pattern)) yield return file;
        foreach (var directory in Directory.EnumerateDirectories(root))
            if (!skip(Path.GetFileName(directory)))
                foreach (var file in Files(directory, pattern, skip)) yield return file;
    }
}
