using System;
using System.Collections.Generic;
using System.Linq;

namespace TextObserver.Core;

/// <summary>
/// Alignment between two analyses with matching row and column labels. Because analyses are
/// computed independently, their axes may come out flipped or rotated. This module recovers
/// axis flips and one rotation in the xy plane that carry one cloud onto the other, using the
/// points whose labels occur in both analyses.
/// </summary>
public static class CloudAlignment
{
    /// <summary>
    /// The transform that carries the other cloud's coordinates into the reference cloud's frame,
    /// reduced to plain actions so it is readable. Applied in order:
    /// <c>x = (-1)^FlipX * x; y = (-1)^FlipY * y; z = (-1)^FlipZ * z;
    /// [x, y] = R(<see cref="RotationDegrees"/>) [x, y]</c>.
    /// </summary>
    public sealed record Adjustment(bool FlipX, bool FlipY, bool FlipZ, double RotationDegrees, int CommonPoints)
    {
        /// <summary>
        /// Returned when no labels are shared, so CommonPoints is 0.
        /// </summary>
        public static readonly Adjustment Identity = new(false, false, false, 0, 0);

        /// <summary>
        /// A tolerance on the angle keeps tiny rounding leftovers from counting as a rotation.
        /// </summary>
        public bool IsIdentity => !FlipX && !FlipY && !FlipZ && Math.Abs(RotationDegrees) < 1e-9;
    }

    /// <summary>
    /// Deep copy of an analysis. The record stores its coordinate arrays by reference, so a
    /// transform applied to a copying record would silently edit the original as well.
    /// </summary>
    public static AnalysisResult Copy(AnalysisResult r)
    {
        // The with expression copies the other members by reference, so label arrays stay shared
        // with the original.
        return r with
        {
            RowCoordinates = r.RowCoordinates.Select(c => (double[])c.Clone()).ToArray(),
            ColumnCoordinates = r.ColumnCoordinates.Select(c => (double[])c.Clone()).ToArray(),
        };
    }

