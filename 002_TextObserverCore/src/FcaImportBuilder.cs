/*
 * Turns an analysis result's singular values, coordinates and masses into display data.
 * Eigenvalues are the squared singular values, and each axis gets its share of the total in
 * percent plus a running total. Rows and columns then become named points with per-axis
 * contribution percents. Build computes the eigenvalues before calling ToPoints, which divides by
 * them and also returns each side's per-axis minimum and maximum contribution.
 */
namespace TextObserver.Core
{
	public static class FcaImportBuilder
	{
		public static FcaImportResult Build(AnalysisResult result)
		{
			var eigen = result.SingularValues.Select(static v => v * v).ToArray();
			// The sum is floored at 1e-12, so an empty or all-zero spectrum gives 0% shares
			// instead of a division by zero.
			var total = Math.Max(1e-12, eigen.Sum());

			var variance = new double[eigen.Length];
			var acc = new double[eigen.Length];

			double running = 0;
			for (int i = 0; i < eigen.Length; i++)
			{
				// Example: singular values 3 and 1 give eigenvalues 9 and 1, total 10, so shares
				// are 90 and 10 and the accumulated values are 90 and 100.
				var v = eigen[i] * 100.0 / total;
				variance[i] = v;
				running += v;
				acc[i] = running;
			}

			var rows = ToPoints(result.RowLabels, result.RowCoordinates, result.RowMass, eigen, out var minRowCtr, out var maxRowCtr);
			var cols = ToPoints(result.ColumnLabels, result.ColumnCoordinates, result.ColumnMass, eigen, out var minColCtr, out var maxColCtr);

			return new FcaImportResult(
				EigenValues: eigen,
				VariancePercents: variance,
				AccumulatedVariancePercents: acc,
				Rows: rows,
				Columns: cols,
				MinRowContributions: minRowCtr,
				MaxRowContributions: maxRowCtr,
				MinColumnContributions: minColCtr,
				MaxColumnContributions: maxColCtr
			);
		}

		private static IReadOnlyList<FcaPoint> ToPoints(
			string[] labels,
			double[][] coords,
			double[] masses,
			double[] eigen,
			out double[] minCtr,
			out double[] maxCtr)
		{
			// The axis count comes from the first coordinate row; min and max start at the
			// infinities so the first value on each axis replaces them.
			var dims = coords.Length == 0 ? 0 : coords[0].Length;
			minCtr = Enumerable.Repeat(double.PositiveInfinity, dims).ToArray();
			maxCtr = Enumerable.Repeat(double.NegativeInfinity, dims).ToArray();

			var points = new List<FcaPoint>(coords.Length);

			for (int i = 0; i < coords.Length; i++)
			{
				// A missing or blank label becomes a 1-based name such as "Item 3"; a missing mass
				// counts as 0, which makes all of that point's contributions 0.
				var name = (i < labels.Length && !string.IsNullOrWhiteSpace(labels[i]))
					? labels[i]
					: $"Item {i + 1}";

				var mass = (masses is not null && i < masses.Length) ? masses[i] : 0.0;
				var c = coords[i];

				var ctr = new double[c.Length];
				for (int d = 0; d < c.Length; d++)
				{
					var eig = d < eigen.Length ? Math.Max(1e-12, eigen[d]) : 1e-12;
					// Example: mass 0.2, coordinate 0.5 and eigenvalue 0.1 give 0.2 * 100 * 0.25 /
					// 0.1 = 50.
					var value = mass * 100.0 * (c[d] * c[d]) / eig; // inertia contribution %
					ctr[d] = value;
					if (value < minCtr[d]) minCtr[d] = value;
					if (value > maxCtr[d]) maxCtr[d] = value;
				}

				points.Add(new FcaPoint(name, mass, c, ctr));
			}

			for (int d = 0; d < dims; d++)
			{
				// An axis that never got a comparable value would keep its infinite seed, so it is
				// reported as 0 instead.
				if (double.IsPositiveInfinity(minCtr[d])) minCtr[d] = 0;
				if (double.IsNegativeInfinity(maxCtr[d])) maxCtr[d] = 0;
			}

			return points;
		}
	}
}
