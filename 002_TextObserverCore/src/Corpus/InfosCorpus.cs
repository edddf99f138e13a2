using TextObserver.Core.Cwb;
namespace TextObserver.Core.Corpus;

/// <summary>
/// Thin wrapper exposing size and part queries of one corpus.
/// </summary>
public sealed class InfosCorpus
{
    private readonly CwbCorpus _corpus;

    public InfosCorpus(CwbCorpus corpus)
    {
        _corpus = corpus ?? throw new ArgumentNullException(nameof(corpus));
    }

    /// <summary>
    /// Devuelve el tamaño total del corpus en tokens.
    /// </summary>
    public Task<int> GetCorpusSizeAsync()
        => _corpus.GetCorpusSizeAsync();

    /// <summary>
    /// Devuelve la lista de partes de una estructura S (p.ej. "text" con atributo "type").
    /// </summary>
    public Task<IReadOnlyList<CwbPartInfo>> GetPartsAsync(string structureName, string attributeName, CancellationToken cancellationToken = default)
        => _corpus.GetPartsAsync(structureName, attributeName, cancellationToken);
}
