using System.IO;
using System.Text.RegularExpressions;

namespace TextObserver.Core;

/// <summary>
/// Detección del formato de un corpus a partir de su extensión y de su contenido.
/// </summary>
public static class CorpusFormatDetector
{
    /// <summary>
    /// Alceste marks each text with a line beginning "****".
    /// </summary>
    private static readonly Regex SegmentedLine = new(@"^\*{4}", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Matches a line opening with a tag of the form &lt;name=value&gt;, with no nested brackets.
    /// </summary>
    internal static readonly Regex LexicoHeader = new(@"^<[^<>=\s]+=[^<>]*>", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Reconoce el formato de un archivo de corpus por extensión y, si hace falta, por su contenido.</summary>
    public static CorpusFormat Detect(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".csv" or ".tsv") return CorpusFormat.Tab;
        // A .don file counts as Tab only when its content passes the check; otherwise it is
        // detected from content like any other file.
        if (ext == ".don" && LexicoDonImporter.LooksLikeDon(path)) return CorpusFormat.Tab;
        string head;
        try
        {
            using var stream = File.OpenRead(path);
            // Only the first 128 KiB is read, so a marker that first appears later goes unseen.
            var buffer = new byte[(int)Math.Min(stream.Length, 128 * 1024)];
            var read = stream.Read(buffer, 0, buffer.Length);
            Array.Resize(ref buffer, read);
            head = CorpusImportService.Decode(buffer);
        }
        catch { return ext == ".xml" ? CorpusFormat.Xml : CorpusFormat.Unknown; }

        return DetectFromText(head, ext);
    }

    /// <summary>Reconoce el formato a partir del contenido ya leído y, como último recurso, de la extensión.</summary>
    internal static CorpusFormat DetectFromText(string head, string ext = "")
    {
        var firstContent = FirstContentLine(head);
        // The order of these checks matters: an XML declaration or <TEXT header wins over the
        // generic '<' test further down.
        if (firstContent.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) || firstContent.StartsWith("<TEXT", StringComparison.OrdinalIgnoreCase))
            return CorpusFormat.Xml;
        if (LexicoHeader.IsMatch(head)) return CorpusFormat.Lexico;
        // Any other opening '<' not of the name=value form is taken as XML.
        if (firstContent.StartsWith("<")) return CorpusFormat.Xml;
        if (SegmentedLine.IsMatch(head)) return CorpusFormat.Alceste;
        if (ext == ".xml") return CorpusFormat.Xml;
        return CorpusFormat.PlainText;
    }

    private static string FirstContentLine(string text)
    {
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0) return trimmed;
        }
        return string.Empty;
    }
}
