/*
 * Holds the outcome of impact analysis and answers two questions from it: which tests a set of
 * changed files affects, and which files a test reaches. ImpactMapCache stores a map as JSON
 * alongside the SHA-256 hashes of its sources and returns it only when the current hashes match
 * exactly.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TestBench.Core.Impact;

public sealed record ImpactResult(bool IsComplete, string? Reason, IReadOnlyList<string> AffectedTests);

/// <summary>Which types each source file declares and which types each test reaches.</summary>
public sealed record ImpactMap(IReadOnlyDictionary<string, IReadOnlyList<string>> TypesByFile,
    IReadOnlyDictionary<string, IReadOnlyList<string>> TypesByTest)
{
    /// <summary>
    /// JsonIgnore keeps this computed list out of the cache file.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> AllTests => TypesByTest.Keys.Order(StringComparer.Ordinal).ToList();

    public ImpactResult TestsAffectedBy(IEnumerable<string> changedFiles)
    {
        HashSet<string> changedTypes = [];
        foreach (var file in changedFiles)
        {
            // A single unknown file, or one declaring no type, makes the whole answer incomplete
            // with an empty list, since the changed types cannot be named.
            if (!TypesByFile.TryGetValue(file, out var types))
                return new ImpactResult(false, $"{file} is not a source file of the analysed projects.", []);
            if (types.Count == 0) return new ImpactResult(false, $"{file} declares no type.", []);
            changedTypes.UnionWith(types);
        }
        // Example: a change to Calc.cs declaring Ns.Calc selects every test whose reached types
        // include Ns.Calc, in ordinal order; no changed files give a complete, empty list.
        return new ImpactResult(true, null, AllTests.Where(test => TypesByTest[test].Any(changedTypes.Contains)).ToList());
    }

    public IReadOnlyList<string> FilesReachedBy(string test)
    {
        var reached = TypesByTest.GetValueOrDefault(test) ?? [];
        return TypesByFile.Where(f => f.Value.Any(reached.Contains)).Select(f => f.Key).Order(StringComparer.Ordinal).ToList();
    }
}

/// <summary>Keeps a built map on disk with the hashes of the sources it was built from.</summary>
public static class ImpactMapCache
{
    private sealed record CacheFile(IReadOnlyDictionary<string, string> Hashes, ImpactMap Map);

    /// <summary>
    /// Keys are the paths exactly as passed, so saving and loading must name the files the same
    /// way.
    /// </summary>
    public static IReadOnlyDictionary<string, string> HashFiles(IEnumerable<string> files) =>
        files.ToDictionary(f => f, f => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(f))));

    public static string DefaultPath(string projectPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projectPath))!, "obj", "testbench", "impact.json");

    public static ImpactMap? TryLoad(string path, IReadOnlyDictionary<string, string> hashes, out string reason)
    {
        if (!File.Exists(path))
        {
            reason = "no cached map";
            return null;
        }
        var cached = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(path))!;
        // A file present on only one side compares a hash with null, so added and removed files
        // count as changed too.
        var changed = hashes.Keys.Union(cached.Hashes.Keys)
            .Count(f => hashes.GetValueOrDefault(f) != cached.Hashes.GetValueOrDefault(f));
        reason = changed == 0 ? string.Empty : $"{changed} source file(s) changed";
        return changed == 0 ? cached.Map : null;
    }

    public static void Save(string path, ImpactMap map, IReadOnlyDictionary<string, string> hashes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new CacheFile(hashes, map)));
    }
}
