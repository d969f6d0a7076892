/*
 * Returns the sorted, de-duplicated full paths of test projects. They come either from the .csproj
 * paths quoted in a solution file or from the .csproj files under a folder.
 */
using System.Text.RegularExpressions;

namespace TestBench.Core.Discovery;

/// <summary>Finds the test projects under a folder or named by a solution.</summary>
public static partial class TestProjectFinder
{
    public static IReadOnlyList<string> Find(string directoryOrSolution)
    {
        var full = Path.GetFullPath(directoryOrSolution);
        var projects = File.Exists(full)
            ? SolutionProject().Matches(File.ReadAllText(full))
                .Select(m => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(full)!, m.Groups[1].Value.Replace('\\', '/'))))
            : Directory.Exists(full) ? SourceTree.Files(full, "*.csproj") : [];
        return projects.Where(p => File.Exists(p) && IsTestProject(File.ReadAllText(p)))
            .Distinct().Order(StringComparer.Ordinal).ToList();
    }

    private static bool IsTestProject(string project) =>
        project.Contains("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase) || TestProjectFlag().IsMatch(project);

    [GeneratedRegex("\"([^\"]+\\.csproj)\"", RegexOptions.IgnoreCase)]
    private static partial Regex SolutionProject();

    [GeneratedRegex(@"<IsTestProject>\s*true\s*</IsTestProject>", RegexOptions.IgnoreCase)]
    private static partial Regex TestProjectFlag();
}
