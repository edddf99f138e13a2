/*
 * Holds a frequency matrix of signatures by columns: it is read from a TAB file, or handed to
 * LexicoDonImporter for files it recognizes, then filtered, sorted and trimmed, and written back
 * out. Each VocabularyRow keeps a Counts array parallel to ColumnNames, and every column operation
 * rebuilds all rows' arrays to keep that alignment. The rows' Selected flag marks the active rows
 * that totals, zero-column removal, top-N cuts and the temporary export work on. Loading snapshots
 * names and counts before dropping zero columns, so ResetColumns can bring them back.
 * GetEffectiveMatrixDimensions and ValidateForCorrespondenceAnalysis check the active matrix size
 * without changing it.
 */
using System.Text;
using System.Runtime.CompilerServices;

namespace TextObserver.Core;

/// <summary>
/// Матриця сигнатура – контекстна/структурна одиниця. Рядки — унікальні сигнатури,
/// стовпці — частини *.properties, клітинки — частоти.
/// Активні рядки визначаються фільтром частот, активні стовпці — фільтром нульових сум.
/// </summary>
public sealed class VocabularyTable
{
    /// <summary>
    /// Signatures in this set are skipped while loading; the check runs after the optional
    /// lowercasing, so entries must match the stored form.
    /// </summary>
    private static readonly HashSet<string> IgnoredSignatures = new(StringComparer.Ordinal);

    private readonly List<string> _columnNames = new();
    private readonly List<VocabularyRow> _rows = new();
    /// <summary>
    /// Null until a snapshot method runs; while it is null, ResetColumns does nothing.
    /// </summary>
    private List<string>? _originalColumnNames;
    /// <summary>
    /// Live list: the index of each name must match the index in every row's Counts, so change it
    /// only through the column methods below.
    /// </summary>
    public List<string> ColumnNames => _columnNames;
    public List<VocabularyRow> Rows => _rows;
    public string? CorpusName { get; set; }
    public string? StructuralUnitName { get; set; }
    public string? StructuralUnitPropertyName { get; set; }
    public string? PropertiesName { get; set; }
    public string? SourceCorpusPath { get; set; }

