namespace TextObserver.Core;

/// <summary>
/// One observation in a <see cref="WordTrajectory"/>: the form's
/// frequency in a single slice of the corpus, together with that
/// frequency's specificity score.
/// </summary>
/// <param name="Part">This slice's value of the partition attribute.</param>
/// <param name="PartSize">
/// The token count of this slice: how much text stands behind it.
/// </param>
/// <param name="Frequency">
/// How often the form occurs in this slice. May be zero, so a form
/// may be absent from some of the slices.
/// </param>
/// <param name="PerTenThousand">
/// <paramref name="Frequency"/> per ten thousand tokens of the
/// slice.
/// </param>
/// <param name="Specificity">
/// How far, and in which direction, this slice sits from the corpus
/// norm.
/// </param>
/// <param name="RoundedSpecificity">
/// <paramref name="Specificity"/> rounded for display.
/// </param>
/// <param name="Neighbours">
/// The strongest collocates of the form in this slice.
/// </param>
public sealed record WordTrajectoryPoint(
    string Part,
    int PartSize,
    int Frequency,
    double PerTenThousand,
    double Specificity,
    int RoundedSpecificity,
    IReadOnlyList<WordTrajectoryNeighbour> Neighbours);

/// <summary>
/// One statistical collocate of a trajectory point's form within
/// that point's slice.
/// </summary>
/// <param name="Token">The collocate's surface form.</param>
/// <param name="Count">
/// How often it occurs near the observed form, in this slice.
/// </param>
/// <param name="Score">
/// The association score between the collocate and the observed
/// form in this slice.
/// </param>
public sealed record WordTrajectoryNeighbour(
    string Token,
    int Count,
    double Score);

/// <summary>
/// A form's trajectory: its frequency and specificity in every
/// slice of the corpus.
/// </summary>
/// <param name="Form">The tracked form.</param>
/// <param name="TotalFrequency">
/// The form's frequency across all slices together.
/// </param>
/// <param name="Points">
/// One point per slice, in the order the slices are supplied.
/// </param>
public sealed record WordTrajectory(
    string Form,
    int TotalFrequency,
    IReadOnlyList<WordTrajectoryPoint> Points)
{
    /// <summary>
    /// Whether there is at least one point.
    /// </summary>
    public bool HasData => Points.Count > 0;

    /// <summary>
    /// The slice in which the form is most specific to that slice,
    /// or null when there are no points. Where the form peaks.
    /// </summary>
    public WordTrajectoryPoint Peak =>
        Points.Count == 0
            ? null
            : Points.Aggregate((best, next)
                => next.Specificity > best.Specificity ? next : best);

    /// <summary>
    /// The slice in which the form is least specific to that slice,
    /// or null when there are no points. Where the form falls away.
    /// </summary>
    public WordTrajectoryPoint Trough =>
        Points.Count == 0
            ? null
            : Points.Aggregate((best, next)
                => next.Specificity < best.Specificity ? next : best);

    /// <summary>
    /// The slices in which the form does not occur at all, in order.
    /// Empty whenever the form occurs at least once everywhere.
    /// </summary>
    public IReadOnlyList<string> AbsentFrom =>
        Points.Where(point => point.Frequency == 0)
              .Select(point => point.Part)
              .ToList();
}

/// <summary>
/// The settings for computing a <see cref="WordTrajectory"/>.
/// </summary>
/// <param name="Table">
/// The vocabulary table to read slices from.
/// </param>
/// <param name="Form">
/// The word, as it appears in the corpus.
/// </param>
/// <param name="CorpusPath">
/// Where the corpus lives. Ignored when null.
/// </param>
/// <param name="NeighboursPerPart">
/// How many collocates to compute for each trajectory point. The
/// default 0 yields none.
/// </param>
/// <param name="LeftWindow">Left collocation window in tokens.</param>
/// <param name="RightWindow">Right collocation window in tokens.</param>
/// <param name="PartitionAttribute">
/// The attribute whose slices the corpus is divided into. Ignored
/// when null.
/// </param>
/// <param name="FilterList">
/// The list used to filter collocates. Ignored when null.
/// </param>
public sealed record WordTrajectoryRequest(
    VocabularyTable Table,
    string Form,
    string CorpusPath = null,
    int NeighboursPerPart = 0,
    int LeftWindow = 5,
    int RightWindow = 5,
    string PartitionAttribute = null,
    CooccurrenceFilterList FilterList = null);