    /// <summary>
    /// Whether two analyses share an identical cloud — same labels and the same coordinates —
    /// so alignment truthfully reports they were "already aligned". A file analysed twice yields
    /// two independent but deterministic computations that compare equal here. Coordinates may
    /// differ by no more than 1e-12.
    /// </summary>
    public static bool SameCloud(AnalysisResult a, AnalysisResult b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }
        // Labels are compared in order, so the same labels in another order count as different
        // clouds.
        return a.RowLabels.SequenceEqual(b.RowLabels)
            && a.ColumnLabels.SequenceEqual(b.ColumnLabels)
            && SameCoordinates(a.RowCoordinates, b.RowCoordinates)
            && SameCoordinates(a.ColumnCoordinates, b.ColumnCoordinates);
    }

    /// <summary>
    /// The transform that carries <paramref name="other"/> onto <paramref name="reference"/>,
    /// expressed as sign choices and one rotation. With and without negating the other cloud's
    /// x axis, the summed cross and dot products of the paired points in the xy plane are
    /// computed; the variant with the longer sum wins and gives the rotation angle. An angle
    /// beyond ±90° is brought back into range by expressing the half-turn as flips of x and y.
    /// The z axis is flipped when at least half of the paired points that are non-zero there lie
    /// on opposite sides of zero.
    /// </summary>
    public static Adjustment Measure(AnalysisResult reference, AnalysisResult other, int xIdx, int yIdx, int zIdx)
    {
        // Row and column points are pooled into one set of pairs.
        var pairs = CommonCoordinates(reference, other);
        if (pairs.Count == 0)
        {
            return Adjustment.Identity;
        }

        // True when at least half of the pairs that are non-zero on zIdx have opposite signs.
        bool flipZ = IsReversed(pairs, zIdx);

        bool bestFlipX = false;
        double bestLength = -1;
        double bestCross = 0, bestDot = 0;

        // Two candidates: the other cloud as is, and with its x negated.
        foreach (bool flipX in new[] { false, true })
        {
            double cross = 0, dot = 0;

            foreach ((var rv, var ov) in pairs)
            {
                double rx = At(rv, xIdx), ry = At(rv, yIdx);
                // Only x is negated for the second candidate; y and z are left alone.
                double ox = At(ov, xIdx) * (flipX ? -1 : 1), oy = At(ov, yIdx);

                // Cross and dot sums of the other cloud against the reference in the xy plane
                cross += ox * ry - oy * rx;
                // atan2 of these sums gives the rotation that best turns other onto reference.
                // Example: reference (0,1), other (1,0): cross = 1, dot = 0, angle 90°, and
                // R(90°)(1,0) = (0,1).
                dot += ox * rx + oy * ry;
            }

            double len = Math.Sqrt(cross * cross + dot * dot);
            // The candidate must be longer by more than 1e-12, so a tie keeps the unnegated
            // candidate.
            if (len > bestLength + 1e-12)
            {
                bestFlipX = flipX;
                bestLength = len;
                bestCross = cross;
                bestDot = dot;
            }
        }

        // With no usable signal, for example all points at the origin, the angle is 0.
        double angle = bestLength > 0 ? Math.Atan2(bestCross, bestDot) * 180.0 / Math.PI : 0.0;

        // A half-turn equals negating both x and y: keep the angle within ±90°
        // and carry the remaining half-turn as flips.
        bool flipY = false;
        // Example: 150° becomes -30°. The dropped half-turn is carried by toggling the x negation
        // and setting the second flag.
        if (Math.Abs(angle) > 90.0)
        {
            angle += angle > 0 ? -180.0 : 180.0;
            if (bestFlipX)
            {
                bestFlipX = false;
                flipY = true;
            }
            else
            {
                bestFlipX = true;
                flipY = true;
            }
        }

        // Snaps rounding noise to an exact 0 so IsIdentity and the rotation check in Apply see
        // zero.
        if (Math.Abs(angle) < 1e-9)
        {
            angle = 0.0;
        }

        // The fields are filled in this order: the chosen x negation, the half-turn flag, then the
        // z vote.
        return new Adjustment(bestFlipX, flipY, flipZ, angle, pairs.Count);
    }

    /// <summary>
    /// Applies <paramref name="adj"/> to <paramref name="other"/>'s coordinates. Per point:
    /// <c>x := (-1)^FlipX * x</c>, <c>y := (-1)^FlipY * y</c>, <c>z := (-1)^FlipZ * z</c>,
    /// then <c>[x, y] := R(RotationDegrees) [x, y]</c>.
    /// </summary>
    public static AnalysisResult Apply(AnalysisResult other, Adjustment adj, int xIdx, int yIdx, int zIdx)
    {
        // Even with no change a copy is returned, so callers can edit the result without touching
        // other.
        if (adj.IsIdentity)
        {
            return Copy(other);
        }

        double rad = adj.RotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);

        double[] Transform(double[] c)
        {
            var o = (double[])c.Clone();
            // An index past a point's length leaves that axis unchanged instead of throwing.
            if (adj.FlipX && xIdx < o.Length) o[xIdx] = -o[xIdx];
            if (adj.FlipY && yIdx < o.Length) o[yIdx] = -o[yIdx];
            if (adj.FlipZ && zIdx < o.Length) o[zIdx] = -o[zIdx];

            // The rotation runs after the flips, and the order matters because flips and rotations
            // do not commute.
            if (adj.RotationDegrees != 0 && xIdx < o.Length && yIdx < o.Length)
            {
                double x = o[xIdx], y = o[yIdx];
                o[xIdx] = x * cos - y * sin;
                o[yIdx] = x * sin + y * cos;
            }
            return o;
        }

        return other with
        {
            RowCoordinates = other.RowCoordinates.Select(Transform).ToArray(),
            ColumnCoordinates = other.ColumnCoordinates.Select(Transform).ToArray(),
        };
    }

    /// <summary>
    /// Copy of an analysis with one dimension axis mirrored (negated). Used to manually correct
    /// PCA axis sign flips between independently computed analyses.
    /// </summary>
    public static AnalysisResult MirrorDimension(AnalysisResult r, int dimIdx)
    {
        // An index past a point's length leaves that point unchanged.
        double[] Flip(double[] c)
        {
            var o = (double[])c.Clone();
            if (dimIdx < o.Length) o[dimIdx] = -o[dimIdx];
            return o;
        }

        return r with
        {
            RowCoordinates = r.RowCoordinates.Select(Flip).ToArray(),
            ColumnCoordinates = r.ColumnCoordinates.Select(Flip).ToArray(),
        };
    }

    /// <summary>
    /// Convenience: returns a transformed copy of <paramref name="other"/> aligned onto
    /// <paramref name="reference"/>, together with the adjustment that was applied.
    /// </summary>
    public static AnalysisResult Align(AnalysisResult reference, AnalysisResult other, int xIdx, int yIdx, int zIdx, out Adjustment adjustment)
    {
        adjustment = Measure(reference, other, xIdx, yIdx, zIdx);
        // Measure and Apply get the same indices, so the measured angle is applied in the same
        // plane.
        return Apply(other, adjustment, xIdx, yIdx, zIdx);
    }

    private static List<(double[] Reference, double[] Other)> CommonCoordinates(AnalysisResult reference, AnalysisResult other)
    {
        var pairs = new List<(double[] Reference, double[] Other)>();
        // Rows match only rows and columns only columns, even when a label appears in both.
        AppendPairs(reference.RowLabels, reference.RowCoordinates, other.RowLabels, other.RowCoordinates, pairs);
        AppendPairs(reference.ColumnLabels, reference.ColumnCoordinates, other.ColumnLabels, other.ColumnCoordinates, pairs);
        return pairs;
    }

    private static void AppendPairs(string[] referenceLabels, double[][] referenceCoords, string[] otherLabels, double[][] otherCoords, List<(double[], double[])> into)
    {
        // This map is built from other's labels and coordinates. On a duplicate label the first
        // one wins, empty labels are skipped, and arrays of unequal length are cut to the shorter.
        var otherByLabel = new Dictionary<string, double[]>(StringComparer.Ordinal);
        for (int i = 0; i < otherLabels.Length && i < otherCoords.Length; i++)
        {
            if (!string.IsNullOrEmpty(otherLabels[i]))
            {
                otherByLabel.TryAdd(otherLabels[i], otherCoords[i]);
            }
        }

        for (int i = 0; i < referenceLabels.Length && i < referenceCoords.Length; i++)
        {
            if (!string.IsNullOrEmpty(referenceLabels[i]) && otherByLabel.TryGetValue(referenceLabels[i], out var o))
            {
                into.Add((referenceCoords[i], o));
            }
        }
    }

    /// <summary>
    /// Whether a dimension is reversed between the analyses: among the paired points that are
    /// non-zero in both, at least half lie on opposite sides of zero.
    /// </summary>
    private static bool IsReversed(List<(double[] A, double[] B)> pairs, int axis)
    {
        int scored = 0;
        int opposed = 0;
        foreach ((var rv, var ov) in pairs)
        {
            double a = At(rv, axis);
            double b = At(ov, axis);
            // Zero has no sign, so such pairs neither vote for nor against a reversal.
            if (a == 0.0 || b == 0.0)
            {
                continue;
            }
            scored++;
            if (Math.Sign(a) != Math.Sign(b))
            {
                opposed++;
            }
        }
        // A tie counts as reversed. Example: 2 opposed of 4 scored gives true; no scored pairs
        // gives false.
        return scored > 0 && opposed * 2 >= scored;
    }

    /// <summary>
    /// An axis missing from a point reads as 0 and so is skipped by IsReversed.
    /// </summary>
    private static double At(double[] coords, int axis) => axis < coords.Length ? coords[axis] : 0.0;

    internal static bool SameCoordinates(double[][] a, double[][] b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i].Length != b[i].Length)
            {
                return false;
            }
            for (int j = 0; j < a[i].Length; j++)
            {
                // The tolerance is absolute, not relative to the size of the values.
                if (Math.Abs(a[i][j] - b[i][j]) > 1e-12)
                {
                    return false;
                }
            }
        }
        return true;
    }
}