    /// <summary>
    /// Metadata lines come first, then one header line, then data lines; duplicate signatures are
    /// merged by summing their counts column by column.
    /// </summary>
    public static VocabularyTable LoadFromTabFile(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("TAB-файл не знайдено.", path);

        // A file that LexicoDonImporter recognizes is loaded entirely by it, and none of the
        // parsing below runs.
        if (LexicoDonImporter.LooksLikeDon(path))
            return LexicoDonImporter.Load(path);

        // Розділювач визначається один раз для всього файлу.
        var dialect = TabFileDialect.Detect(path);

        var table = new VocabularyTable();
        // Keyed ordinally after the case step, so "The" and "the" merge into one row unless
        // signatures are case sensitive.
        var rowsBySignature = new Dictionary<string, VocabularyRow>(StringComparer.Ordinal);
        var headerFound = false;
        var signaturesCaseSensitive = false;
        var lineNumber = 0;

        foreach (var line in File.ReadLines(path, dialect.Encoding))
        {
            lineNumber++;

            if (!headerFound)
            {
                // Every line before the header that starts with "##" is metadata; keys match
                // ignoring case, and unknown keys are skipped without error.
                if (line.StartsWith("##", StringComparison.Ordinal))
                {
                    var fields = dialect.SplitLine(line);
                    var key = fields[0];
                    // A key with no second field stores null in the matching property.
                    var value = fields.Length > 1 ? fields[1] : null;

                    if (key.Equals("##Corpus", StringComparison.OrdinalIgnoreCase))
                        table.CorpusName = value;
                    else if (key.Equals("##SU", StringComparison.OrdinalIgnoreCase))
                        table.StructuralUnitName = value;
                    else if (key.Equals("##SUP", StringComparison.OrdinalIgnoreCase))
                        table.StructuralUnitPropertyName = value;
                    else if (key.Equals("##CorFile", StringComparison.OrdinalIgnoreCase))
                        table.SourceCorpusPath = value;

                    continue;
                }

                // Заголовок матриці: перша комірка — мітка стовпця сигнатур, якщо діалект її не пропускає.
                var headerFields = dialect.SplitLine(line);
                var hasLabelColumn = !dialect.HeaderOmitsLabelColumn;
                // When the dialect omits the label cell, every header field is a column and the
                // label falls back to the default header.
                table.PropertiesName = hasLabelColumn ? headerFields[0] : FileLabels.DefaultPropertyHeader;
                // The parsed header label decides case handling: if it carries
                // TaggedProperty.Flags, signatures keep their case; otherwise they are lowercased
                // below.
                signaturesCaseSensitive = TaggedProperty.Parse(table.PropertiesName).Contains(TaggedProperty.Flags);

                IEnumerable<string> columnHeaders =
                    hasLabelColumn ? headerFields.Skip(1) : headerFields;
                // Blank headers get the default column name, so every field still yields a column
                // and indexes stay aligned with the data.
                foreach (var column in columnHeaders)
                    table.ColumnNames.Add(string.IsNullOrWhiteSpace(column)
                        ? FileLabels.DefaultColumnName
                        : column.Trim());

                // A header that splits into no data columns cannot hold any counts, so loading
                // stops here.
                if (table.ColumnNames.Count == 0)
                    throw new InvalidOperationException(
                        $"Матриця «{Path.GetFileName(path)}» не містить стовпців даних: у заголовку лише мітка першого стовпця. " +
                        $"Розділити її на стовпці, ймовірно, було неможливо: у файлі немає таб-символів " +
                        $"і прийнятого розділювача («{dialect.SeparatorName}»), який каже, що двокрапка, крапка з комою і кома " +
                        $"десяткового роздільника в моделі не трапляються. Або це іншого формату матриця.");

                headerFound = true;
                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
                continue;

            var parts = dialect.SplitLine(line);

            // A line with only a signature and no count fields is skipped.
            if (parts.Length < 2)
                continue;

            var signature = parts[0].Trim();

            if (!signaturesCaseSensitive)
                signature = signature.ToLowerInvariant();

            if (IgnoredSignatures.Contains(signature))
                continue;

            // The array always has one slot per header column, whatever the line holds.
            var counts = new int[table.ColumnNames.Count];

            // Extra fields past the last column are ignored and missing ones stay 0; with three
            // columns, "word\t4\t\t7\t9" gives [4, 0, 7], the empty field parsing to 0.
            for (var i = 1; i < parts.Length && i <= table.ColumnNames.Count; i++)
            {
                counts[i - 1] = ParseFrequency(parts[i], dialect.CommaIsDecimalSeparator);
            }

            // A repeated signature adds into the stored row's array in place instead of adding a
            // second row.
            if (rowsBySignature.TryGetValue(signature, out var existingRow))
            {
                for (var i = 0; i < counts.Length; i++)
                    existingRow.Counts[i] += counts[i];
            }
            else
            {
                rowsBySignature[signature] = new VocabularyRow
                {
                    Signature = signature,
                    Counts = counts
                };
            }
        }

        // Counts every line read, metadata and blank lines included, so only a file with one line
        // or none fails this check.
        if (lineNumber < 2)
            throw new InvalidOperationException("TAB-файл не містить рядків даних.");

        if (!headerFound)
            throw new InvalidOperationException("Не вдалося знайти заголовок матриці у TAB-файлі.");

        table.Rows.AddRange(rowsBySignature.Values);
        // Column names and each row's Counts are snapshotted on load, so ResetColumns restores
        // both the names and the full-length Counts.
        table.SnapshotOriginalState();
        table.RemoveZeroFrequencyColumns();
        // Rows whose counts sum to zero are marked inactive.
        table.UnselectZeroFrequencyRows();

        return table;
    }

    /// <remarks>
    /// Спершу пробує InvariantCulture; культуру з десятковою комою — лише тоді,
    /// коли діалект файлу дозволяє кому як десятковий роздільник.
    /// </remarks>
    private static int ParseFrequency(string value, bool allowCommaDecimal = false)
    {
        // Blank text counts as 0, and text that no parse accepts also gives 0.
        var text = value.Trim();

        if (text.Length == 0)
            return 0;

        if (int.TryParse(text, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var integerValue))
            return integerValue;

        // Fractional values are rounded half away from zero: "3.6" gives 4, "2.5" gives 3, "-2.5"
        // gives -3.
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var doubleValue))
            return (int)Math.Round(doubleValue, MidpointRounding.AwayFromZero);

