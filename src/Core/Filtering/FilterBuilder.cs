/*
 * Joins test names into one VSTest filter that matches any of them, backslash-escaping filter
 * operators inside each name.
 */
using System.Text;

namespace TestBench.Core.Filtering;

/// <summary>Builds VSTest filter expressions.</summary>
public static class FilterBuilder
{
    /// <summary>
    /// Example: A.B(x) gives FullyQualifiedName=A.B\(x\); no names give an empty string.
    /// </summary>
    public static string FromFullyQualifiedNames(IEnumerable<string> names) =>
        string.Join("|", names.Select(name => "FullyQualifiedName=" + Escape(name)));

    private static string Escape(string value)
    {
        var escaped = new StringBuilder();
        foreach (var c in value)
        {
            if (c is '\\' or '(' or ')' or '&' or '|' or '=' or '!' or '~') escaped.Append('\\');
            escaped.Append(c);
        }
        return escaped.ToString();
    }
}
