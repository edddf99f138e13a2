/*
 * Records carrying the builder's output: points with label, mass, coordinates and contributions,
 * grouped with per-axis eigenvalue, variance and contribution-range arrays.
 */
namespace TextObserver.Core
{
	public sealed record FcaPoint(
		string Name,
		double Mass,
		double[] Coordinates,
		double[] AxisContributions
	);

	public sealed record FcaImportResult(
		double[] EigenValues,
		double[] VariancePercents,
		double[] AccumulatedVariancePercents,
		IReadOnlyList<FcaPoint> Rows,
		IReadOnlyList<FcaPoint> Columns,
		double[] MinRowContributions,
		double[] MaxRowContributions,
		double[] MinColumnContributions,
		double[] MaxColumnContributions
	);
}
