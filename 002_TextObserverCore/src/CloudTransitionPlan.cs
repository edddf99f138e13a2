namespace TextObserver.Core;

/// <summary>
/// Pure, GPU-independent planning behind the cloud morph. Topics are matched by
/// inheritance (label), and each target label keeps its first occurrence.
/// </summary>
public static class CloudTransitionPlan
{
    /// <summary>Smoothstep easing for the clock.</summary>
    public static double Ease(double t)
    {
        // Clamping keeps the clock inside 0..1, so overshoot holds at the end values; the curve
        // has zero slope at both ends, e.g. 0.25 gives 0.15625.
        t = Math.Clamp(t, 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Percent variance explained per singular value (pure — no GPU).
    /// </summary>
    public static double[] VariancePercents(double[] singularValues)
    {
        // Shares use squared values, so values 3 and 4 give 9 and 16 of 25, that is 36% and 64%.
        var s2 = singularValues.Select(v => v * v).ToArray();
        // The floor stops a divide by zero when every value is zero or the array is empty; the
        // shares then come out as zeros instead of NaN.
        double total = Math.Max(1e-12, s2.Sum());
        return s2.Select(v => v * 100 / total).ToArray();
    }

    /// <summary>
    /// Pair source topics with targets by LABEL — inheritance: a label present on both
    /// sides follows one atom across the page switch.
    /// Labels seen more than once take the first occurrence. Sources without a target
    /// vanish; targets without a source materialise.
    /// </summary>
    public static Family Pair(string[] fromLabels, string[] toLabels)
    {
        // TryAdd keeps the first index per label, so a repeated target label can only be reached
        // at its first position; later duplicates always appear.
        var toIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < toLabels.Length; i++)
            if (!string.IsNullOrEmpty(toLabels[i])) toIndex.TryAdd(toLabels[i], i);

        var from = new List<int>(); var to = new List<int>(); var vanishing = new List<int>();
        var matchedTo = new HashSet<int>();
        for (int i = 0; i < fromLabels.Length; i++)
        {
            string label = fromLabels[i];
            // matchedTo.Add fails for a target already taken, so a second source with the same
            // label vanishes instead of sharing one target; empty labels never pair.
            if (!string.IsNullOrEmpty(label) && toIndex.TryGetValue(label, out int j) && matchedTo.Add(j))
            { from.Add(i); to.Add(j); }
            else vanishing.Add(i);
        }
        var appearing = new List<int>();
        // Every target not claimed by a source shows up here, including duplicate-label and
        // empty-label targets.
        for (int j = 0; j < toLabels.Length; j++) if (!matchedTo.Contains(j)) appearing.Add(j);
        return new Family(from.ToArray(), to.ToArray(), vanishing.ToArray(), appearing.ToArray());
    }

    /// <param name="StableFrom">Source topic indices whose topics persist.</param>
    /// <param name="StableTo">Target topic indices, pairwise with StableFrom (inheritance by label).</param>
    /// <param name="VanishingFrom">Sources with no target.</param>
    /// <param name="AppearingTo">Targets with no source.</param>
    public sealed record Family(int[] StableFrom, int[] StableTo,
        int[] VanishingFrom, int[] AppearingTo)
    {
        public int StableCount => StableFrom.Length;
    }
}
