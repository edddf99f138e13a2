/*
 * Pairs a corpus with one query and forwards match dumps and KWIC requests to that corpus using
 * the stored query.
 */
namespace TextObserver.Core.Cwb;

public sealed class CwbSubcorpus
{
    public CwbCorpus Corpus { get; }
    public string Query { get; }

    internal CwbSubcorpus(CwbCorpus corpus, string query)
    {
        Corpus = corpus;
        Query = query;
    }

    public Task<CwbQueryResult> DumpAsync(
        int start = 0,
        int count = 1000,
        string pAttribute = "word",
        CancellationToken cancellationToken = default)
        => Corpus.DumpMatchesAsync(Query, start, count, pAttribute, cancellationToken);

    /// <summary>
    /// Always passes 80 as the third argument of the corpus KWIC call.
    /// </summary>
    public Task<CwbKwicResult> KwicAsync(int maxLines, CancellationToken cancellationToken = default)
        => Corpus.KwicAsync(Query, maxLines, 80, cancellationToken);
}
