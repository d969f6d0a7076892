/*
 * Builds one Roslyn compilation from the given sources and references and derives a type
 * dependency graph from it. Each declared type gets edges to the source types its body names, and
 * each base type or interface gets an edge to the types deriving from it; methods carrying a test
 * attribute become tests. A depth-first walk from each test's declaring type then collects every
 * type that test can reach.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using TestBench.Core.Discovery;

namespace TestBench.Core.Impact;

/// <summary>Works out, from one compilation of all sources, which source types each test can reach.</summary>
public sealed class ImpactAnalyzer
{
    private readonly CSharpCompilation compilation;

    private ImpactAnalyzer(CSharpCompilation compilation) => this.compilation = compilation;

    public static ImpactAnalyzer Create(IReadOnlyList<string> sources, IReadOnlyList<string> references) =>
        new(CSharpCompilation.Create("impact",
            sources.Select(path => CSharpSyntaxTree.ParseText(File.ReadAllText(path), path: path)),
            references.Select(path => MetadataReference.CreateFromFile(path)),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)));

    public ImpactMap BuildMap()
    {
        Dictionary<string, List<string>> typesByFile = [];
        Dictionary<string, HashSet<string>> edges = [];
        List<(string Test, string Type)> tests = [];
        HashSet<string> Edges(string type) => edges.TryGetValue(type, out var set) ? set : edges[type] = [];

        foreach (var tree in compilation.SyntaxTrees)
        {
            var model = compilation.GetSemanticModel(tree);
            var types = typesByFile[tree.FilePath] = [];
            foreach (var declaration in tree.GetRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>())
            {
                if (model.GetDeclaredSymbol(declaration) is not INamedTypeSymbol symbol) continue;
                var name = symbol.ToDisplayString();
                types.Add(name);
                var dependencies = Edges(name);
                // Nested types lie among the descendant nodes too, so an outer type also depends
                // on what its nested types name.
                foreach (var node in declaration.DescendantNodes().OfType<SimpleNameSyntax>())
                    if (SourceType(model.GetSymbolInfo(node).Symbol) is { } used && used != name) dependencies.Add(used);
                // A base type or interface leads on to the types that derive from or implement it.
                foreach (var baseType in symbol.Interfaces.Append(symbol.BaseType))
                    if (SourceType(baseType) is { } parent) Edges(parent).Add(name);
                // Only methods declared directly in the type count, named as the type's display
                // name plus the method name, such as Ns.FooTests.Adds.
                foreach (var method in declaration.ChildNodes().OfType<MethodDeclarationSyntax>())
                    if (method.AttributeLists.SelectMany(l => l.Attributes).Any(a => RoslynTestDiscoverer.TestKind(a) is not null))
                        tests.Add((name + "." + method.Identifier.ValueText, name));
            }
        }

        Dictionary<string, IReadOnlyList<string>> typesByTest = [];
        foreach (var (test, type) in tests)
        {
            HashSet<string> reached = [type];
            Stack<string> pending = new([type]);
            // The reached set includes the start type and skips types already seen, so cycles
            // between types still end the walk.
            while (pending.TryPop(out var next))
                foreach (var dependency in edges.GetValueOrDefault(next) ?? [])
                    if (reached.Add(dependency)) pending.Push(dependency);
            typesByTest[test] = reached.Order(StringComparer.Ordinal).ToList();
        }
        // Distinct removes the repeat entries left by a partial type declared more than once in
        // one file.
        return new ImpactMap(typesByFile.ToDictionary(f => f.Key, f => (IReadOnlyList<string>)f.Value.Distinct().ToList()), typesByTest);
    }

    // The source type a symbol stands for: a type itself, or the type a member belongs to.
    private static string? SourceType(ISymbol? symbol)
    {
        var type = symbol as INamedTypeSymbol ?? symbol?.ContainingType;
        // OriginalDefinition makes Box<int> and Box<string> both the declared Box<T>, and types
        // with no source location, such as framework types, give null.
        return type is not null && type.Locations.Any(l => l.IsInSource) ? type.OriginalDefinition.ToDisplayString() : null;
    }
}
