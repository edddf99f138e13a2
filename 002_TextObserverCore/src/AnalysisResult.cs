/*
 * Record carrying singular values, labeled row and column coordinates, and optional row and column
 * statistics; the parameterless constructor gives empty arrays and leaves the optional ones null.
 */
namespace TextObserver.Core;

public sealed record AnalysisResult(
	double[] SingularValues,
	double[][] RowCoordinates,
	double[][] ColumnCoordinates,
	string[] RowLabels,
	string[] ColumnLabels,
	double[]? RowMass = null,
	double[]? RowDistance = null,
	double[]? RowInertia = null,
	double[]? ColumnMass = null,
	double[]? ColumnDistance = null,
	double[]? ColumnInertia = null,
	double[]? RowTotals = null,
	double[]? ColumnTotals = null
)
{
	public AnalysisResult() : this([], [], [], [], []) { }
}
