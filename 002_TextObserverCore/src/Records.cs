using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace TextObserver.Core;

// ============================================================
// DTOs d'analyse
// ============================================================

/// <summary>Demande d'analyse lexicale unifiée — fichier, dossier, corpus ArbrEcr ou base SQLite, selon l'extension.</summary>
/// <param name="InputPath">Chemin d'entrée : fichier (HTML/TXT/CSV/XML/JSONL/WARC/PDF/ODT/DOCX/ODP/PPTX/EPUB/SQLite), dossier ou corpus ArbrEcr.</param>
/// <param name="MaxTerms">Nombre maximal de termes conservés (défaut 2000).</param>
/// <param name="MinFrequency">Seuil de fréquence minimale (défaut 5).</param>
public sealed record AnalysisRequest(
    string InputPath,
    int MaxTerms = 2000,
    int MinFrequency = 5)
{
    public AnalysisRequest() : this(string.Empty) { }

    /// <summary>The full index request of <see cref="AnalysisService.Analyze"/> (fields of <see cref="LegacyWorkflowService.BuildIndex"/>, then the row/column filters).</summary>
    public AnalysisRequest(string inputPath, int minFrequency, int maxTerms, VocabularySortMode sortMode, bool reverseSort, string? corpusId,
        string pAttribute, string? partitionStructure, string? partitionAttribute, IReadOnlyList<string>? partitionValuesToKeep,
        bool partitionExcludeValues, IEnumerable<string>? rowsSelection, IEnumerable<string>? columnsToRemove, bool includePunctuation)
        : this(inputPath, maxTerms, minFrequency)
    {
        SortMode = sortMode; ReverseSort = reverseSort; CorpusId = corpusId; PAttribute = pAttribute;
        PartitionStructure = partitionStructure; PartitionAttribute = partitionAttribute; PartitionValuesToKeep = partitionValuesToKeep;
        PartitionExcludeValues = partitionExcludeValues; RowsSelection = rowsSelection; ColumnsToRemove = columnsToRemove;
        IncludePunctuation = includePunctuation;
    }

    [JsonIgnore] public VocabularySortMode SortMode { get; }
    [JsonIgnore] public bool ReverseSort { get; }
    [JsonIgnore] public string? CorpusId { get; }
    [JsonIgnore] public string PAttribute { get; } = "word";
    [JsonIgnore] public string? PartitionStructure { get; }
    [JsonIgnore] public string? PartitionAttribute { get; }
    [JsonIgnore] public IReadOnlyList<string>? PartitionValuesToKeep { get; }
    [JsonIgnore] public bool PartitionExcludeValues { get; }
    [JsonIgnore] public IEnumerable<string>? RowsSelection { get; }
    [JsonIgnore] public IEnumerable<string>? ColumnsToRemove { get; }
    [JsonIgnore] public bool IncludePunctuation { get; }
}

/// <summary>Demande d'analyse agrégée sur plusieurs fichiers distincts ou plusieurs corpus ArbrEcr.</summary>
/// <param name="InputPaths">Chemins destinés à être traités et agrégés.</param>
/// <param name="MaxTerms">Nombre maximal de termes conservés (défaut 2000).</param>
/// <param name="MinFrequency">Seuil de fréquence minimale (défaut 5).</param>
public sealed record MultiAnalysisRequest(
    string[] InputPaths,
    int MaxTerms = 2000,
    int MinFrequency = 5);

/// <summary>Demande de calcul de spécificités de formes.</summary>
/// <param name="InputPath">Chemin d'entrée.</param>
public sealed record SpecificitesRequest(string InputPath);

/// <summary>Représente les valeurs de scores de spécificité et comptes de fréquences.</summary>
public sealed record SpecificitesResult(
    string[] TypeNames,
    int[] FormFrequencies,
    double[][] SpecificitesIndex);

// ============================================================
// DTO Statistique
// ============================================================

/// <summary>Paramètres du test hypergéométrique.</summary>
/// <param name="Q">Valeur observée.</param>
/// <param name="M">Succès dans la population.</param>
/// <param name="N">Échecs dans la population.</param>
/// <param name="K">Taille de l'échantillon.</param>
public sealed record DhyperRequest(
    double Q,
    double M,
    double N,
    double K);

/// <summary>Probabilité hypergéométrique résultante.</summary>
/// <param name="Value">Valeur calculée.</param>
public sealed record DhyperResult(double Value);

/// <summary>Paramètres de la probabilité binomiale pour vecteurs.</summary>
/// <param name="Inf">Borne inférieure.</param>
/// <param name="S">Borne supérieure.</param>
/// <param name="Ings">Tableau des compteurs pour chaque forme.</param>
/// <param name="Cfs">Tableau des fréquences de chaque forme dans le corpus.</param>
public sealed record ProbaBinomVectorRequest(
    long Inf,
    long S,
    long[] Ings,
    long[] Cfs);

/// <summary>Résultats de probabilités binomiales pour vecteurs de formes.</summary>
/// <param name="Values">Valeurs calculées.</param>
public sealed record ProbaBinomVectorResult(double[] Values);
