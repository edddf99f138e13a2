/*
 * Finds and replaces characters that tend to break later statistical processing of a corpus.
 * AnalyzeText only reports; it counts each rule's hits and the distinct lines where they occur.
 * CleanText rewrites the text, changing only what the enabled options allow. Both walk the text
 * one character at a time. They use the same character sets and the same IsKeyword and
 * LooksLikeTag tests, so a report predicts what cleaning with the matching options will touch.
 * CleanFile wraps CleanText with decoding, reading and writing files.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace TextObserver.Core;

/// <summary>
/// Limpieza de caracteres heredados de corpus antiguos y que suelen dar problemas en el posterior tratamiento estadístico.
/// </summary>
public static class CorpusCleanerService
{
    /// <summary>Comillas dobles que se normalizan.</summary>
    private const string DoubleQuotes = "»«“”〃‟″";

    /// <summary>Apóstrofos que se normalizan.</summary>
    private static readonly string Apostrophes = string.Concat(FileManager.APOSTROPHES);

    /// <summary>Caracteres no definidos que se sustituyen por espacio, salvo los puntos (· •), que tienen su propia regla.</summary>
    private static readonly string SpecialChars = new(FileManager.UndefinedCharacters.Where(c => c != '·' && c != '•').ToArray());

    /// <summary>Analiza un archivo sin modificarlo; devuelve qué reglas encuentran caracteres problemáticos.</summary>
    public static CleaningReport AnalyzeFile(string path)
    {
        var text = CorpusImportService.Decode(File.ReadAllBytes(path));
        return AnalyzeText(text);
    }

    public static CleaningReport AnalyzeText(string text)
    {
        var counts = new Dictionary<string, int>();
        var lines = new Dictionary<string, List<int>>();
        void Add(string rule, int line)
        {
            counts[rule] = counts.TryGetValue(rule, out var c) ? c + 1 : 1;
            if (!lines.TryGetValue(rule, out var list)) lines[rule] = list = [];
            if (list.Count == 0 || list[^1] != line) list.Add(line);
        }

        // Only '\n' advances the counter, so "\r\n" counts as one line break. An empty text, or
        // one without newlines, reports LineCount 1.
        var lineNumber = 1;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '\n': lineNumber++; continue;
                case '\t': Add(Rules.Tabs, lineNumber); continue;
                case '"':
                    // Skipping the two following quotes means six quotes in a row count as two
                    // hits, while a single pair of quotes counts as none.
                    if (i + 2 < text.Length && text[i + 1] == '"' && text[i + 2] == '"') { Add(Rules.TripleQuotes, lineNumber); i += 2; }
                    continue;
                case '&':
                    // An '&' followed by '#' is left alone as the start of a numeric character
                    // reference; an '&' at the very end of the text still counts.
                    if (i + 1 >= text.Length || text[i + 1] != '#') Add(Rules.Ampersand, lineNumber);
                    continue;
                case '@':
                    if (!IsKeyword(text, i)) Add(Rules.AtSymbol, lineNumber);
                    continue;
                case '§': Add(Rules.Paragraph, lineNumber); continue;
                case '…': Add(Rules.Ellipsis, lineNumber); continue;
                case '·' or '•': Add(Rules.Points, lineNumber); continue;
                case 'Æ' or 'æ' or 'Œ' or 'œ': Add(Rules.Ligatures, lineNumber); continue;
                case '©': Add(Rules.Copyright, lineNumber); continue;
                case '®': Add(Rules.Trademark, lineNumber); continue;
                case '<':
                    if (!LooksLikeTag(text, i)) Add(Rules.LessThan, lineNumber);
                    continue;
            }
            // Only characters not handled by the switch reach this point. The if/else order means
            // a character present in more than one set is counted only under the first matching
            // rule.
            if (Apostrophes.IndexOf(c) >= 0) Add(Rules.ApostrophesRule, lineNumber);
            else if (DoubleQuotes.IndexOf(c) >= 0) Add(Rules.DoubleQuotesRule, lineNumber);
            else if (SpecialChars.IndexOf(c) >= 0) Add(Rules.SpecialCharsRule, lineNumber);
        }

        var findings = counts
            .Select(kv => new CleaningFinding(kv.Key, kv.Value, lines[kv.Key]))
            .OrderByDescending(f => f.Count)
            .ToList();
        // The final line counter becomes the report's LineCount.
        return new CleaningReport(findings, lineNumber);
    }

    public static string CleanFile(string inputPath, CleaningOptions options, string? outputPath = null)
    {
        var text = CorpusImportService.Decode(File.ReadAllBytes(inputPath));
        // The wrapping tag takes the input file name without its extension, for example "corpus"
        // for "corpus.txt".
        var wrapName = options.WrapInXmlTags ? Path.GetFileNameWithoutExtension(inputPath) : null;
        var cleaned = CleanText(text, options, wrapName);
        // By default the output sits beside the input with a suffix, so "corpus.txt" becomes
        // "corpus_depurado.txt".
        outputPath ??= Path.Combine(
            Path.GetDirectoryName(inputPath) ?? "",
            Path.GetFileNameWithoutExtension(inputPath) + "_depurado" + Path.GetExtension(inputPath));
        // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
        File.WriteAllText(outputPath, cleaned, new UTF8Encoding(false));
        return outputPath;
    }

    /// <summary>Aplica las transformaciones activadas y, si se indica un nombre, envuelve el resultado en una etiqueta identificativa.</summary>
    public static string CleanText(string text, CleaningOptions o, string? wrapName = null)
    {
        // The extra capacity leaves room for replacements that lengthen the text, such as "..." or
        // "(at)".
        var sb = new StringBuilder(text.Length + 64);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                // A case whose guard is false, because its option is off or its condition fails,
                // leaves the switch. The character then goes through the set checks below and is
                // otherwise copied unchanged.
                case '\t' when o.RemoveTabs: sb.Append(' '); continue;
                case '"' when o.CollapseTripleQuotes && i + 2 < text.Length && text[i + 1] == '"' && text[i + 2] == '"':
                    // Three consecutive double quotes become two apostrophes, and the other two
                    // quotes are skipped.
                    sb.Append("''"); i += 2; continue;
                case '&' when o.ReplaceAmpersand && (i + 1 >= text.Length || text[i + 1] != '#'):
                    sb.Append("and"); continue;
                case '·' or '•' when o.ReplacePoints: sb.Append('-'); continue;
                case 'œ' when o.ReplaceLigatures: sb.Append("oe"); continue;
                case 'Œ' when o.ReplaceLigatures: sb.Append("OE"); continue;
                case 'æ' when o.ReplaceLigatures: sb.Append("ae"); continue;
                case 'Æ' when o.ReplaceLigatures: sb.Append("AE"); continue;
                case '…' when o.ReplaceEllipsis: sb.Append("..."); continue;
                // A '<' is replaced only when no '>' follows on the same line, so text like "<b>"
                // keeps its tags.
                case '<' when o.ReplaceLessThan && !LooksLikeTag(text, i): sb.Append(' '); continue;
                case '©' when o.ReplaceCopyright: sb.Append("(c)"); continue;
                case '®' when o.ReplaceTrademark: sb.Append("(R)"); continue;
                case '@' when o.ReplaceAtSymbol && !IsKeyword(text, i): sb.Append("(at)"); continue;
                case '§' when o.ReplaceParagraphSign: sb.Append("(s)"); continue;
            }
            if (o.NormalizeApostrophes && Apostrophes.IndexOf(c) >= 0) sb.Append('\'');
            else if (o.NormalizeDoubleQuotes && DoubleQuotes.IndexOf(c) >= 0) sb.Append('"');
            else if (o.RemoveSpecialChars && SpecialChars.IndexOf(c) >= 0) sb.Append(' ');
            else sb.Append(c);
        }

        // The opening tag with the name and a CRLF is prepended, and the closing tag is appended
        // with no newline before it.
        if (wrapName != null) return sb.Insert(0, $"<text name=\"{wrapName}\">\r\n").Append("</text>").ToString();
        return sb.ToString();
    }

    /// <summary>True cuando el «@» inicia palabra clave (@include, @exclude).</summary>
    private static bool IsKeyword(string text, int index) =>
        text.AsSpan(index + 1).StartsWith("include") || text.AsSpan(index + 1).StartsWith("exclude");

    /// <summary>
    /// Scans forward from the '&lt;' to the end of its line. "&lt;b&gt;" and even "a &lt; b &gt; c"
    /// count as tags, while "a &lt; b" does not.
    /// </summary>
    private static bool LooksLikeTag(string text, int index)
    {
        for (var i = index + 1; i < text.Length && text[i] != '\n'; i++)
            if (text[i] == '>') return true;
        return false;
    }

    /// <summary>
    /// These identifiers are the RuleId values that appear in CleaningFinding entries.
    /// </summary>
    public static class Rules
    {
        public const string Tabs = "tabs";
        public const string TripleQuotes = "tripleQuotes";
        public const string Ampersand = "ampersand";
        public const string ApostrophesRule = "apostrophes";
        public const string Points = "points";
        public const string Ligatures = "ligatures";
        public const string Ellipsis = "ellipsis";
        public const string DoubleQuotesRule = "doubleQuotes";
        public const string LessThan = "lessThan";
        public const string Copyright = "copyright";
        public const string Trademark = "trademark";
        public const string AtSymbol = "atSymbol";
        public const string Paragraph = "paragraph";
        public const string SpecialCharsRule = "specialChars";
    }
}
