/*
 * Rewrites corpus files in place with regex substitutions, encoding conversions and a full
 * cleaning pass, and records the line numbers that an analysis pass reports for each rule. Every
 * substitution helper goes through ReplaceWordInFile, which reads the whole file, replaces, and
 * writes back only when the text changed. Before clears the twelve lists, fills them from the
 * analysis findings and stores the encoding; the getters then hand out those same lists. The
 * cleaning and analysis are delegated to CorpusCleanerService, with CorpusImportService decoding
 * the raw bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TextObserver.Core;

/// <summary>
/// Façade typée de nettoyage de corpus :
/// délègue aux services de nettoyage.
/// </summary>
public sealed class CorpusCleaner
{
    /// <summary>
    /// Each list holds line numbers reported for one rule by the last Before call; Clear empties
    /// all of them.
    /// </summary>
    private readonly List<int> detectedTab_ = new();
    private readonly List<int> detectedQuotation_ = new();
    private readonly List<int> detectedSimpleQuote_ = new();
    private readonly List<int> detectedLessThanSymbol_ = new();
    private readonly List<int> detectedCopyrightSign_ = new();
    private readonly List<int> detectedAtSymbol_ = new();
    private readonly List<int> detectedAmpersand_ = new();
    private readonly List<int> detectedDoubleApostrophes_ = new();
    private readonly List<int> detectedPoints_ = new();
    private readonly List<int> detectedTrademark_ = new();
    private readonly List<int> detectedParagraphSign_ = new();
    private readonly List<int> detectedThreePoints_ = new();

    /// <summary>Encodage du corpus (UTF-8 par défaut).</summary>
    private string corpusEncoding_ = "UTF-8";

    // ---------- nettoyage de fichiers ----------

    public FileInfo ChangeFileEncoding(FileInfo file, string inEncoding, string outEncoding)
    {
        // Decodes the whole file with inEncoding and overwrites it in place with outEncoding; the
        // same FileInfo is returned.
        var text = File.ReadAllText(file.FullName, System.Text.Encoding.GetEncoding(inEncoding));
        File.WriteAllText(file.FullName, text, System.Text.Encoding.GetEncoding(outEncoding));
        return file;
    }

    public List<FileInfo> ChangeFilesEncoding(List<FileInfo> files, string inEncoding, string outEncoding)
    {
        var result = new List<FileInfo>();
        foreach (var file in files)
        {
            // A failure stops the loop, leaving earlier files already converted and later ones
            // untouched.
            result.Add(ChangeFileEncoding(file, inEncoding, outEncoding));
        }

        return result;
    }

    /// <summary>
    /// The pattern is the regex escape \t, so each tab becomes a space.
    /// </summary>
    public FileInfo DeleteTabulation(FileInfo file, string encoding)
        => ReplaceWordInFile(file, @"\t", " ", encoding);

    public FileInfo ReplaceQuotationMarks(FileInfo file, string encoding)
        => ReplaceWordInFile(file, "\"", "“", encoding);

    public FileInfo ReplaceLessThanSign(FileInfo file, string encoding)
        => ReplaceWordInFile(file, "<", " ", encoding);

    /// <summary>
    /// This pattern and the trademark one below are regex escapes that the regex engine matches as
    /// the characters U+00A9 and U+00AE.
    /// </summary>
    public FileInfo ReplaceCopyrightSign(FileInfo file, string encoding)
        => ReplaceWordInFile(file, "\\u00A9", "(c)", encoding);

    public FileInfo ReplaceRegitredTradeMark(FileInfo file, string encoding)
        => ReplaceWordInFile(file, "\\u00AE", "(R)", encoding);

    public FileInfo ReplaceAtSymbol(FileInfo file, string encoding)
        => ReplaceWordInFile(file, "@", "[at]", encoding);

    /// <summary>
    /// The replacement is the XML character reference for the ampersand itself, so markup parsing
    /// later reads it back as "&amp;".
    /// </summary>
    public FileInfo ReplaceAmpersand(FileInfo file, string encoding)
        => ReplaceWordInFile(file, "&", "&#x26;", encoding);

    /// <summary>
    /// Each pattern from FileManager.APOSTROPHES gets the same replacement in its own pass, and
    /// regex substitution syntax applies to the replacement text.
    /// </summary>
    public FileInfo ReplaceApostrophe(FileInfo file, string encoding)
        => ReplaceWordsInFile(file, FileManager.APOSTROPHES, "'(\\w)", encoding);

    public FileInfo ReplaceBigSmallPointsInFile(FileInfo file, string encoding)
        => ReplaceWordsInFile(file, FileManager.POINTS, "\\$numeralChip1", encoding);

    public FileInfo ReplaceParagraphSignInFile(FileInfo file, string encoding)
        => ReplaceWordInFile(file, "§", " - ", encoding);

    /// <summary>
    /// Each character is escaped and matched literally.
    /// </summary>
    public static FileInfo ReplaceSpecialChars(FileInfo file, string encoding)
    {
        // Twelve characters, including a space that is replaced by itself; each is escaped so
        // metacharacters such as "$" and "[" match literally, and each costs one full read of the
        // file.
        var pattern = "{}[] %$\\/€+#";
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            ReplaceWordInFile(file, System.Text.RegularExpressions.Regex.Escape(c.ToString()), " ", encoding);
        }

        return file;
    }

    public static FileInfo ReplaceApostrophesDouble(FileInfo file, string encoding)
    {
        // Each of the two curly quotes becomes a straight apostrophe in a separate pass.
        var pattern = "‘’";
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            ReplaceWordInFile(file, c.ToString(), "'", encoding);
        }

        return file;
    }

    /// <summary>
    /// The replacement adds a space before the three dots.
    /// </summary>
    public static FileInfo ReplaceThreePoints(FileInfo file, string encoding)
        => ReplaceWordInFile(file, "…", " ...", encoding);

    /// <summary>
    /// Entries of FileManager.LIGATURES are paired by index with these four replacements.
    /// </summary>
    public FileInfo ReplaceLigatures(FileInfo file, string encoding)
        => ReplaceWordsInFile(file, FileManager.LIGATURES, new[] { "ae'", "oe'", "AE'", "OE'" }, encoding);

    /// <summary>
    /// Remplace un mot dans un fichier ; le motif est une expression régulière.
    /// </summary>
    public static FileInfo ReplaceWordInFile(FileInfo file, string pattern, string replacement, string encoding)
    {
        var text = File.ReadAllText(file.FullName, System.Text.Encoding.GetEncoding(encoding));
        string replaced;
        // A pattern that is not valid regex syntax is retried as a literal by escaping it;
        // RegexParseException derives from ArgumentException, so the second catch covers other
        // argument errors from the first call.
        try
        {
            replaced = System.Text.RegularExpressions.Regex.Replace(text, pattern, replacement);
        }
        catch (System.Text.RegularExpressions.RegexParseException)
        {
            replaced = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(pattern), replacement);
        }
        catch (System.ArgumentException)
        {
            replaced = System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(pattern), replacement);
        }

        // Writing only on change leaves untouched files with their original bytes, encoding and
        // timestamp.
        if (!replaced.Equals(text, System.StringComparison.Ordinal))
        {
            File.WriteAllText(file.FullName, replaced, System.Text.Encoding.GetEncoding(encoding));
        }

        return file;
    }

    public FileInfo ReplaceWordsInFile(FileInfo file, string[] pattern, string replacement, string encoding)
    {
        // Patterns run in order, each on the output of the previous one, with one read and
        // possibly one write per pattern.
        foreach (var p in pattern)
        {
            ReplaceWordInFile(file, p, replacement, encoding);
        }

        return file;
    }

    public static FileInfo ReplaceWordsInFile(FileInfo file, string[] pattern, string[] replacement, string encoding)
    {
        // replacement must have at least as many entries as pattern, or indexing throws partway
        // through after earlier pairs are already written; extra replacements are ignored.
        for (var i = 0; i < pattern.Length; i++)
        {
            ReplaceWordInFile(file, pattern[i], replacement[i], encoding);
        }

        return file;
    }

    public FileInfo Utf8EncodingFile(FileInfo file, string inEncoding)
        => ChangeFileEncoding(file, inEncoding, "UTF-8");

    public List<FileInfo> Utf8EncodingFiles(List<FileInfo> files, string inEncoding)
        => ChangeFilesEncoding(files, inEncoding, "UTF-8");

    public void TreatCorpus(FileInfo file, string encoding)
    {
        // The extension check ignores case, so ".XML" files are validated too.
        if (file.Extension.Equals(".xml", System.StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                FileManager.ValidateXmlFile(file.FullName);
            }
            catch
            {
                // L'échec de validation n'interrompt pas le traitement.
            }
        }

        // The bytes are decoded by DecodeText rather than with the encoding argument, which only
        // governs the write-back.
        var before = CorpusImportService.DecodeText(System.IO.File.ReadAllBytes(file.FullName));
        var after = CorpusCleanerService.CleanText(before, new CleaningOptions(), null);
        if (!after.Equals(before, System.StringComparison.Ordinal))
        {
            File.WriteAllText(file.FullName, after, System.Text.Encoding.GetEncoding(encoding));
        }
    }

    /// <summary>
    /// number is ignored; this overload behaves exactly like the two-argument one.
    /// </summary>
    public void TreatCorpus(FileInfo file, string encoding, int number)
        => TreatCorpus(file, encoding);

    public void Clear()
    {
        detectedTab_.Clear();
        detectedQuotation_.Clear();
        detectedCopyrightSign_.Clear();
        detectedLessThanSymbol_.Clear();
        detectedTrademark_.Clear();
        detectedAtSymbol_.Clear();
        detectedAmpersand_.Clear();
        detectedSimpleQuote_.Clear();
        detectedDoubleApostrophes_.Clear();
        detectedPoints_.Clear();
        detectedParagraphSign_.Clear();
        detectedThreePoints_.Clear();
    }

    public void Before(FileInfo file, string encodage)
    {
        // Clearing first means the lists reflect only this file, even when no finding matches.
        Clear();

        // A null, empty or whitespace encoding becomes UTF-8; it is stored only at the end, so an
        // exception during reading or analysis keeps the previous value while the lists are
        // already emptied.
        var encoding = string.IsNullOrWhiteSpace(encodage) ? "UTF-8" : encodage;
        var before = CorpusImportService.DecodeText(System.IO.File.ReadAllBytes(file.FullName));
        var analysis = CorpusCleanerService.AnalyzeText(before);

        foreach (var finding in analysis.Findings)
        {
            // Some rule ids are matched as string literals rather than Rules constants; an id
            // matching no arm yields null and is skipped.
            var target = finding.RuleId switch
            {
                CorpusCleanerService.Rules.Tabs => detectedTab_,
                CorpusCleanerService.Rules.TripleQuotes => detectedQuotation_,
                "copyright" => detectedCopyrightSign_,
                CorpusCleanerService.Rules.LessThan => detectedLessThanSymbol_,
                CorpusCleanerService.Rules.Trademark => detectedTrademark_,
                CorpusCleanerService.Rules.AtSymbol => detectedAtSymbol_,
                "ampersand" => detectedAmpersand_,
                CorpusCleanerService.Rules.ApostrophesRule => detectedSimpleQuote_,
                CorpusCleanerService.Rules.DoubleQuotesRule => detectedDoubleApostrophes_,
                CorpusCleanerService.Rules.Points => detectedPoints_,
                "paragraph" => detectedParagraphSign_,
                CorpusCleanerService.Rules.Ellipsis => detectedThreePoints_,
                _ => null,
            };
            if (target is null)
            {
                continue;
            }

            // AddRange appends, so several findings with the same rule accumulate in one list,
            // duplicates included.
            target.AddRange(finding.Lines);
        }

        corpusEncoding_ = encoding;
    }

    public bool Match(string regex, string str)
    {
        try
        {
            // A null input is matched as the empty string; an invalid pattern is retried as
            // literal text, as in ReplaceWordInFile.
            return System.Text.RegularExpressions.Regex.IsMatch(str ?? string.Empty, regex);
        }
        catch (System.Text.RegularExpressions.RegexParseException)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(str ?? string.Empty, System.Text.RegularExpressions.Regex.Escape(regex));
        }
        catch (System.ArgumentException)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(str ?? string.Empty, System.Text.RegularExpressions.Regex.Escape(regex));
        }
    }

    public System.Text.StringBuilder ArrayListToStringBuilder(List<int> list)
    {
        // Joins values with commas: [3, 7] first becomes "3,7," and the trailing comma is cut to
        // give "3,7"; an empty list gives an empty builder.
        var builder = new System.Text.StringBuilder();
        foreach (var i in list)
        {
            builder.Append(i).Append(',');
        }

        if (builder.Length > 0)
        {
            builder.Length -= 1;
        }

        return builder;
    }

    /// <summary>
    /// Getters return the live lists, not copies, so changes by callers affect this instance, and
    /// the next Before or Clear empties what callers hold.
    /// </summary>
    public List<int> GetTabList() => detectedTab_;
    public List<int> GetQuotationList() => detectedQuotation_;
    public List<int> GetCopyrightSignList() => detectedCopyrightSign_;
    public List<int> GetLessThanSignList() => detectedLessThanSymbol_;
    public List<int> GetRegitredTradeMarkList() => detectedTrademark_;
    public List<int> GetAtSymbolList() => detectedAtSymbol_;
    public List<int> GetAmpersandList() => detectedAmpersand_;
    public List<int> GetApostrophesList() => detectedSimpleQuote_;
    public List<int> GetApostrophesDoublesList() => detectedDoubleApostrophes_;
    public List<int> GetSmallBigPointsList() => detectedPoints_;
    public List<int> GetParagraphSignList() => detectedParagraphSign_;
    public List<int> GetThreePointsList() => detectedThreePoints_;
}
