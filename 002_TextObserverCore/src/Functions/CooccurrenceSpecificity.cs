namespace TextObserver.Core.Functions;

/// <summary>
/// The co-occurrence "specificity" score: a hypergeometric tail probability expressed on a
/// base-10 logarithmic scale. Over a corpus of N tokens, given that a word occurs w times and a
/// span (co-occurrence window) covers c tokens, k is the observed co-occurrence of the word
/// with the span. Above the expected value the score is <c>-log10 P(X ≥ k)</c>, otherwise it is
/// <c>log10 P(X ≤ k)</c>.
/// </summary>
public static class CooccurrenceSpecificity
{
    private const double Ln10 = 2.302585092994046;

    /// <summary>
    /// Compute the specificity index.
    /// </summary>
    /// <param name="corpusSize">Total corpus tokens (N).</param>
    /// <param name="wordFrequency">Corpus frequency of the collocate (w).</param>
    /// <param name="windowSize">Number of corpus tokens within the co-occurrence window (c).</param>
    /// <param name="coFrequency">Observed co-occurrence frequency (k).</param>
    public static double Index(long corpusSize, long wordFrequency, long windowSize, long coFrequency)
    {
        var n = corpusSize;

        // An empty or negative corpus has no table to score, so it yields 0.
        if (n <= 0)
        {
            return 0;
        }

        // Clamp to a valid 2x2 table: 0 <= w, c <= N and the observed k cannot exceed
        // the smaller of the two margins.
        var w = Math.Clamp(wordFrequency, 0L, n);
        var c = Math.Clamp(windowSize, 0L, n);
        var k = Math.Clamp(coFrequency, 0L, Math.Min(w, c));

        // With a zero margin only one table is possible, and the score is 0.
        if (w == 0 || c == 0)
        {
            return 0;
        }

        // The tail is chosen relative to the smoothed expectation (w+1)(c+1)/(N+2).
        var expected = (w + 1.0) * (c + 1.0) / (n + 2.0);

        // Example: N=98, w=9, c=19 gives an expectation of 10*20/100 = 2. An observed k=3 takes
        // the upper tail and gives a positive score, while k=2 takes the lower tail and gives a
        // score of 0 or below.
        return k > expected
            ? Finite(-UpperTail(n, w, c, k) / Ln10)
            : Finite(LowerTail(n, w, c, k) / Ln10);
    }

    /// <summary>
    /// The value == 0 branch turns -0 into a plain 0, and any NaN or infinity from extreme inputs
    /// becomes 0.
    /// </summary>
    private static double Finite(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0 : value == 0 ? 0 : value;

    /// <summary>
    /// log P(X ≥ k), summed in log space relative to the k term. The loop stops once a term
    /// becomes negligible.
    /// </summary>
    private static double UpperTail(long n, long w, long c, long k)
    {
        var upperBound = Math.Min(w, c);
        var logDenominator = LogChoose(n, c);
        // Summing terms relative to the k term keeps Math.Exp from underflowing when every term is
        // tiny. The log of the leading term is added back at the end.
        var logLeading = TermLogProbability(n, w, c, k, logDenominator);
        var sum = 1.0; // relative to exp(logLeading): the k term itself

        for (var i = k + 1; i <= upperBound; i++)
        {
            var relative = Math.Exp(TermLogProbability(n, w, c, i, logDenominator) - logLeading);
            sum += relative;

            // Stopping relies on later terms being even smaller. At 1e-17 a term no longer changes
            // a sum that is at least 1 in double precision.
            if (relative < 1e-17)
            {
                break;
            }
        }

        return logLeading + Math.Log(sum);
    }

    /// <summary>
    /// log P(X ≤ k), summed in log space relative to the k term.
    /// </summary>
    private static double LowerTail(long n, long w, long c, long k)
    {
        // This is the smallest possible overlap once the non-word tokens run out. For example,
        // N=10, w=8, c=5 gives at least 5-2 = 3.
        var lowerBound = Math.Max(0L, c - (n - w));
        var logDenominator = LogChoose(n, c);
        var logLeading = TermLogProbability(n, w, c, k, logDenominator);
        var sum = 1.0; // relative to exp(logLeading): the k term itself

        for (var i = k - 1; i >= lowerBound; i--)
        {
            var relative = Math.Exp(TermLogProbability(n, w, c, i, logDenominator) - logLeading);
            sum += relative;

            if (relative < 1e-17)
            {
                break;
            }
        }

        return logLeading + Math.Log(sum);
    }

    private static double TermLogProbability(long n, long w, long c, long i, double logDenominator) =>
        LogChoose(w, i) + LogChoose(n - w, c - i) - logDenominator;

    /// <summary>log of the binomial coefficient C(n, k); -inf when out of range.</summary>
    public static double LogChoose(long n, long k)
    {
        // An out-of-range count returns negative infinity, so Math.Exp turns that impossible term
        // into 0 in the tail sums.
        if (k < 0 || k > n)
        {
            return double.NegativeInfinity;
        }

        if (k == 0 || k == n)
        {
            return 0;
        }

        return LogGamma(n + 1.0) - LogGamma(k + 1.0) - LogGamma(n - k + 1.0);
    }

    /// <summary>
    /// Lanczos approximation of log Γ(x) for x > 0.
    /// </summary>
    public static double LogGamma(double xx)
    {
        // Callers must pass xx > 0. LogChoose handles k=0 and k=n itself, so it always calls this
        // with arguments of at least 1.
        var x = xx;
        var y = xx;
        var tmp = x + 5.5;
        tmp -= (x + 0.5) * Math.Log(tmp);
        double series = 1.000000000190015;
        for (var j = 0; j < 6; j++)
        {
            series += _lanczosCoefficients[j] / ++y;
        }

        return -tmp + Math.Log(2.5066282746310007 * series / x);
    }

    private static readonly double[] _lanczosCoefficients =
    [
        76.18009172947146,
        -86.50532032941678,
        24.01409824083091,
        -1.231739572450155,
        0.001208650973866179,
        -0.000005395239384953,
    ];
}
