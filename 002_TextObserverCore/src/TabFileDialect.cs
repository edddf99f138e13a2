using System.Text;

namespace TextObserver.Core;

/// <summary>
/// Options de lecture d'un pseudo-fichier .tab : encodage du corpus, séparateur de colonnes et
/// éventuel en-tête omettant la colonne libellés.
/// </summary>
public sealed record TabFileDialect(Encoding Encoding, char Separator, bool HeaderOmitsLabelColumn)
{
    /// <summary>
    /// Only the first 64 KiB are read to guess the encoding, so bytes past this window are never
    /// checked.
    /// </summary>
    private const int EncodingSampleBytes = 65536;

    /// <summary>Nom du séparateur pour l'affichage utilisateur.</summary>
    public string SeparatorName => Separator switch
    {
        '\t' => TextHelpStrings.Global.tab,
        ';' => TextHelpStrings.Global.semiColon,
        '|' => TextHelpStrings.Global.lineBreak,
        ',' => TextHelpStrings.Global.coma,
        _ => $"'{Separator}'",
    };

    /// <summary>
    /// A comma can only be a decimal separator when it is not the column separator.
    /// </summary>
    public bool CommaIsDecimalSeparator => Separator != ',';

    /// <summary>
    /// Détecte l'encodage et le séparateur d'un pseudo-fichier .tab en se basant sur ses lignes de
    /// données (l'en-tête peut ne pas suivre la convention tabulée).
    /// </summary>
    public static TabFileDialect Detect(string path)
    {
        var encoding = DetectEncoding(path);
        // Only the first 24 non-empty, non-comment lines are sampled to detect the separator.
        var sampleLines = new List<string>(24);
        foreach (var line in File.ReadLines(path, encoding))
        {
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            sampleLines.Add(line);
            if (sampleLines.Count >= 24)
                break;
        }
        // An empty or comment-only file falls back to tab with no header quirk.
        if (sampleLines.Count == 0)
            return new TabFileDialect(encoding, '\t', false);

        var separator = DetectSeparator(sampleLines);
        var columnCount = CountColumns(sampleLines[0], separator);
        var headerOmitsLabelColumn = false;
        if (sampleLines.Count > 1)
        {
            // The median of the data lines is the reference, so a few ragged rows do not change
            // it. Example: a header of 3 fields over data rows of 4 means the header omits the
            // label column.
            var secondColumnCount = CountColumns(sampleLines.Skip(1), separator);
            headerOmitsLabelColumn = secondColumnCount == columnCount + 1;
        }
        return new TabFileDialect(encoding, separator, headerOmitsLabelColumn);
    }

    /// <summary>Encodage probable : UTF-8 (avec ou sans BOM), UTF-16, sinon Windows-1252.</summary>
    internal static Encoding DetectEncoding(string path)
    {
        // Registration is needed before code page 1252 can be obtained on .NET; it is repeated on
        // every call.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var sample = new byte[EncodingSampleBytes];
        int read;
        using (var stream = File.OpenRead(path))
            read = stream.Read(sample, 0, sample.Length);

        // Byte order marks are checked before any UTF-8 validation, so a marked file never falls
        // through to 1252.
        if (read >= 3 && sample[0] == 0xEF && sample[1] == 0xBB && sample[2] == 0xBF)
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        if (read >= 2 && sample[0] == 0xFF && sample[1] == 0xFE)
            return Encoding.Unicode;
        if (read >= 2 && sample[0] == 0xFE && sample[1] == 0xFF)
            return Encoding.BigEndianUnicode;

        // Lecture fenêtrée : la dernière séquence UTF-8 éventuellement coupée à la fin de
        // l'échantillon (un caractère multi-octets en deux octets) ne doit pas disqualifier toute
        // la validation.
        var validLength = read;
        // Trimming only applies when the window is full; a shorter read already ends at the end of
        // the file.
        if (read == EncodingSampleBytes)
        {
            // Drops up to four trailing continuation bytes (10xxxxxx), then the lead byte of the
            // cut sequence below. Example: a window ending in C3 loses just that byte.
            for (var i = 0; validLength > 0 && i < 4 && (sample[validLength - 1] & 0xC0) == 0x80; i++, validLength--)
            {
            }
            if (validLength > 0 && (sample[validLength - 1] & 0x80) != 0)
                validLength--;
        }

        var body = new byte[validLength];
        Array.Copy(sample, body, validLength);
        // Strict UTF-8 failure on the sample means Windows-1252 is used for the whole file.
        return CorpusImportService.TryDecodeStrictUtf8(body) != null
            ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            : Encoding.GetEncoding(1252);
    }

    /// <summary>
    /// Retient le séparateur qui segmente les lignes en un nombre stable et le plus grand de colonnes.
    /// </summary>
    private static char DetectSeparator(IReadOnlyList<string> sampleLines)
    {
        var best = '\t';
        var bestScore = -1.0;
        foreach (var candidate in SeparatorCandidates)
        {
            var counts = sampleLines.Select(line => CountColumns(line, candidate)).ToList();
            var columnCount = MedianCount(counts);
            // A candidate that splits lines into fewer than two columns is ignored; if all are
            // ignored, tab is kept.
            if (columnCount < 2)
                continue;
            var stableLineCount = counts.Count(count => count == columnCount);
            // Stability weighs most, up to 100 points, and the column count adds at most 50.
            // Example: 20 of 24 lines with 5 columns scores 83.3 + 5 = 88.3.
            var score = (double)stableLineCount / counts.Count * 100.0 + Math.Min(columnCount, 50);
            // Strict comparison keeps the earlier candidate on a tie, so the order of
            // SeparatorCandidates sets priority.
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }

    private static int CountColumns(string line, char separator) =>
        line.Split(separator).Length;

    private static int CountColumns(IEnumerable<string> lines, char separator) =>
        MedianCount(lines.Select(line => CountColumns(line, separator)).ToList());

    private static int MedianCount(IReadOnlyList<int> counts)
    {
        if (counts.Count == 0)
            return 0;
        var sorted = counts.OrderBy(count => count).ToList();
        // For an even count, the upper of the two middle values is taken.
        return sorted[sorted.Count / 2];
    }

    /// <summary>Découpe une ligne du corpus et en retire les guillemets de type CSV.</summary>
    public string[] SplitLine(string line)
    {
        var fields = line.Split(Separator);
        for (var i = 0; i < fields.Length; i++)
        {
            var field = fields[i].Trim();
            // Only fields fully wrapped in quotes are unquoted, and doubled quotes inside become
            // single ones; a separator inside quotes still splits the field.
            if (field.Length >= 2 && field[0] == '"' && field[^1] == '"')
                field = field[1..^1].Replace("\"\"", "\"");
            fields[i] = field;
        }
        return fields;
    }

    private static readonly char[] SeparatorCandidates = ['\t', ';', '|', ','];
}
