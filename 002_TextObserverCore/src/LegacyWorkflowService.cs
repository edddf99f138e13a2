/*
 * Builds a lexical index (a VocabularyTable) from a corpus file, a tab file or a CWB corpus, then
 * runs one shared chain of clean-up steps. A file input in Tab format is loaded directly. Any
 * other file format is first converted by MaterializeAsTem into a temporary tab file, which is
 * loaded and then deleted. A CWB source is chosen by a non-blank corpusId or by a path with the
 * virtual prefix, and CwbVocabularyService then builds either one global table or one table split
 * into partitions. ApplySelectionAndColumnFilters applies its changes to the table returned by
 * CloneTable, not to the table passed in.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Xml;
using System.Xml.XPath;
using SkiaSharp;
using Svg.Skia;
using TextObserver.Core.Cwb;

namespace TextObserver.Core;

public sealed class LegacyWorkflowService
{
    // Materializa o corpus como TAB; se `partitionAttribute` for fornecido, injeta essa partição na tabela gerada.
    private static string MaterializeAsTem(string absolutePath, CorpusFormat format, string? partitionAttribute, string pAttribute = "word")
    {
        // The returned path is the temporary name with the canonical extension, and the caller
        // must delete it.
        var tempTem = Path.ChangeExtension(Path.GetTempFileName(), EtxtFileInfo.CanonicalExtension);
        var service = new CorpusImportService();
        var request = new TxtCorpusImportRequest(
            absolutePath,
            tempTem,
            true,
            partitionAttribute,
            pAttribute);
        // Any format without its own case, including plain text, falls through to the TXT
        // importer. GetAwaiter().GetResult() blocks until the import finishes and rethrows its
        // exception without wrapping it.
        switch (format)
        {
            case CorpusFormat.Xml:
                service.ImportXmlAsVocabularyTabAsync(request).GetAwaiter().GetResult();
                break;
            case CorpusFormat.Alceste:
                service.ImportAlcesteAsVocabularyTabAsync(request).GetAwaiter().GetResult();
                break;
            case CorpusFormat.Lexico:
                service.ImportLexicoAsVocabularyTabAsync(request).GetAwaiter().GetResult();
                break;
            default:
                service.ImportTxtAsVocabularyTabAsync(request).GetAwaiter().GetResult();
                break;
        }
        return tempTem;
    }

    /// <summary>
    /// Constrói (ou reconstrói) o índice lexical a partir de um corpus ou tabela.
    /// </summary>
    /// <param name="pAttribute">Atributo posicional do token no CWB (padrão: "word"). Ignorado para TEX/TEM/TAB.</param>
    /// <param name="partitionStructure">Estrutura CWB para particionar (ex: "p", "s"). Se ambos for preenchido junto com partitionAttribute, ativa particionamento estrutural.</param>
    /// <param name="partitionAttribute">Atributo da estrutura CWB que categoriza (ex: "n" em p_n, "id" em s_id).</param>
    /// <param name="partitionValuesToKeep">Se informado, só incluir nos colunas de partição com esses valores.</param>
    /// <param name="partitionExcludeValues">Se true, mantém todas as partições EXCETO as informadas; se false, mantém SÓ as informadas.</param>
    /// <param name="excludePunctuation">Se true, remove as linhas de pontuação do índice.</param>
    public VocabularyTable BuildIndex(
        string inputPath,
        int minFrequency,
        int maxTerms,
        VocabularySortMode sortMode,
        bool reverseSort,
        string? corpusId = null,
        string pAttribute = "word",
        string? partitionStructure = null,
        string? partitionAttribute = null,
        IReadOnlyList<string>? partitionValuesToKeep = null,
        bool partitionExcludeValues = false,
        bool excludePunctuation = true)
    {
        // The source counts as CWB when corpusId is non-blank or when the path starts with the
        // virtual prefix, compared case-insensitively. A null path yields false here through the
        // null check.
        var isCwbSource = !string.IsNullOrWhiteSpace(corpusId)
                          || (inputPath?.StartsWith(CwbCorpusEntry.VirtualPrefix, StringComparison.OrdinalIgnoreCase) ?? false);

        // A null or blank path is accepted only when a corpusId is given.
        if (!isCwbSource && string.IsNullOrWhiteSpace(inputPath))
        {
            throw new ArgumentException("Selecione o corpus-fonte do índice lexical.", nameof(inputPath));
        }

        VocabularyTable table;

        if (!isCwbSource)
        {
            var detectedFormat = CorpusFormatDetector.Detect(inputPath);

            if (detectedFormat == CorpusFormat.Tab)
            {
                table = VocabularyTable.LoadFromTabFile(inputPath);

                // Se pediu partição e a tabela em cache não possui esse atributo, regenera do corpus original
                // para evitar que o cache antigo seja reaproveitado sem a partição explícita.
                if (!string.IsNullOrWhiteSpace(partitionAttribute)
                    && !string.Equals(table.StructuralUnitPropertyName, partitionAttribute, StringComparison.OrdinalIgnoreCase))
                {
                    // The table is regenerated only when a source corpus resolves and is not the
                    // tab file itself. Otherwise the cached table is kept even though it lacks the
                    // requested partition.
                    var source = CorpusTextSource.Resolve(inputPath, null, null);
                    if (source is not null && !string.Equals(source, inputPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var regenerated = MaterializeAsTem(source, CorpusFormatDetector.Detect(source), partitionAttribute, pAttribute);
                        try
                        {
                            var regeneratedTable = VocabularyTable.LoadFromTabFile(regenerated);
                            // If the regenerated table has no columns, the cached table is kept.
                            if (regeneratedTable.ColumnNames.Count > 0)
                            {
                                table = regeneratedTable;
                            }
                        }
                        finally
                        {
                            // The temporary file is deleted even if loading failed. A failed
                            // delete is swallowed so that it cannot hide the load result or the
                            // load error.
                            try { File.Delete(regenerated); } catch { /* ignorado */ }
                        }
                    }
                }
            }
            else
            {
                var tempTem = MaterializeAsTem(inputPath, detectedFormat, partitionAttribute, pAttribute);
                try
                {
                    table = VocabularyTable.LoadFromTabFile(tempTem);
                }
                finally
                {
                    try { File.Delete(tempTem); } catch { /* ignorado */ }
                }
            }
        }

        else
        {
            // Without a corpusId, the id is the rest of inputPath after the virtual prefix, with
            // whitespace trimmed.
            var normalizedCorpusId = string.IsNullOrWhiteSpace(corpusId)
                ? inputPath![CwbCorpusEntry.VirtualPrefix.Length..].Trim()
                : corpusId.Trim();
            var installation = CwbInstallation.Resolve();
            var manager = new CwbCorpusManager(installation);
            var cwbCorpus = manager.OpenCorpus(normalizedCorpusId);
            var lexiconService = new CwbLexiconService();
            var structureService = new CwbStructureService();
            var vocabularyService = new CwbVocabularyService(lexiconService, structureService);

            // Se o usuário informou partição dinamicamente, usa BuildPartitionVocabularyTable
            if (!string.IsNullOrWhiteSpace(partitionStructure) && !string.IsNullOrWhiteSpace(partitionAttribute))
            {
                // Frequency bounds of 1 and int.MaxValue keep every term here. The real frequency
                // filter runs later, after punctuation removal and sorting.
                table = vocabularyService.BuildPartitionVocabularyTable(
                    cwbCorpus.Entry,
                    installation.WorkingDirectory,
                    pAttribute,
                    partitionStructure.Trim(),
                    partitionAttribute.Trim(),
                    1,
                    int.MaxValue,
                    null);

                // Se há filtros de seleção/exclusão de partições, aplicar ANTES de retornar
                if (partitionValuesToKeep is not null && partitionValuesToKeep.Count > 0)
                {
                    // Blank values are dropped and the rest are trimmed and matched
                    // case-insensitively. Value filters exist only on this CWB partition route.
                    var valueSet = new HashSet<string>(
                        partitionValuesToKeep
                            .Where(value => !string.IsNullOrWhiteSpace(value))
                            .Select(value => value.Trim()),
                        StringComparer.OrdinalIgnoreCase);

                    // If every value given was blank, no columns are removed.
                    if (valueSet.Count > 0)
                    {
                        // For columns A, B and C with the value "b", exclude mode removes only B,
                        // and keep mode removes A and C.
                        var columnsToRemove = partitionExcludeValues
                            ? table.ColumnNames.Where(col => valueSet.Contains(col)).ToList()
                            : table.ColumnNames.Where(col => !valueSet.Contains(col)).ToList();
                        table.RemoveColumns(columnsToRemove);
                    }
                }
            }
            else
            {
                // Caso padrão: um único índice do corpus inteiro
                table = vocabularyService.BuildGlobalVocabularyTable(
                    cwbCorpus.Entry,
                    installation.WorkingDirectory,
                    pAttribute,
                    fmin: 1,
                    fmax: int.MaxValue);
            }
        }

        // Punctuation rows are removed before sorting and filtering, so they never count toward
        // maxTerms.
        if (excludePunctuation)
        {
            table.RemovePunctuationRows();
        }

        // Frequência filtra APÓS partição e seleção
        table.SortLines(sortMode, reverseSort);
        // A minFrequency of 0 or less is raised to 1, so zero-frequency rows are always filtered
        // out.
        table.ApplyFrequencyFilter(Math.Max(1, minFrequency), int.MaxValue);
        table.CutTopRowsByFrequency(maxTerms);
        // Earlier removals can leave columns or rows with zero counts, so zero-frequency columns
        // are removed and zero-frequency rows unselected last.
        table.RemoveZeroFrequencyColumns();
        table.UnselectZeroFrequencyRows();
        return table;
    }

    /// <summary>
    /// This overload skips punctuation removal and always sorts by total frequency, passing true,
    /// before it filters.
    /// </summary>
    public VocabularyTable BuildIndexFromTab(string inputPath, int minFrequency, int maxTerms)
    {
        var table = VocabularyTable.LoadFromTabFile(inputPath);
        table.SortByTotalFrequency(true);
        table.ApplyFrequencyFilter(Math.Max(1, minFrequency), int.MaxValue);
        table.CutTopRowsByFrequency(maxTerms);
        table.RemoveZeroFrequencyColumns();
        table.UnselectZeroFrequencyRows();
        return table;
    }

    /// <summary>
    /// This is the same chain as the other overload, but with the caller's sort mode and direction.
    /// </summary>
    public VocabularyTable BuildIndexFromTab(string inputPath, int minFrequency, int maxTerms, VocabularySortMode sortMode, bool reverseSort)
    {
        var table = VocabularyTable.LoadFromTabFile(inputPath);
        table.SortLines(sortMode, reverseSort);
        table.ApplyFrequencyFilter(Math.Max(1, minFrequency), int.MaxValue);
        table.CutTopRowsByFrequency(maxTerms);
        table.RemoveZeroFrequencyColumns();
        table.UnselectZeroFrequencyRows();
        return table;
    }

    /// <summary>
    /// The path is returned unchanged, so the call can be used inline.
    /// </summary>
    public string ExportIndex(VocabularyTable table, string outputPath)
    {
        table.ExportToTabFile(outputPath);
        return outputPath;
    }

    public VocabularyTable ApplySelectionAndColumnFilters(
        VocabularyTable table,
        IEnumerable<string>? rowsToSelect,
        IEnumerable<string>? columnsToRemove)
    {
        // Every later change goes to the clone.
        var clone = table.CloneTable();

        // A null argument skips that step, while an empty sequence is passed on to the table.
        if (rowsToSelect is not null)
        {
            clone.SetSelectedLines(rowsToSelect);
        }

        if (columnsToRemove is not null)
        {
            clone.RemoveColumns(columnsToRemove);
        }

        // Removing columns can leave rows with zero totals, so the same zero clean-up as in
        // BuildIndex runs again.
        clone.RemoveZeroFrequencyColumns();
        clone.UnselectZeroFrequencyRows();
        return clone;
    }
}
