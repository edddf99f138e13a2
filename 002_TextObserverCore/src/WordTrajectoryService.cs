namespace TextObserver.Core;

/// <summary>
/// A form's frequency and specificity across the partitions of a vocabulary table, with, on request,
/// its strongest collocates in each partition.
/// </summary>
public sealed class WordTrajectoryService
{
    private readonly SpecificitesAnalyzer _specificites;
    private readonly ICooccurrenceService _cooccurrences;

    public WordTrajectoryService(SpecificitesAnalyzer specificites, ICooccurrenceService cooccurrences)
    {
        _specificites = specificites;
        _cooccurrences = cooccurrences;
    }

    public async Task<WordTrajectory> BuildAsync(WordTrajectoryRequest request, CancellationToken cancellationToken = default)
    {
        var analysis = await _specificites.AnalyzeAsync(request.Table, new[] { request.Form }, SpecificitesMode.Simple, cancellationToken);
        var series = analysis.Series.FirstOrDefault();
        if (series is null)
            return new WordTrajectory(request.Form, 0, Array.Empty<WordTrajectoryPoint>());

        var points = new List<WordTrajectoryPoint>();
        foreach (var row in series.Rows)
        {
            var neighbours = Array.Empty<WordTrajectoryNeighbour>() as IReadOnlyList<WordTrajectoryNeighbour>;
            if (request.NeighboursPerPart > 0 && request.CorpusPath is not null && row.Frequency > 0)
            {
                var cooc = await _cooccurrences.ComputeAsync(new CooccurrenceRequest(request.CorpusPath, request.Form,
                    request.LeftWindow, request.RightWindow, MaxResults: request.NeighboursPerPart, FilterList: request.FilterList,
                    PartitionAttribute: request.PartitionAttribute, PartFilter: row.Partition), cancellationToken);
                neighbours = cooc.Lines.OrderByDescending(l => l.Score).Take(request.NeighboursPerPart)
                    .Select(l => new WordTrajectoryNeighbour(l.Token, l.Count, l.Score)).ToList();
            }
            var perTenThousand = row.PartitionSize == 0 ? 0 : row.Frequency * 10000.0 / row.PartitionSize;
            points.Add(new WordTrajectoryPoint(row.Partition, row.PartitionSize, row.Frequency, perTenThousand,
                row.Specificity, row.RoundedSpecificity, neighbours));
        }
        return new WordTrajectory(series.Form, series.TotalFrequency, points);
    }
}
