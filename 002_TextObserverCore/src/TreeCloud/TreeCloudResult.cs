/*
 * Holds the output file paths of one run and its taxa.
 */
using System.Collections.Generic;

namespace TextObserver.Core.TreeCloud;

public sealed record TreeCloudResult(
    string SvgPath,
    string NewickPath,
    IReadOnlyList<string> Taxa,
    string? PdfPath = null,
    string? JpegPath = null);
