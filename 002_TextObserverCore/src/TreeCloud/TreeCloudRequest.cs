/*
 * Carries the settings for one tree cloud run: input file and type, window and step sizes, taxa
 * count, stopwords, distance formula, colouring and export options.
 */
namespace TextObserver.Core.TreeCloud;

public sealed record TreeCloudRequest(
    string InputPath,
    TreeCloudInputType InputType = TreeCloudInputType.Text,
    int WindowSize = 10,
    int StepSize = 2,
    int NumberOfTaxa = 30,
    bool RemoveStopwords = true,
    string? Language = null,
    string? StopwordsPath = null,
    string? LocatePattern = null,
    string Formula = "Jaccard",
    string? ColorMode = "Red & blue",
    string? OutputDirectory = null,
    bool ExportPdf = false,
    bool ExportJpeg = false,
    int JpegQuality = 95,
    string? OutputBaseName = null);
