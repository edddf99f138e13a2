using System.Text;
using System.Text.RegularExpressions;

namespace TextObserver.Core;

/// <summary>
/// Plain-text word lists (<c>.lis</c>): one surface form per line.
/// </summary>
public static class ThematicList
{
    public const string Extension = ".lis";

    public static string EnsureExtension(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;
        return path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ? path : path + Extension;
    }

    /// <summary>Splits <paramref name="text"/> on newlines, trims, drops blanks; de-duplicates (case-insensitive) while preserving order.</summary>
    public static IReadOnlyList<string> Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' alone leaves any '\r', which Trim then removes, so CRLF and LF files
        // parse alike.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            // The first casing of a duplicate is kept, along with its position.
            if (seen.Add(line))
                list.Add(line);
        }

        return list;
    }

    public static IReadOnlyList<string> Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var text = CorpusImportService.DecodeBytesToText(bytes);
        return Parse(text);
    }

    public static void Save(string path, IEnumerable<string> forms) =>
        File.WriteAllText(EnsureExtension(path), ToText(forms), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

    public static string ToText(IEnumerable<string> forms) =>
        string.Join(Environment.NewLine, forms.Select(f => f?.Trim() ?? string.Empty).Where(f => f.Length > 0));

    /// <summary>
    /// Builds a UI filter <c>.regex</c> body: one line per non-empty trimmed form; when <paramref name="exactForms"/>
    /// is true each line is <c>^…$</c> with <see cref="Regex.Escape"/> so forms match whole tokens; when false lines
    /// are emitted unchanged.
    /// </summary>
    public static string ToRegex(IEnumerable<string> forms, bool exactForms = true)
    {
        var lines = forms
            .Select(f => f?.Trim() ?? string.Empty)
            .Where(f => f.Length > 0)
            .Select(f => exactForms ? "^" + Regex.Escape(f) + "$" : f);
        // With exactForms false, regex metacharacters in a form are kept and act as pattern
        // syntax.
        return string.Join(Environment.NewLine, lines);
    }
}
