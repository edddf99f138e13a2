using System.Globalization;
using TextObserver.Langs;

namespace TextObserver.Core.Importing;

/// <summary>
/// Base of the table and analysis importers: keeps the encoding name and the correspondence
/// analysis figures that the importers fill.
/// </summary>
public abstract class Importer
{
    protected string encoding;

    protected List<double> eigenvalues = [];
    protected List<double> variancePercents = [];
    protected List<double> accumulatedVariancePercents = [];
    protected List<double> minColsContributions = [];
    protected List<double> maxColsContributions = [];
    protected List<double> minRowsContributions = [];
    protected List<double> maxRowsContributions = [];
    protected Dictionary<string, double> rowsMasses = new(50);
    protected Dictionary<string, double> colsMasses = new(50);
    protected Dictionary<string, List<double>> rowsAxisContributions = [];
    protected Dictionary<string, List<double>> colsAxisContributions = [];
    protected Dictionary<string, double[]> colsCoordinates = [];
    protected Dictionary<string, double[]> rowsCoordinates = [];

    protected Importer()
        : this(encoding: System.Text.Encoding.UTF8.WebName) { }

    protected Importer(string encoding)
    {
        this.encoding = encoding;
    }

    public abstract bool LoadDataFromFile(string path);

    /// <summary>
    /// Reads the analysis text layout: one <c>label\tcoord…</c> line per column, the rows header,
    /// then one such line per row.
    /// </summary>
    protected void LoadDataFromString(string content)
    {
        colsCoordinates = [];
        rowsCoordinates = [];
        var target = colsCoordinates;
        var header = LanguageStd.TXM_FCA_ROWS_HEADER.Trim();
        foreach (var raw in content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.Trim() == header)
            {
                target = rowsCoordinates;
                continue;
            }

            var cells = raw.Split('\t');
            if (cells.Length < 2) continue;
            var coords = new double[cells.Length - 1];
            for (int i = 1; i < cells.Length; i++)
            {
                double.TryParse(cells[i], NumberStyles.Float, CultureInfo.CurrentCulture, out coords[i - 1]);
            }
            target[cells[0]] = coords;
        }
    }
}
