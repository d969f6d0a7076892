/*
 * Gathers what impact analysis needs for one project. It walks ProjectReference entries outward
 * from a starting .csproj to find every reachable project, then lists the .cs files under each of
 * their folders. It separately joins the runtime's trusted platform assemblies with the DLLs found
 * next to a built test assembly. TestAssemblyLocator finds that built assembly: it reads the
 * project's AssemblyName and takes the newest matching DLL under bin/<configuration>.
 */
using System.Text.RegularExpressions;

namespace TestBench.Core.Impact;

/// <summary>Collects a project's references, source files and the assemblies needed to bind them.</summary>
public static partial class ProjectSourceCollector
{
    /// <summary>
    /// Breadth-first walk in which the start project comes first. Every path goes through
    /// GetFullPath, so a project reached by two different relative paths is added once. Reference
    /// cycles end, and a reference to a file that does not exist is dropped without an error.
    /// </summary>
    public static IReadOnlyList<string> CollectProjects(string projectPath)
    {
        List<string> projects = [];
        Queue<string> pending = new([Path.GetFullPath(projectPath)]);
        while (pending.TryDequeue(out var project))
        {
            if (projects.Contains(project) || !File.Exists(project)) continue;
            projects.Add(project);
            // Include paths are relative to the referencing project's folder. Backslashes become
            // '/' so that Windows-style paths also resolve on other systems.
            foreach (Match reference in ProjectReference().Matches(File.ReadAllText(project)))
                pending.Enqueue(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, reference.Groups[1].Value.Replace('\\', '/'))));
        }
        return projects;
    }

    /// <summary>
    /// SourceTree leaves out bin and obj at any depth. When one project folder holds another, their
    /// files overlap; Distinct keeps one copy, and ordinal ordering gives a stable list.
    /// </summary>
    public static IReadOnlyList<string> CollectSourceFiles(string projectPath) =>
        CollectProjects(projectPath).SelectMany(p => SourceTree.Files(Path.GetDirectoryName(p)!, "*.cs"))
            .Select(Path.GetFullPath).Distinct().Order(StringComparer.Ordinal).ToList();

    public static IReadOnlyList<string> CollectReferenceAssemblies(string testAssemblyPath)
    {
        // The host publishes this list as a single string joined by the path separator. When it is
        // absent, the ?? turns it into no entries rather than a null.
        var platform = ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // An empty or nonexistent test assembly path yields only platform assemblies; the impact
        // tests pass "" to get exactly that.
        var beside = string.IsNullOrEmpty(testAssemblyPath) || !File.Exists(testAssemblyPath)
            ? []
            : Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(testAssemblyPath))!, "*.dll");
        // One file per assembly name; the runtime's own copy wins.
        return platform.Concat(beside).DistinctBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Only the first quoted attribute straight after the element name is read, so Include must
    /// come right after &lt;ProjectReference; the element name may be in any case.
    /// </summary>
    [GeneratedRegex("<ProjectReference\\s+Include=\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex ProjectReference();
}

/// <summary>Finds a project's built assembly.</summary>
public static partial class TestAssemblyLocator
{
    /// <summary>
    /// Tries each immediate subfolder of bin/&lt;configuration&gt;, such as one per target
    /// framework, and keeps the DLL written most recently. It returns null when that bin folder is
    /// missing or no subfolder holds the DLL, because MaxBy on an empty sequence of strings returns
    /// null.
    /// </summary>
    public static string? Find(string projectPath, string configuration)
    {
        var bin = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projectPath))!, "bin", configuration);
        return Directory.Exists(bin)
            ? Directory.GetDirectories(bin).Select(d => Path.Combine(d, AssemblyName(projectPath) + ".dll"))
                .Where(File.Exists).MaxBy(File.GetLastWriteTimeUtc)
            : null;
    }

    /// <summary>
    /// Uses the first &lt;AssemblyName&gt; element, trimmed, matched case-sensitively. Without one,
    /// Calc/Calc.csproj gives "Calc".
    /// </summary>
    internal static string AssemblyName(string projectPath) =>
        AssemblyNameElement().Match(File.ReadAllText(projectPath)) is { Success: true } match
            ? match.Groups[1].Value.Trim()
            : Path.GetFileNameWithoutExtension(projectPath);

    [GeneratedRegex("<AssemblyName>([^<]+)</AssemblyName>")]
    private static partial Regex AssemblyNameElement();
}