        // NumberStyles.Float has no thousands separator, so "2,5" fails the invariant parse; it is
        // read with the DecimalCommaProbe culture only when the dialect allows a comma decimal.
        if (allowCommaDecimal && double.TryParse(text, System.Globalization.NumberStyles.Float,
            LexicoDonImporter.DecimalCommaProbe, out var commaValue))
            return (int)Math.Round(commaValue, MidpointRounding.AwayFromZero);

        return 0;
    }

    /// <summary>
    /// Both bounds are inclusive and every row is reassigned: with 5 and 100, totals 5 and 100 are
    /// selected, 4 and 101 are not, and rows unselected earlier can become selected again.
    /// </summary>
    public void ApplyFrequencyFilter(int minFrequency, int maxFrequency = int.MaxValue)
    {
        foreach (var row in Rows)
        {
            row.Selected = row.Total >= minFrequency && row.Total <= maxFrequency;
        }
    }

    /// <summary>
    /// Only selected rows compete, unselected rows stay as they are, and a limit of zero or less
    /// changes nothing.
    /// </summary>
    public void CutTopRowsByFrequency(int maxTerms)
    {
        if (maxTerms <= 0)
            return;

        var topRows = Rows
            .Where(row => row.Selected)
            .OrderByDescending(row => row.Total)
            .Take(maxTerms)
            .ToList();

        var topSignatures = topRows.Select(row => row.Signature)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var row in Rows.Where(row => row.Selected))
        {
            row.Selected = topSignatures.Contains(row.Signature);
        }
    }

    /// <summary>
    /// List.Sort is unstable, so rows with equal totals may come out in any order.
    /// </summary>
    public void SortByTotalFrequency(bool descending = true)
    {
        if (descending)
            Rows.Sort((a, b) => b.Total.CompareTo(a.Total));
        else
            Rows.Sort((a, b) => a.Total.CompareTo(b.Total));
    }

    public void SortLines(VocabularySortMode mode, bool reverse)
    {
        // SourceOrder does not re-sort: it keeps the list as it stands, only reversed when asked.
        if (mode == VocabularySortMode.SourceOrder)
        {
            if (reverse) Rows.Reverse();
            return;
        }
        Comparison<VocabularyRow> byAlphabet = (a, b) => string.Compare(a.Signature, b.Signature, StringComparison.Ordinal);
        Comparison<VocabularyRow> byUnitLength = (a, b) => a.Signature.Length.CompareTo(b.Signature.Length);
        Comparison<VocabularyRow> byThisProperty = (a, b) => a.Total.CompareTo(b.Total);

        Comparison<VocabularyRow> comparer = mode switch
        {
            VocabularySortMode.Lexicographic => byAlphabet,
            VocabularySortMode.UnitLength => byUnitLength,
            VocabularySortMode.LemmatizedAlphabetical => (a, b) => string.Compare(a.Signature.Split('_')[0], b.Signature.Split('_')[0], StringComparison.Ordinal) is var c && c != 0 ? c : byAlphabet(a, b),
            _ => byThisProperty
        };

        Rows.Sort((a, b) =>
        {
            var result = comparer(a, b);
            return reverse ? -result : result;
        });
    }

    /// <summary>
    /// Matching ignores case, so "Word" selects a row stored as "word"; rows not listed are
    /// unselected.
    /// </summary>
    public void SetSelectedRows(IEnumerable<string> rowSignatures)
    {
        var selected = rowSignatures.ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var row in Rows)
        {
            row.Selected = selected.Contains(row.Signature);
        }
    }

    /// <summary>
    /// An out-of-range index is ignored. Each row's array is rebuilt without the cell, then rows
    /// left with a zero total are unselected.
    /// </summary>
    public void RemoveColumn(int index)
    {
        if (index < 0 || index >= ColumnNames.Count)
            return;

        ColumnNames.RemoveAt(index);

        foreach (var row in Rows)
        {
            var newCounts = new int[row.Counts.Length - 1];
            var j = 0;

            for (var i = 0; i < row.Counts.Length; i++)
            {
                if (i != index)
                    newCounts[j++] = row.Counts[i];
            }

            row.Counts = newCounts;
        }

        UnselectZeroFrequencyRows();
    }

    public void RemoveColumn(string columnName)
    {
        // Only the first ordinal match is removed; a missing name gives -1, which RemoveColumn
        // ignores.
        var index = ColumnNames.FindIndex(name =>
            string.Equals(name, columnName, StringComparison.Ordinal));

        RemoveColumn(index);
    }

    public void RemoveColumns(int fromInclusive, int toInclusive)
    {
        if (fromInclusive < 0 || toInclusive < fromInclusive || toInclusive >= ColumnNames.Count)
            return;

        // Each removal shifts the later columns left, so removing at fromInclusive repeatedly
        // takes the whole range: 2 to 4 removes index 2 three times, dropping the original columns
        // 2, 3 and 4.
        for (var i = fromInclusive; i <= toInclusive; i++)
        {
            RemoveColumn(fromInclusive);
        }
    }

    public void RemoveZeroFrequencyColumns()
    {
        if (ColumnNames.Count == 0 || Rows.Count == 0)
            return;

        var zeroIndexes = new List<int>();

        for (var i = 0; i < ColumnNames.Count; i++)
        {
            // Sums only selected rows, as long so large counts cannot overflow; a column that is
            // zero over them is removed from every row, unselected ones included.
            var sum = Rows
                .Where(row => row.Selected)
                .Sum(row => (long)row.Counts[i]);

            if (sum == 0)
                zeroIndexes.Add(i);
        }

        // Removing higher indexes first keeps the lower ones valid: with zeros at 1 and 3, column
        // 3 goes before column 1.
        zeroIndexes.Reverse();

        foreach (var index in zeroIndexes)
        {
            ColumnNames.RemoveAt(index);

            foreach (var row in Rows)
            {
                var newCounts = new int[row.Counts.Length - 1];
                var j = 0;

                for (var i = 0; i < row.Counts.Length; i++)
                {
                    if (i != index)
                        newCounts[j++] = row.Counts[i];
                }

                row.Counts = newCounts;
            }
        }
    }

    public void UnselectZeroFrequencyRows()
    {
        foreach (var row in Rows)
        {
            if (row.Total == 0)
                row.Selected = false;
        }
    }

    /// <summary>
    /// Restores names from the snapshot and gives each row a copy of its OriginalCounts, so later
    /// edits leave the snapshot intact; every row is reselected, and frequency filters must be
    /// applied again.
    /// </summary>
    public void ResetColumns()
    {
        if (_originalColumnNames == null)
            return;

        ColumnNames.Clear();
        ColumnNames.AddRange(_originalColumnNames);

        foreach (var row in Rows)
        {
            // A row with no OriginalCounts keeps its current array.
            if (row.OriginalCounts != null)
                row.Counts = row.OriginalCounts.ToArray();

            row.Selected = true;
        }
    }

    public void SnapshotOriginalState()
    {
        _originalColumnNames = ColumnNames.ToList();

        foreach (var row in Rows)
        {
            // Copies are stored, so later changes to Counts do not reach the snapshot.
            row.OriginalCounts = row.Counts.ToArray();
        }
    }

    /// <summary>
    /// Records names only; row counts are left as they are.
    /// </summary>
    public void SnapshotOriginalColumns()
    {
        _originalColumnNames = ColumnNames.ToList();
    }

    /// <summary>
    /// Вилучає з матриці рядки, сигнатура яких цілком є пунктуацією.
    /// </summary>
    /// <returns>Кількість вилучених рядків.</returns>
    public int RemovePunctuationRows()
    {
        var before = Rows.Count;
        // TokenClass.IsPunctuation decides which rows go; unselected rows are removed too.
        Rows.RemoveAll(row => TokenClass.IsPunctuation(row.Signature));
        return before - Rows.Count;
    }

    /// <summary>
    /// Діагностує пошкоджене розбиття на частини: надто багато стовпців з надто малою
    /// кількістю токенів у кожному. Розбиття вважається патологічним, якщо стовпців
    /// щонайменше 200, а токенів на стовпець у середньому менше 50.
    /// </summary>
    public PartitioningDiagnosis DiagnosePartitioning()
    {
        var columns = ColumnNames.Count;

        if (columns == 0)
            return new PartitioningDiagnosis(0, 0, 0, 0, false);

        long totalTokens = 0;
        long nonZeroCells = 0;

        // Counts every row, selected or not, and only positive cells add to the totals.
        foreach (var row in Rows)
        {
            foreach (var count in row.Counts)
            {
                if (count > 0)
                {
                    totalTokens += count;
                    nonZeroCells++;
                }
            }
        }

        // With 250 columns and 10,000 tokens this gives 40 per column, below 50, so the
        // partitioning is marked pathological.
        var tokensPerColumn = (double)totalTokens / columns;
        var totalCells = (double)Rows.Count * columns;
        // Fill rate is the share of positive cells: 300 positive of 1,000 cells gives 0.3.
        var fillRate = totalCells > 0 ? nonZeroCells / totalCells : 0;

        var isPathological = columns >= 200 && tokensPerColumn < 50;

        return new PartitioningDiagnosis(
            columns,
            totalTokens,
            tokensPerColumn,
            fillRate,
            isPathological);
    }

    /// <summary>
    /// Експорт активних рядків (Selected) та активних стовпців (ColumnNames) у тимчасовий TAB-файл.
    /// </summary>
    public string ExportSelectedToTemporaryTsv()
    {
        var selectedRows = Rows
            .Where(row => row.Selected)
            .ToList();

        if (selectedRows.Count == 0)
            throw new InvalidOperationException("Неможливо виконати аналіз: активних слів немає. Матриця має щонайменше один рядок, активний за фільтром частот.");

        if (ColumnNames.Count == 0)
            throw new InvalidOperationException("Неможливо виконати аналіз: активних частин немає. Матриця має хоча б один стовпець.");

        // The GUID in "N" form makes the name unique; the caller gets the path and owns the file.
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            $"TextObserver_Selected_{Guid.NewGuid():N}.tab");

        // Encoding.UTF8 makes StreamWriter write a byte order mark at the start.
        using var writer = new StreamWriter(tempPath, false, Encoding.UTF8);

        // The header always uses the default label, not PropertiesName.
        writer.Write(FileLabels.DefaultPropertyHeader);

        foreach (var column in ColumnNames)
        {
            writer.Write('\t');
            writer.Write(column);
        }

        writer.WriteLine();

        var cellBuffer = new CellWriter(ColumnNames.Count);

        foreach (var row in selectedRows)
        {
            var signature = CleanSignature(row.Signature);

            // Rows whose signature is empty after cleaning are left out of the file.
            if (signature.Length == 0)
                continue;

            cellBuffer.Write(writer, signature, row.Counts);
        }

        return tempPath;
    }

    /// <summary>
    /// Вилучає з сигнатури керівні символи й обрізає крайові пробіли.
    /// </summary>
    private static string CleanSignature(string? signature)
    {
        // A null signature becomes empty, and callers skip it.
        var value = signature ?? string.Empty;
        var hasControl = false;

        foreach (var character in value)
        {
            // Characters below space and DEL count as control characters; the first pass only
            // detects them, so a signature without any is trimmed without building a new string.
            if (character < ' ' || character == '\u007f')
            {
                hasControl = true;
                break;
            }
        }

        if (hasControl)
        {
            var builder = new StringBuilder(value.Length);

            foreach (var character in value)
            {
                if (character >= ' ' && character != '\u007f')
                    builder.Append(character);
            }

            value = builder.ToString();
        }

        // For "\tfoo \n" both passes give "foo".
        return value.Trim();
    }

    /// <summary>
    /// Ефективні розміри матриці активних рядків після повторного вилучення нульових рядків і стовпців,
    /// доки таких не залишиться.
    /// </summary>
    public (int Rows, int Columns) GetEffectiveMatrixDimensions()
    {
        var columnCount = ColumnNames.Count;
        var selectedRows = Rows.Where(row => row.Selected).ToList();

        var activeColumns = new bool[columnCount];
        Array.Fill(activeColumns, true);

        var activeRows = new bool[selectedRows.Count];
        Array.Fill(activeRows, true);

        bool changed;

        do
        {
            changed = false;

            // Each pass first drops columns whose sum over the still-active rows is zero, then
            // rows whose sum over the still-active columns is zero; it repeats until a pass
            // changes nothing.
            for (var c = 0; c < columnCount; c++)
            {
                if (!activeColumns[c])
                    continue;

                long sum = 0;

                for (var r = 0; r < selectedRows.Count; r++)
                {
                    if (activeRows[r])
                        sum += selectedRows[r].Counts[c];
                }

                if (sum == 0)
                {
                    activeColumns[c] = false;
                    changed = true;
                }
            }

            for (var r = 0; r < selectedRows.Count; r++)
            {
                if (!activeRows[r])
                    continue;

                long sum = 0;

                for (var c = 0; c < columnCount; c++)
                {
                    if (activeColumns[c])
                        sum += selectedRows[r].Counts[c];
                }

                if (sum == 0)
                {
                    activeRows[r] = false;
                    changed = true;
                }
            }
        }
        while (changed);

        var effectiveRows = activeRows.Count(value => value);
        var effectiveColumns = activeColumns.Count(value => value);

        return (effectiveRows, effectiveColumns);
    }

    /// <summary>
    /// With the default of 3, an effective matrix of 2 × 10 throws, and so does 10 × 2.
    /// </summary>
    public void ValidateForCorrespondenceAnalysis(int minSize = 3)
    {
        var (rows, columns) = GetEffectiveMatrixDimensions();

        if (rows < minSize || columns < minSize)
        {
            var summary = $"Неможливо виконати аналіз відповідностей: ефективна матриця має {rows} рядків і {columns} стовпців, " +
                $"а потрібно щонайменше {minSize} × {minSize}.";
            var separator = " ";
            var hint = $"Після вилучення нульових рядків і стовпців лишилося {rows} × {columns}; " +
                $"знизьте поріг частот або поверніть стовпці, щоб отримати щонайменше {minSize} × {minSize}";

            throw new InvalidOperationException(summary + separator + hint + ".");
        }
    }

    public sealed record PartitioningDiagnosis(
        int Columns,
        long TotalTokens,
        double TokensPerColumn,
        double FillRate,
        bool IsPathological);

    /// <summary>
    /// Записує рядки матриці через спільний буфер символів, без окремого рядка для кожної клітинки.
    /// </summary>
    private sealed class CellWriter
    {
        /// <summary>
        /// Reused for every row and replaced by a larger one only when a row needs more room.
        /// </summary>
        private char[] _buffer;

        public CellWriter(int columns)
        {
            // Twelve characters per cell allow a tab plus the 11 characters of "-2147483648", and
            // the extra cell's worth leaves room for the signature.
            _buffer = new char[Math.Max(64, (columns + 1) * 12)];
        }

        public void Write(TextWriter writer, string signature, int[] counts)
        {
            // Sized for the worst case of every count: with a 5-character signature and 3 counts,
            // 5 + 36 + 2 = 43 characters.
            var need = signature.Length + counts.Length * 12 + 2;

            if (_buffer.Length < need)
                _buffer = new char[need];

            var length = 0;

            signature.CopyTo(0, _buffer, 0, signature.Length);
            length += signature.Length;

            foreach (var count in counts)
            {
                _buffer[length++] = '\t';
                length += FormatInt(_buffer, length, count);
            }

            writer.Write(_buffer, 0, length);
            // Rows end with "\n", while header lines end with WriteLine's newline.
            writer.Write('\n');
        }

        private static int FormatInt(char[] buffer, int position, int value)
        {
            // Zero needs its own case, since the digit loop below writes nothing for it.
            if (value == 0)
            {
                buffer[position] = '0';
                return 1;
            }

            var sign = 0;

            if (value < 0)
            {
                buffer[position] = '-';
                sign = 1;

                // Negating int.MinValue cannot give a positive int, so its text is copied whole,
                // its own sign overwriting the '-' just written.
                if (value == int.MinValue)
                {
                    var literal = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    literal.CopyTo(0, buffer, position, literal.Length);
                    return literal.Length;
                }

                value = -value;
            }

            var write = position + sign;
            var digits = 0;

            // The digits are counted first so they can be written right to left: 307 has 3 digits,
            // and '7', '0', '3' go to positions 2, 1, 0.
            for (var probe = value; probe > 0; probe /= 10)
                digits++;

            for (var i = digits - 1; i >= 0; i--)
            {
                buffer[write + i] = (char)('0' + (value % 10));
                value /= 10;
            }

            return sign + digits;
        }
    }
    /// <summary>
    /// A missing name gives index -1, and the overload below returns 0 for it.
    /// </summary>
    public int GetTotalByPart(string partName)
    {
        var index = ColumnNames.FindIndex(name =>
            string.Equals(name, partName, StringComparison.Ordinal));

        return GetTotalByPart(index);
    }

    public int GetTotalByPart(int index)
    {
        if (index < 0 || index >= ColumnNames.Count)
            return 0;

        // Sums selected rows as long and clamps the result to int.MaxValue instead of letting it
        // wrap.
        return (int)Math.Min(
            Rows
                .Where(row => row.Selected)
                .Sum(row => (long)row.Counts[index]),
            int.MaxValue);
    }

    public int GetTotal()
    {
        // Same clamping as the per-part total, over the totals of selected rows.
        return (int)Math.Min(
            Rows
                .Where(row => row.Selected)
                .Sum(row => (long)row.Total),
            int.MaxValue);
    }

    public void RemoveColumns(IEnumerable<string> columns)
    {
        // The names are copied first, so passing ColumnNames itself does not break the loop while
        // columns are removed; names not found are skipped.
        foreach (var column in columns.ToList())
        {
            RemoveColumn(column);
        }
    }

    public void SetSelectedLines(IEnumerable<string> rowSignatures)
    {
        SetSelectedRows(rowSignatures);
    }

    /// <summary>
    /// Rows get their own arrays, so changing the clone does not touch this table.
    /// </summary>
    public VocabularyTable CloneTable()
    {
        var clone = new VocabularyTable
        {
            CorpusName = CorpusName,
            StructuralUnitName = StructuralUnitName,
            StructuralUnitPropertyName = StructuralUnitPropertyName,
            PropertiesName = PropertiesName
        };

        clone.ColumnNames.AddRange(ColumnNames);

        foreach (var row in Rows)
        {
            clone.Rows.Add(new VocabularyRow
            {
                Signature = row.Signature,
                Counts = row.Counts.ToArray(),
                OriginalCounts = row.OriginalCounts?.ToArray(),
                Selected = row.Selected
            });
        }

        // Only names are snapshotted here, because each cloned row already holds a copy of
        // OriginalCounts.
        clone.SnapshotOriginalColumns();

        return clone;
    }

    public void ExportToTabFile(string path)
    {
        using var writer = new StreamWriter(path, false, Encoding.UTF8);

        // Metadata keys are written with the names that LoadFromTabFile reads, and blank values
        // are left out.
        if (!string.IsNullOrWhiteSpace(CorpusName))
            writer.WriteLine("##Corpus\t" + CorpusName);

        if (!string.IsNullOrWhiteSpace(StructuralUnitName))
            writer.WriteLine("##SU\t" + StructuralUnitName);

        if (!string.IsNullOrWhiteSpace(StructuralUnitPropertyName))
            writer.WriteLine("##SUP\t" + StructuralUnitPropertyName);

        if (!string.IsNullOrWhiteSpace(SourceCorpusPath))
            writer.WriteLine("##CorFile\t" + SourceCorpusPath);

        writer.Write(string.IsNullOrWhiteSpace(PropertiesName) ? FileLabels.DefaultPropertyHeader : PropertiesName);

        foreach (var column in ColumnNames)
        {
            writer.Write('\t');
            writer.Write(column);
        }

        writer.WriteLine();

        var cellBuffer = new CellWriter(ColumnNames.Count);

        // Every row is written, selected or not, with the current columns only.
        foreach (var row in Rows)
        {
            // Control characters and surrounding spaces are stripped from each signature;
            // signatures left empty are not exported.
            var exportable = CleanSignature(row.Signature);

            if (exportable.Length == 0)
                continue;

            cellBuffer.Write(writer, exportable, row.Counts);
        }
    }
}
