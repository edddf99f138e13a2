/*
 * Recognises and reads a fixed-width text export into a VocabularyTable. Both LooksLikeDon and
 * Load find a format line with FormatLine and confirm it with TryParseLayout, which turns its
 * numbers into a DonLayout of field widths. Load then cuts each following line into an index
 * field, a label and a fixed number of count columns, and stops at the first index out of
 * sequence.
 */
using System.Text.RegularExpressions;

namespace TextObserver.Core;

public static class LexicoDonImporter
{
    /// <summary>Number format whose decimal separator is a comma.</summary>
    public static readonly IFormatProvider DecimalCommaProbe = new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "," };

    private static readonly Regex FormatLine = new(@"^\s*\$?[XW]\d+[XW]\d+\s+[TWX][HW]?\d+[XW]\d+\s+[TWX][HW]?\d+[XW]\d+\s+[NI]\d+[XW]\d+$", RegexOptions.Compiled);
    private static readonly Regex SkipWidthInLine = new(@"TW(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PairWidthInLine = new(@"TH(\d+)X(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NumberTripleInLine = new(@"N(\d+)X(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Only the first 12 lines are checked, and a file shorter than that with no match is rejected
    /// at end of input. Only IOException is caught, so an OverflowException from int.Parse in
    /// TryParseLayout still escapes.
    /// </summary>
    public static bool LooksLikeDon(string path)
    {
        try
        {
            using var reader = new StreamReader(path);
            for (var line = 0; line < 12; line++)
            {
                var text = reader.ReadLine();
                if (text == null)
                {
                    return false;
                }
                if (FormatLine.IsMatch(text) && TryParseLayout(text, out _))
                {
                    return true;
                }
            }
        }
        catch (IOException)
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// All widths count characters. LabelWidth is the product of the two TH numbers, and SkipWidth
    /// is the width of the leading index field.
    /// </summary>
    public sealed record DonLayout(int SkipWidth, int LabelWidth, int ColumnCount, int NumberWidth);

    public static bool TryParseLayout(string descriptor, out DonLayout? layout)
    {
        layout = null;
        var pair = PairWidthInLine.Match(descriptor);
        var triple = NumberTripleInLine.Match(descriptor);
        if (!pair.Success || !triple.Success)
        {
            return false;
        }

        var skip = SkipWidthInLine.Match(descriptor);
        // With no TW group the index field has width 0. Load's index check then reads an empty
        // string, which never parses, so no row is read.
        var skipWidth = skip.Success ? int.Parse(skip.Groups[1].Value) : 0;
        // For example TW5 TH2X8 N3X6 gives skip 5, label 16, 3 columns of width 6.
        var labelWidth = int.Parse(pair.Groups[1].Value) * int.Parse(pair.Groups[2].Value);
        var columnCount = int.Parse(triple.Groups[1].Value);
        var numberWidth = int.Parse(triple.Groups[2].Value);
        if (labelWidth <= 0 || columnCount <= 0 || numberWidth <= 0)
        {
            return false;
        }

        layout = new DonLayout(skipWidth, labelWidth, columnCount, numberWidth);
        return true;
    }

    /// <summary>
    /// Throws InvalidOperationException when no format line appears within the first 32 lines or
    /// when no row is read.
    /// </summary>
    public static VocabularyTable Load(string path)
    {
        var raw = CorpusImportService.DecodeText(File.ReadAllBytes(path));
        var lines = raw.Split('\n');
        string? corpusName = null;
        string? propertyName = null;
        // The format line is found rather than assumed at line 1, so a wrapped header or an extra
        // separator block does not shift where the data starts.
        DonLayout? layout = null;
        var headerEnd = -1;
        for (var i = 0; i < lines.Length && i < 32; i++)
        {
            var text = lines[i].TrimEnd('\r');
            if (i == 0)
            {
                var parts = text.Split(':', 2);
                corpusName = parts[0].Trim();
                propertyName = parts.Length > 1 ? parts[1].Trim() : null;
                continue;
            }
            if (FormatLine.IsMatch(text) && TryParseLayout(text, out layout))
            {
                headerEnd = i;
                break;
            }
        }
        if (layout == null || headerEnd < 0)
        {
            throw new InvalidOperationException("The OUT.DON example in " + Path.GetFileName(path) + " does not describe its fields.");
        }

        var table = new VocabularyTable
        {
            CorpusName = string.IsNullOrWhiteSpace(corpusName) ? Path.GetFileNameWithoutExtension(path) : corpusName,
            StructuralUnitName = "Representative file",
            StructuralUnitPropertyName = string.IsNullOrWhiteSpace(propertyName) ? "Chosen in Menadž" : propertyName,
            PropertiesName = "Counts",
            SourceCorpusPath = Path.GetFullPath(path)
        };
        for (var column = 1; column <= layout.ColumnCount; column++)
        {
            table.ColumnNames.Add(column.ToString());
        }

        var skipWidth = layout.SkipWidth;
        // In the example above labels take characters 5 to 20 and the first count starts at 21.
        var signatureEnd = skipWidth + layout.LabelWidth;
        var expected = 0;
        for (var i = headerEnd + 1; i < lines.Length; i++)
        {
            var text = lines[i].TrimEnd('\r');
            // Lines too short to reach past the label are passed over without using up an index.
            if (text.Length <= signatureEnd)
            {
                continue;
            }
            // Ignored text after a row must not end the data early; only the number itself out of
            // step with the position in the file does.
            if (!int.TryParse(text[..Math.Min(skipWidth, text.Length)].Trim(), out var index) || index != expected)
            {
                break;
            }
            // The index advances even for a row with a blank label that is then dropped, so the
            // next row must carry the following number.
            expected++;
            var signature = text[skipWidth..Math.Min(text.Length, skipWidth + layout.LabelWidth)].Trim();
            if (signature.Length == 0)
            {
                continue;
            }
            var counts = new int[layout.ColumnCount];
            // Columns past the end of a short line stay 0, and so does any field that fails to
            // parse.
            for (var column = 0; column < layout.ColumnCount; column++)
            {
                var start = signatureEnd + column * layout.NumberWidth;
                if (start >= text.Length)
                {
                    break;
                }
                var length = Math.Min(layout.NumberWidth, text.Length - start);
                var field = text.Substring(start, length).Trim();
                counts[column] = int.TryParse(field, out var parsed) ? parsed : 0;
            }

            table.Rows.Add(new VocabularyRow { Signature = signature, Counts = counts, Selected = true });
        }

        if (table.Rows.Count == 0)
        {
            throw new InvalidOperationException("Nothing in " + Path.GetFileName(path) + " could be read as a vocabulary table.");
        }
        return table;
    }
}
