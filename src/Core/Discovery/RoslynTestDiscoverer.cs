/*
 * Discovers xunit tests by parsing every .cs file under the project's folder as syntax only and
 * reading each method's attributes by their written names. DiscoverAsync walks the files in
 * ordinal order. The private helpers turn attribute names, argument expressions and enclosing
 * declarations into the namespace, class, traits and skip reason of each test.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using TestBench.Core.Model;

namespace TestBench.Core.Discovery;

/// <summary>Finds xunit tests by reading the project's source, without building it.</summary>
public sealed class RoslynTestDiscoverer
{
    public async Task<IReadOnlyList<DiscoveredTest>> DiscoverAsync(string projectPath, CancellationToken cancellationToken)
    {
        List<DiscoveredTest> tests = [];
        foreach (var file in SourceTree.Files(Path.GetDirectoryName(Path.GetFullPath(projectPath))!, "*.cs").Order(StringComparer.Ordinal))
        {
            var text = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
            var root = await CSharpSyntaxTree.ParseText(text, cancellationToken: cancellationToken)
                .GetRootAsync(cancellationToken).ConfigureAwait(false);
            foreach (var method in root.DescendantNodes().OfType<MethodDeclarationSyntax>())
            {
                var attributes = method.AttributeLists.SelectMany(l => l.Attributes).ToList();
                // The first Fact or Theory attribute decides the kind; methods not directly inside
                // a type are skipped.
                var test = attributes.FirstOrDefault(a => TestKind(a) is not null);
                if (test is null || method.Parent is not TypeDeclarationSyntax type) continue;
                tests.Add(new DiscoveredTest(NamespaceOf(type), ClassName(type), method.Identifier.ValueText,
                    TestKind(test) == "Theory",
                    attributes.Where(a => AttributeName(a) == "Trait" && a.ArgumentList?.Arguments.Count == 2)
                        .Select(a => new TestTrait(Literal(a.ArgumentList!.Arguments[0]), Literal(a.ArgumentList.Arguments[1])))
                        .ToList(),
                    test.ArgumentList?.Arguments.FirstOrDefault(a => a.NameEquals?.Name.Identifier.ValueText == "Skip") is { } skip
                        ? Literal(skip) : null));
            }
        }
        return tests;
    }

    internal static string? TestKind(AttributeSyntax attribute) => AttributeName(attribute) switch
    {
        "Fact" => "Fact",
        "Theory" => "Theory",
        _ => null,
    };

    private static string AttributeName(AttributeSyntax attribute)
    {
        var name = attribute.Name.ToString();
        // Names are compared as written, with no symbol resolution, so "Xunit.FactAttribute" and
        // "Fact" both reduce to "Fact".
        if (name.StartsWith("Xunit.", StringComparison.Ordinal)) name = name["Xunit.".Length..];
        return name.EndsWith("Attribute", StringComparison.Ordinal) ? name[..^"Attribute".Length] : name;
    }

    private static string Literal(AttributeArgumentSyntax argument) =>
        argument.Expression is LiteralExpressionSyntax literal ? literal.Token.ValueText : argument.Expression.ToString();

    // Nested classes are named Outer+Inner, as the runner reports them.
    private static string ClassName(TypeDeclarationSyntax type) =>
        type.Parent is TypeDeclarationSyntax outer ? ClassName(outer) + "+" + type.Identifier.ValueText : type.Identifier.ValueText;

    /// <summary>
    /// Ancestors run innermost first, so they are reversed: namespace A { namespace B { ... } }
    /// gives "A.B".
    /// </summary>
    private static string NamespaceOf(SyntaxNode node) => string.Join(".",
        node.Ancestors().OfType<BaseNamespaceDeclarationSyntax>().Reverse().Select(n => n.Name.ToString()));
}
