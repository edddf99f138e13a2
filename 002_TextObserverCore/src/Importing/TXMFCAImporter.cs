/*
 * Loads correspondence analysis results, either from a file carrying the TXM schema doctype header
 * or from an in-memory AnalysisResult. The in-memory path rebuilds the inherited eigenvalue,
 * variance, mass and contribution fields, then renders column and row coordinates as text and
 * passes it to LoadDataFromString, so both paths end in the same parser.
 */
using System.Text;
using TextObserver.Langs;

namespace TextObserver.Core.Importing;

public class TXMFCAImporter : Importer
{
    public TXMFCAImporter()
        : base() { }

    public TXMFCAImporter(string encoding)
        : base(encoding: encoding) { }

    public override bool LoadDataFromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        // Reads with the encoding passed to the constructor (UTF-8 by default); files without the
        // doctype return false without loading anything.
        var content = File.ReadAllText(path, Encoding.GetEncoding(encoding));
        if (content.Contains(LanguageStd.TXM_SCHEMA_DOCTYPE_HEADER))
        {
            LoadDataFromString(content);
            return true;
        }

        return false;
    }

    public void LoadDataFromAnalysisResult(AnalysisResult analysisResult)
    {
        if (analysisResult == null)
        {
            throw new ArgumentNullException(paramName: nameof(analysisResult));
        }

        // Every derived field is reset first so a second call does not mix results; the mass and
        // contribution containers are replaced rather than cleared.
        eigenvalues?.Clear();
        variancePercents?.Clear();
        accumulatedVariancePercents?.Clear();

        rowsMasses = new(50);
        colsMasses = new(50);
        rowsAxisContributions = [];
        colsAxisContributions = [];
        minColsContributions = [];
        maxColsContributions = [];
        minRowsContributions = [];
        maxRowsContributions = [];

        // Eigenvalues are squared singular values and each variance percent is its share of their
        // total: singular values 3 and 1 give eigenvalues 9 and 1, percents 90 and 10, accumulated
        // 90 and 100. A zero total gives 0 percent instead of dividing by zero.
        var svalues = analysisResult.SingularValues ?? [];
        double sumSq = 0;
        foreach (var sv in svalues)
        {
            sumSq += sv * sv;
        }

        double cAcc = 0;
        for (int k = 0; k < svalues.Length; k++)
        {
            double eig = svalues[k] * svalues[k];
            eigenvalues.Add(eig);

            double varPct = sumSq > 0 ? (eig * 100.0) / sumSq : 0;
            variancePercents.Add(varPct);

            cAcc += varPct;
            accumulatedVariancePercents.Add(cAcc);
        }

        var colLabels = analysisResult.ColumnLabels ?? [];
        var colCoordinates = analysisResult.ColumnCoordinates ?? [];
        var colMass = analysisResult.ColumnMass ?? [];
        var colsCoordinates = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Only indices present in both labels and coordinates are used; a repeated label keeps its
        // last values, and the sorted dictionary orders output by ordinal label.
        for (int i = 0; i < colLabels.Length && i < colCoordinates.Length; i++)
        {
            var builder = new StringBuilder();
            var currentContrib = new List<double>(capacity: colCoordinates[i].Length);
            for (int j = 0; j < colCoordinates[i].Length; j++)
            {
                builder.Append('\t').Append(colCoordinates[i][j]);

                // Contribution to axis j is mass times 100 times coordinate squared over the
                // eigenvalue, floored at 1e-12 (also used when axis j has no eigenvalue); mass
                // 0.2, coordinate 0.5 and eigenvalue 0.25 give 20. A column without a mass
                // contributes 0 and gets no mass entry.
                double lambda = eigenvalues.Count > j ? Math.Max(1e-12, eigenvalues[j]) : 1e-12;
                double pm = i < colMass.Length ? colMass[i] : 0.0;
                double contrib = pm * 100.0 * (colCoordinates[i][j] * colCoordinates[i][j]) / lambda;

                currentContrib.Add(contrib);

                // The first value seen for an axis starts its minimum and maximum, as these lists
                // grow by one entry per axis index.
                if (minColsContributions.Count == j)
                {
                    minColsContributions.Add(contrib);
                }
                else if (contrib < minColsContributions[j])
                {
                    minColsContributions[j] = contrib;
                }

                if (maxColsContributions.Count == j)
                {
                    maxColsContributions.Add(contrib);
                }
                else if (contrib > maxColsContributions[j])
                {
                    maxColsContributions[j] = contrib;
                }
            }
            if (i < colLabels.Length)
            {
                colsAxisContributions[colLabels[i]] = currentContrib;
                colsCoordinates[colLabels[i]] = builder.ToString();
                if (i < colMass.Length)
                {
                    colsMasses[colLabels[i]] = colMass[i];
                }
            }
        }

        var rowLabels = analysisResult.RowLabels ?? [];
        var rowCoordinates = analysisResult.RowCoordinates ?? [];
        var rowMass = analysisResult.RowMass ?? [];
        var rowsCoordinates = new SortedDictionary<string, string>(StringComparer.Ordinal);

        for (int i = 0; i < rowLabels.Length && i < rowCoordinates.Length; i++)
        {
            var builder = new StringBuilder();
            var currentContrib = new List<double>(capacity: rowCoordinates[i].Length);
            for (int j = 0; j < rowCoordinates[i].Length; j++)
            {
                // Rows go through the same coordinate, contribution and extreme-value steps as
                // columns.
                builder.Append('\t').Append(rowCoordinates[i][j]);

                double lambda = eigenvalues.Count > j ? Math.Max(1e-12, eigenvalues[j]) : 1e-12;
                double pf = i < rowMass.Length ? rowMass[i] : 0.0;
                double contrib = pf * 100.0 * (rowCoordinates[i][j] * rowCoordinates[i][j]) / lambda;

                currentContrib.Add(contrib);

                if (minRowsContributions.Count == j) { minRowsContributions.Add(contrib); }
                else if (contrib < minRowsContributions[j]) { minRowsContributions[j] = contrib; }

                if (maxRowsContributions.Count == j) { maxRowsContributions.Add(contrib); }
                else if (contrib > maxRowsContributions[j]) { maxRowsContributions[j] = contrib; }
            }

            rowsAxisContributions[rowLabels[i]] = currentContrib;
            rowsCoordinates[rowLabels[i]] = builder.ToString();
            if (i < rowMass.Length)
            {
                rowsMasses[rowLabels[i]] = rowMass[i];
            }
        }

        // Each line is the label followed by tab-prefixed coordinates, formatted with the current
        // culture's number format; all column lines come first, then
        // LanguageStd.TXM_FCA_ROWS_HEADER, then the row lines.
        var sb = new StringBuilder();
        foreach (var colFreq in colsCoordinates)
        {
            sb.Append(colFreq.Key).Append(colFreq.Value).Append(LanguageStd.CHAR_NEWLINE);
        }

        sb.Append(LanguageStd.TXM_FCA_ROWS_HEADER);
        foreach (var rowFreq in rowsCoordinates)
        {
            sb.Append(rowFreq.Key).Append(rowFreq.Value).Append(LanguageStd.CHAR_NEWLINE);
        }

        LoadDataFromString(sb.ToString());
    }
}
