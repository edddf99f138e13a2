/*
 * Builds a tree cloud from a text file, a concordance or an HTML concordance, and writes it as a
 * cluster text file and an SVG, plus an optional PDF and JPEG. GenerateAsync drives a fixed
 * pipeline: tokenize the file, count tokens, keep the most frequent non-stopwords, blank the
 * others in place, count how often kept tokens occur together, and turn those counts into a
 * normalized similarity matrix. The matrix and the labelled nodes then go to the layout, cluster
 * and SVG helpers. Font size comes from each kept token's count. Colour comes from where a token
 * sits in the token stream or from its rank around a located word. Each step reads the output of
 * the step before it, so the calls must stay in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TextObserver.Core.Analysis;

namespace TextObserver.Core.TreeCloud
{
    /// <summary>
    /// Stateless service. All its helpers are static, and GenerateAsync keeps its working data in
    /// locals, so one instance can serve several calls.
    /// </summary>
    public sealed class TreeCloudService : ITreeCloudService
    {
        /// <summary>
        /// Matches a whole token made of lowercase letters (ASCII, the Latin-1 accented ranges, æ
        /// and œ), then an apostrophe, then more such letters, with at most one non-alphanumeric
        /// character at each end. For example "l'eau" and "d'accord," match. The readers test raw
        /// tokens before lowercasing them, so "L'eau" does not match.
        /// </summary>
        private static readonly Regex ContractionRegex = new Regex(
            @"^[^a-z0-9]?([a-zà-öù-ÿæœ]+)([']([a-zà-öù-ÿæœ]+))[^a-z0-9]?$",
            RegexOptions.Compiled);

        /// <summary>
        /// Eleven node font sizes, one for each index that GetFontSizeIndex can return (0 to 10).
        /// Each step is one pixel.
        /// </summary>
        private static readonly string[] SequentialFonts =
        {
            "11px 'Arial Narrow', sans-serif",
            "12px 'Arial Narrow', sans-serif",
            "13px 'Arial Narrow', sans-serif",
            "14px 'Arial Narrow', sans-serif",
            "15px 'Arial Narrow', sans-serif",
            "16px 'Arial Narrow', sans-serif",
            "17px 'Arial Narrow', sans-serif",
            "18px 'Arial Narrow', sans-serif",
            "19px 'Arial Narrow', sans-serif",
            "20px 'Arial Narrow', sans-serif",
            "21px 'Arial Narrow', sans-serif"
        };

        /// <summary>
        /// Eleven entries, used as the node's FontColor value in the plain colour modes. They are
        /// read at the same index as SequentialFonts.
        /// </summary>
        private static readonly string[] RedFonts =
        {
            "12px sans-serif",
            "16px sans-serif",
            "20px sans-serif",
            "24px sans-serif",
            "28px sans-serif",
            "32px sans-serif",
            "32px sans-serif",
            "32px sans-serif",
            "32px sans-serif",
            "32px sans-serif",
            "36px sans-serif"
        };

        /// <summary>
        /// Eleven entries, read at the same index as SequentialFonts when the colour mode is
        /// "Black".
        /// </summary>
        private static readonly string[] BlackFonts =
        {
            "12px monospace",
            "16px monospace",
            "20px monospace",
            "24px monospace",
            "28px monospace",
            "32px monospace",
            "36px monospace",
            "40px monospace",
            "44px monospace",
            "48px monospace",
            "54px monospace"
        };

        /// <summary>
        /// Maps a count onto a log scale between minimum and maximum and returns an index from 0 to
        /// 10. With minimum 1 and maximum 100, a count of 10 gives y = 1 + 9.99999 × ln10/ln100 =
        /// 5.999995, so the index is 5. A count equal to the minimum gives 1, and the maximum gives
        /// floor(10.99999) = 10. Only a count below the minimum can reach 0.
        /// </summary>
        internal static int GetFontSizeIndex(int currentValue, int minimum, int maximum)
        {
            // Every logarithm argument is raised to at least 1, and the denominator to at least
            // 1e-12. When minimum equals maximum, the numerator is 0, so y is 1 rather than a
            // division by zero.
            double y = 1 + 9.99999
                   * (Math.Log(Math.Max(1, currentValue)) - Math.Log(Math.Max(1, minimum)))
                   / Math.Max(1e-12, Math.Log(Math.Max(1, maximum)) - Math.Log(Math.Max(1, minimum)));
            // Clamping keeps the index inside the eleven-entry font arrays even for counts outside
            // the range.
            return (int)Math.Clamp(Math.Floor(y), 0, 10);
        }

        /// <summary>
        /// Runs the whole pipeline and returns the paths it wrote. The cluster text file and the
        /// SVG are always written. The PDF and JPEG are written only on request, and their paths
        /// stay null otherwise.
        /// </summary>
        public async Task<TreeCloudResult> GenerateAsync(TreeCloudRequest request, CancellationToken cancellationToken = default)
        {
            // The input path is the only required field. Every other request field has a default
            // below.
            if (string.IsNullOrWhiteSpace(request.InputPath))
            {
                throw new ArgumentException("A tree-cloud input path is required.", nameof(request));
            }

            // Relative paths are resolved against the current directory before the existence
            // check.
            var inputPath = Path.GetFullPath(request.InputPath);
            if (!File.Exists(inputPath))
            {
                throw new FileNotFoundException("The selected tree cloud input file does not exist.", inputPath);
            }

            // With no output directory given, each run writes to its own new folder. That folder
            // sits under the tree-cloud directory of the current working directory and is named by
            // a GUID in "N" form (32 hex digits with no dashes). CreateDirectory does nothing if
            // the folder already exists.
            var outputDirectory = string.IsNullOrWhiteSpace(request.OutputDirectory)
                ? Path.Combine(Directory.GetCurrentDirectory(), FileManager.TreeCloudDirectory, Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture))
                : Path.GetFullPath(request.OutputDirectory);
            Directory.CreateDirectory(outputDirectory);

            // Zero or negative settings fall back to 30 kept words, a 10-token window and a step
            // of 2. The window and step are used only for plain-text input.
            int numberOfTaxa = request.NumberOfTaxa <= 0 ? 30 : request.NumberOfTaxa;
            int windowSize = request.WindowSize <= 0 ? 10 : request.WindowSize;
            int stepSize = request.StepSize <= 0 ? 2 : request.StepSize;
            // The located word is trimmed and lowercased, so it can be compared ordinally with the
            // lowercased tokens later.
            string? locateTarget = string.IsNullOrWhiteSpace(request.LocatePattern)
                ? null
                : request.LocatePattern.Trim().ToLowerInvariant();

            // Only the HTML concordance type infers a located word from the file, and only when
            // the request gave none.
            if (locateTarget == null && request.InputType == TreeCloudInputType.UnitexHtmlConcordance)
            {
                locateTarget = await InferLocateTargetAsync(inputPath, cancellationToken);
            }

            // The input type selects the tokenizer. Each tokenizer returns lowercased tokens in
            // file order, and an unknown type throws before any output is written.
            List<string> tokens = request.InputType switch
            {
                TreeCloudInputType.Text => await ReadTextTokensAsync(inputPath, cancellationToken),
                TreeCloudInputType.Concordance => await ReadConcordanceTokensAsync(inputPath, cancellationToken),
                TreeCloudInputType.UnitexHtmlConcordance => await ReadUnitexHtmlTokensAsync(inputPath, cancellationToken),
                _ => throw new NotSupportedException("The tree-cloud input type is not supported: " + request.InputType),
            };

            // The count map feeds both the frequency buckets and, later, the per-label counts that
            // drive font size.
            var tokenMap = BuildTokenMap(tokens);
            var windowMap = BuildWindowMap(tokenMap);
            // With stopword removal off, an empty set is passed, so only the text separator is
            // filtered during reduction.
            HashSet<string> stopwords = request.RemoveStopwords
                ? await LoadStopwordsAsync(request.Language, request.StopwordsPath, cancellationToken)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // finalMap gives each kept token a dense index from 0. finalLabels and
            // stopAwareFrequency are arrays laid out by that same index.
            var (finalMap, finalLabels, stopAwareFrequency) = BuildReducedMap(windowMap, tokenMap, stopwords, numberOfTaxa, locateTarget);
            // PrepareTokens changes the tokens list in place and returns that same list, so tokens
            // and finalTokens are one object from here on.
            var finalTokens = PrepareTokens(tokens, finalMap);
            // Plain text is scored with a sliding window over the token stream. Both concordance
            // types are scored per text, between separator tokens.
            var rawMatrix = request.InputType == TreeCloudInputType.Text
                ? BuildTextTokenSwitchMatrix(finalMap, finalTokens, windowSize, stepSize)
                : BuildCooccurrenceMatrix(finalMap, finalTokens);
            // The diagonal is 0, and scores are divided by the largest value only when that value
            // exceeds 1.
            var similarityMatrix = NormalizeMatrix(ApplySimilarityFormula(rawMatrix, request.Formula));
            // Node Id equals the label's index in finalLabels. That index is also the row and
            // column of the similarity matrix.
            var nodes = BuildNodes(finalLabels);
            // The returned designation names the ranking; it is no edge colour, and nothing reads it.
            _ = ComputeNodeFonts(nodes, finalMap, stopAwareFrequency, finalTokens, request.ColorMode, similarityMatrix, locateTarget);

            // The labels are copied, so the cluster builder gets its own list.
            var cleanRenderedTokens = finalLabels.ToList();
            var matrixLines = BuildMatrixLines(similarityMatrix);
            // The layout receives the nodes after ComputeNodeFonts has set their FontSize and
            // FontColor, so those values travel with them.
            var layoutGraph = new TreeCloudGraphLayout(nodes);
            var clusterLines = layoutGraph.BuildClusterLines(matrixLines, cleanRenderedTokens);
            // The clustered-keyword count is computed but its result is discarded.
            _ = new TreeCloudClusterIdentifier().CountMeaningfulClusteredKeywords(layoutGraph.BuildNodes(), numberOfTaxa);
            // The SVG is drawn from the layout's nodes, with the colour argument fixed to "gray".
            var svg = TreeCloudSvgRenderer.RenderSvg(layoutGraph.BuildNodes(), "gray");

            // All output files share one base name, which ends in a timestamp.
            string baseName = GetOutputBaseName(request, inputPath);
            string svgPath = Path.Combine(outputDirectory, baseName + ".svg");
            string newickPath = Path.Combine(outputDirectory, baseName + ".txt");
            // The cluster lines are written with a .txt extension.
            await File.WriteAllTextAsync(newickPath, clusterLines, cancellationToken);
            // The SVG stream is closed at the end of this block. The PDF and JPEG renderers below
            // read the SVG back from disk, so they must run after it.
            await using (var stream = File.Create(svgPath))
            {
                svg.Save(stream);
            }

            string? pdfPath = null;
            string? jpgPath = null;
            // The PDF is rendered from the SVG file just saved.
            if (request.ExportPdf)
            {
                pdfPath = Path.Combine(outputDirectory, baseName + ".pdf");
                TreeCloudRenderer.RenderPdf(svgPath, pdfPath);
            }
            // The JPEG is also rendered from the saved SVG, and the request's quality is passed
            // through unchanged.
            if (request.ExportJpeg)
            {
                jpgPath = Path.Combine(outputDirectory, baseName + ".jpg");
                TreeCloudRenderer.RenderJpeg(svgPath, jpgPath, request.JpegQuality);
            }

            // finalLabels is returned as is, so the caller sees the labels in index order.
            return new TreeCloudResult(svgPath, newickPath, finalLabels, pdfPath, jpgPath);
        }

        /// <summary>
        /// Chooses a stopword source in priority order: an explicit file path, then an embedded
        /// resource for the language, then a bundled file on disk. Each source yields trimmed,
        /// non-blank lines compared case-insensitively. Every exception, including one raised by
        /// cancellation, is caught and turned into an empty set, so stopword loading never fails
        /// the run.
        /// </summary>
        private static async Task<HashSet<string>> LoadStopwordsAsync(
            string? language, string? stopwordsPath, CancellationToken cancellationToken)
        {
            try
            {
                string normalized = NormalizeLanguage(language);
                // A custom path, once given, is final. If that file is missing, the result is an
                // empty set, and the embedded and bundled lists are not tried.
                if (!string.IsNullOrWhiteSpace(stopwordsPath))
                {
                    var customPath = Path.GetFullPath(stopwordsPath);
                    return File.Exists(customPath)
                        ? new HashSet<string>((await File.ReadAllLinesAsync(customPath, cancellationToken))
                            .Where(line => !string.IsNullOrWhiteSpace(line))
                            .Select(line => line.Trim()), StringComparer.OrdinalIgnoreCase)
                        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                // A null result means no matching resource was found, so the search moves on to
                // disk. A found but empty resource is returned as an empty set.
                var embedded = await LoadEmbeddedStopwordsAsync(normalized, cancellationToken);
                if (embedded != null)
                {
                    return embedded;
                }

                // If no bundled file exists either, stopwords are simply off.
                string? bundledPath = FindBundledStopwordsPath(normalized);
                if (bundledPath == null || !File.Exists(bundledPath))
                {
                    return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                return new HashSet<string>((await File.ReadAllLinesAsync(bundledPath, cancellationToken))
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .Select(line => line.Trim()), StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Any failure while reading a source falls back to no stopwords rather than
                // aborting generation.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Turns a language name into a stopword file name. Blank input and any unlisted value map
        /// to the English file.
        /// </summary>
        private static string NormalizeLanguage(string? language)
        {
            if (string.IsNullOrWhiteSpace(language))
            {
                return "stopwords_en.txt";
            }

            string value = language.Trim();
            // Matching is exact and case-sensitive after trimming, so "german" falls through to
            // the default.
            return value switch
            {
                "EN" => "stopwords_en.txt",
                "English" => "stopwords_en.txt",
                "FR" => "stopwords_en.txt",
                "Français" => "stopwords_en.txt",
                "French" => "stopwords_en.txt",
                "Allemand" => "stopwords_de.txt",
                "German" => "stopwords_de.txt",
                "Portuguese" => "stopwords_pt.txt",
                "Portugais" => "stopwords_pt.txt",
                "Italian" => "stopwords_it.txt",
                "Italien" => "stopwords_it.txt",
                "Espagnol" => "stopwords_sp.txt",
                "Spanish" => "stopwords_sp.txt",
                "Russian" => "stopwords_ru.txt",
                "Russe" => "stopwords_ru.txt",
                _ => "stopwords_en.txt"
            };
        }

        /// <summary>
        /// Checks three roots in order: two under the current directory and one under the
        /// application base directory. It returns the first file that exists, or null if none does.
        /// </summary>
        private static string? FindBundledStopwordsPath(string fileName)
        {
            foreach (var root in new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), AppInfo.ProductCoreFolder, AppInfo.ProductSrcFolder),
                Path.Combine(Directory.GetCurrentDirectory(), "TextObserverCli", AppInfo.ProductCoreFolder, AppInfo.ProductSrcFolder),
                Path.Combine(AppContext.BaseDirectory, AppInfo.ProductCoreFolder, AppInfo.ProductSrcFolder)
            })
            {
                string path = Path.Combine(root, fileName);
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when no resource matches or its stream cannot be opened. Otherwise it
        /// returns the resource's trimmed, non-blank lines.
        /// </summary>
        private static async Task<HashSet<string>?> LoadEmbeddedStopwordsAsync(string fileName, CancellationToken cancellationToken)
        {
            var assembly = typeof(TreeCloudService).Assembly;
            // The last alternative accepts any name ending with the file name, so in effect the
            // first such resource returned by the assembly is used.
            string? resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("_" + fileName, StringComparison.OrdinalIgnoreCase)
                                        || name.EndsWith("__" + fileName, StringComparison.OrdinalIgnoreCase)
                                        || name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                return null;
            }

            await using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }

            // The file is read line by line so cancellation is checked between lines.
            using var reader = new StreamReader(stream);
            var lines = new List<string>();
            while (!reader.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line == null)
                {
                    break;
                }
                if (!string.IsNullOrWhiteSpace(line))
                {
                    lines.Add(line.Trim());
                }
            }
            return new HashSet<string>(lines, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans the "&lt;S&gt;" lines of an HTML concordance and returns the first word captured
        /// after "[&lt;e&gt;{", lowercased. It returns null when there is no such line or when
        /// reading fails.
        /// </summary>
        private static async Task<string?> InferLocateTargetAsync(string inputPath, CancellationToken cancellationToken)
        {
            try
            {
                using var stream = File.OpenRead(inputPath);
                using var reader = new StreamReader(stream, Encoding.UTF8, true);
                // Captures everything after "[<e>{" up to the first "/". For a line containing
                // "[<e>{House/…", the result is "house".
                var metadataRegex = new Regex(@"\[<e>{([^/]+)/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                while (!reader.EndOfStream)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var line = await reader.ReadLineAsync(cancellationToken);
                    if (line == null)
                    {
                        break;
                    }
                    // Only lines starting with "<S>" (after leading whitespace) are considered,
                    // the same rule the HTML tokenizer uses.
                    if (!line.TrimStart().StartsWith("<S>", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var match = metadataRegex.Match(line);
                    if (match.Success)
                    {
                        var candidate = match.Groups[1].Value;
                        if (!string.IsNullOrWhiteSpace(candidate))
                        {
                            return candidate.Trim().ToLowerInvariant();
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Reads plain text line by line and splits each line on whitespace. It drops the literal
        /// token "não" and any token matching ContractionRegex, and keeps the rest lowercased in
        /// file order.
        /// </summary>
        private static async Task<List<string>> ReadTextTokensAsync(string path, CancellationToken cancellationToken)
        {
            var tokens = new List<string>(8192);
            using var stream = File.OpenRead(path);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            while (!reader.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line == null)
                {
                    break;
                }
                // The pattern is greedy, so it deletes from the first "<" to the last ">" on a
                // line. In "a <b> c <d> e", only "a" and "e" remain.
                foreach (var token in Regex.Replace(line, @"(?:<.+>)", string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The filters run on the raw token before lowercasing, which is why the
                    // contraction check sees the original case.
                    if (string.IsNullOrWhiteSpace(token) || token == "não" || ContractionRegex.IsMatch(token))
                    {
                        continue;
                    }
                    tokens.Add(token.ToLowerInvariant());
                }
            }
            return tokens;
        }

        /// <summary>
        /// Processes each line exactly as ReadTextTokensAsync does. The appended space does not
        /// change the whitespace split.
        /// </summary>
        private static async Task<List<string>> ReadConcordanceTokensAsync(string path, CancellationToken cancellationToken)
        {
            var tokens = new List<string>(8192);
            using var stream = File.OpenRead(path);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            while (!reader.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line == null)
                {
                    break;
                }
                foreach (var token in Regex.Replace(line + " ", @"(?:<.+>)", string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.IsNullOrWhiteSpace(token) || token == "não" || ContractionRegex.IsMatch(token))
                    {
                        continue;
                    }
                    tokens.Add(token.ToLowerInvariant());
                }
            }
            return tokens;
        }

        /// <summary>
        /// Reads only the "&lt;S&gt;" lines of an HTML concordance and turns each into
        /// whitespace-split, lowercased tokens. No contraction, "não" or stopword filter is applied
        /// at this stage.
        /// </summary>
        private static async Task<List<string>> ReadUnitexHtmlTokensAsync(string path, CancellationToken cancellationToken)
        {
            var tokens = new List<string>(8192);
            using var stream = File.OpenRead(path);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            while (!reader.EndOfStream)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(cancellationToken);
                if (line == null)
                {
                    break;
                }
                // Lines outside "<S>" rows carry no concordance text and are skipped.
                if (!line.TrimStart().StartsWith("<S>", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Cell ends become spaces, so text from neighbouring cells does not fuse into one
                // token.
                var content = line.Replace("</td>", " ", StringComparison.OrdinalIgnoreCase);
                // Every tag except <pre> and </pre> becomes the marker "▪". The next step decides
                // which markers survive.
                content = Regex.Replace(content, @"<(?!pre>)(?!/pre>)[^>]+>", "▪", RegexOptions.IgnoreCase);
                // This removes the last <pre> on the line (one with no later <pre>) and every
                // marker not directly after "</pre>". A marker that follows a closing </pre> stays
                // attached to the text.
                content = Regex.Replace(content, @"(?:<pre>(?!.*<pre>)|(?<!</pre>)▪)", string.Empty);
                foreach (var token in content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (token.Length > 0)
                    {
                        tokens.Add(token.ToLowerInvariant());
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// Counts occurrences of each token with ordinal, case-sensitive keys. The tokens are
        /// already lowercased by the readers.
        /// </summary>
        private static Dictionary<string, int> BuildTokenMap(IReadOnlyList<string> tokens)
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var token in tokens)
            {
                map[token] = map.TryGetValue(token, out var count) ? count + 1 : 1;
            }
            return map;
        }

        /// <summary>
        /// Groups tokens into buckets by their count. Tokens are inserted into each bucket in
        /// ordinal order, and that order decides ties when the reduction cuts off at numberOfTaxa.
        /// </summary>
        private static Dictionary<int, Dictionary<string, int>> BuildWindowMap(Dictionary<string, int> tokenMap)
        {
            var map = new Dictionary<int, Dictionary<string, int>>();
            foreach (var token in tokenMap.Keys.OrderBy(value => value, StringComparer.Ordinal).ToList())
            {
                var count = tokenMap[token];
                if (!map.TryGetValue(count, out var subMap))
                {
                    subMap = new Dictionary<string, int>(StringComparer.Ordinal);
                    map[count] = subMap;
                }
                // The value 1 is only a marker. Each bucket is used as a set of tokens.
                subMap[token] = 1;
            }
            return map;
        }

        /// <summary>
        /// Walks the count buckets from the highest count down and gives each accepted token the
        /// next dense index. It stops accepting once numberOfTaxa tokens are kept. The located word
        /// is kept even when it is a stopword. Other stopwords and the text separator are skipped
        /// without using up an index.
        /// </summary>
        private static (Dictionary<string, int> FinalMap, string[] FinalLabels, int[] StopAwareFrequency) BuildReducedMap(
            Dictionary<int, Dictionary<string, int>> windowMap,
            Dictionary<string, int> tokenMap,
            HashSet<string> stopwords,
            int numberOfTaxa,
            string? locateTarget)
        {
            var finalMap = new Dictionary<string, int>(StringComparer.Ordinal);
            // With counts 9, 5 and 5 and numberOfTaxa 2, the count-9 token gets index 0. The
            // ordinally first count-5 token gets index 1, and the other count-5 token is dropped.
            var descendingCounts = windowMap.Keys.OrderByDescending(value => value).ToList();
            int index = 0;
            foreach (var count in descendingCounts)
            {
                foreach (var token in windowMap[count].Keys)
                {
                    // This break ends only the current bucket. Each later bucket breaks on its
                    // first token, so no more than numberOfTaxa entries are ever added.
                    if (index == numberOfTaxa)
                    {
                        break;
                    }
                    // The located word bypasses the stopword check, so a colour or locate mode can
                    // still find it among the kept labels.
                    if (!string.IsNullOrWhiteSpace(locateTarget) && string.Equals(token, locateTarget, StringComparison.Ordinal))
                    {
                        finalMap[token] = index++;
                    }
                    else if (!stopwords.Contains(token) && token != LookupKeys.TextSeparator)
                    {
                        finalMap[token] = index++;
                    }
                }
            }

            // Because indices are dense from 0, each kept token fills exactly one slot in both
            // arrays.
            var finalLabels = new string[finalMap.Count];
            var stopAwareFrequency = new int[finalMap.Count];
            foreach (var (token, finalIndex) in finalMap)
            {
                finalLabels[finalIndex] = token;
                stopAwareFrequency[finalIndex] = tokenMap[token];
            }
            return (finalMap, finalLabels, stopAwareFrequency);
        }

        /// <summary>
        /// Replaces every token that is neither kept nor the text separator with an empty string.
        /// Positions are preserved, so window distances and segment positions still reflect the
        /// original stream. Later steps treat empty tokens as gaps.
        /// </summary>
        private static List<string> PrepareTokens(List<string> tokens, Dictionary<string, int> finalMap)
        {
            for (int index = 0; index < tokens.Count; index++)
            {
                if (!finalMap.ContainsKey(tokens[index]) && tokens[index] != LookupKeys.TextSeparator)
                {
                    tokens[index] = string.Empty;
                }
            }
            return tokens;
        }

        /// <summary>
        /// Treats each run of tokens between separators as one text. Layer 0 counts the texts
        /// containing both tokens (c). Layers 1 and 2 count texts with only the row token (a) or
        /// only the column token (b), and layer 3 counts texts with neither (d). The diagonal of
        /// layer 0 stays 0 because only distinct pairs are counted.
        /// </summary>
        private static int[,,] BuildCooccurrenceMatrix(Dictionary<string, int> finalMap, List<string> tokens)
        {
            int size = finalMap.Count;
            var matrix = new int[size, size, 4];
            var frequency = new int[size];
            int textCount = 0;
            var activeTokens = new Dictionary<string, int>(StringComparer.Ordinal);
            // activeTokens holds the set of kept tokens seen in the current text. Every key is in
            // finalMap, because PrepareTokens blanked the others.
            foreach (var token in tokens)
            {
                if (!string.Equals(token, LookupKeys.TextSeparator, StringComparison.Ordinal))
                {
                    if (!string.IsNullOrEmpty(token))
                    {
                        activeTokens[token] = 1;
                    }
                    continue;
                }

                // On reaching a separator, the text just ended is scored: each token present adds
                // one to its text frequency, and each distinct pair adds one to its shared count.
                textCount++;
                var keys = activeTokens.Keys.ToList();
                for (int left = 0; left < keys.Count; left++)
                {
                    int leftIndex = finalMap[keys[left]];
                    frequency[leftIndex]++;
                    for (int right = left + 1; right < keys.Count; right++)
                    {
                        int rightIndex = finalMap[keys[right]];
                        matrix[leftIndex, rightIndex, 0]++;
                        matrix[rightIndex, leftIndex, 0] = matrix[leftIndex, rightIndex, 0];
                    }
                }
                activeTokens.Clear();
            }

            // The last text is scored here when the stream does not end with a separator. An empty
            // stream leaves textCount at 0.
            if (tokens.Count > 0 && !string.Equals(tokens[^1], LookupKeys.TextSeparator, StringComparison.Ordinal))
            {
                textCount++;
                var keys = activeTokens.Keys.ToList();
                for (int left = 0; left < keys.Count; left++)
                {
                    int leftIndex = finalMap[keys[left]];
                    frequency[leftIndex]++;
                    for (int right = left + 1; right < keys.Count; right++)
                    {
                        int rightIndex = finalMap[keys[right]];
                        matrix[leftIndex, rightIndex, 0]++;
                        matrix[rightIndex, leftIndex, 0] = matrix[leftIndex, rightIndex, 0];
                    }
                }
            }

            // Fills the remaining cells of the 2×2 table from the frequencies. With 3 texts, where
            // the row token is in 2, the column token is in 2 and they share 1, this gives c=1,
            // a=1, b=1, d=0. Diagonal cells get values too, but the similarity step ignores them.
            for (int left = 0; left < size; left++)
            {
                for (int right = 0; right < size; right++)
                {
                    matrix[left, right, 1] = frequency[left] - matrix[left, right, 0];
                    matrix[right, left, 2] = matrix[left, right, 1];
                    matrix[right, left, 1] = frequency[right] - matrix[right, left, 0];
                    matrix[left, right, 2] = matrix[right, left, 1];
                    matrix[left, right, 3] = textCount - matrix[left, right, 0] - matrix[left, right, 1] - matrix[left, right, 2];
                    matrix[right, left, 3] = matrix[left, right, 3];
                }
            }
            return matrix;
        }

        /// <summary>
        /// Slides a window over the whole token stream and samples it every stepSize positions. For
        /// each sample, every kept token present adds one to its frequency and every co-present
        /// pair adds one to layer 0. Layers 1 to 3 are then derived as in the per-text matrix.
        /// </summary>
        private static int[,,] BuildTextTokenSwitchMatrix(
            Dictionary<string, int> finalMap,
            List<string> tokens,
            int windowSize,
            int stepSize)
        {
            int size = finalMap.Count;
            var matrix = new int[size, size, 4];
            var frequency = new int[size];
            var activeTokens = new Dictionary<string, int>(StringComparer.Ordinal);

            // The loop runs windowSize positions past the end, so the window drains and the last
            // tokens are sampled as well.
            for (int index = 0; index < tokens.Count + windowSize; index++)
            {
                if (index < tokens.Count)
                {
                    var token = tokens[index];
                    if (!string.IsNullOrEmpty(token))
                    {
                        // Counts per token let a token that appears twice in the window stay
                        // active until both copies have left.
                        activeTokens[token] = activeTokens.TryGetValue(token, out var count) ? count + 1 : 1;
                    }
                }

                // The token leaving the window is the one windowSize + 1 places back, so each
                // sample holds up to windowSize + 1 tokens. With a window of 10, at index 11 token
                // 0 leaves and tokens 1 to 11 remain.
                if (index > windowSize)
                {
                    var tokenOut = tokens[index - windowSize - 1];
                    if (!string.IsNullOrEmpty(tokenOut))
                    {
                        activeTokens[tokenOut] -= 1;
                        if (activeTokens[tokenOut] == 0)
                        {
                            activeTokens.Remove(tokenOut);
                        }
                    }
                }

                // With stepSize 2, samples are taken at indices 0, 2, 4 and so on, whatever the
                // window's position.
                if (index % stepSize == 0)
                {
                    var keys = activeTokens.Keys.ToList();
                    for (int left = 0; left < keys.Count; left++)
                    {
                        int leftIndex = finalMap[keys[left]];
                        if (activeTokens[keys[left]] > 0)
                        {
                            frequency[leftIndex]++;
                        }

                        for (int right = left + 1; right < keys.Count; right++)
                        {
                            int rightIndex = finalMap[keys[right]];
                            // Math.Min turns repeat counts into presence, so a pair adds at most
                            // one per sample.
                            matrix[leftIndex, rightIndex, 0] += Math.Min(1, activeTokens[keys[left]]) * Math.Min(1, activeTokens[keys[right]]);
                            matrix[rightIndex, leftIndex, 0] = matrix[leftIndex, rightIndex, 0];
                        }
                    }
                }
            }

            for (int left = 0; left < size; left++)
            {
                for (int right = 0; right < size; right++)
                {
                    matrix[left, right, 1] = frequency[left] - matrix[left, right, 0];
                    matrix[right, left, 2] = matrix[left, right, 1];
                    matrix[right, left, 1] = frequency[right] - matrix[right, left, 0];
                    matrix[left, right, 2] = matrix[right, left, 1];
                    // Layer 3 is taken from tokens.Count + windowSize minus the other three
                    // layers.
                    matrix[left, right, 3] = tokens.Count + windowSize
                        - matrix[left, right, 0] - matrix[left, right, 1] - matrix[left, right, 2];
                    matrix[right, left, 3] = matrix[left, right, 3];
                }
            }

            return matrix;
        }

        /// <summary>
        /// Turns each pair's contingency counts c, a, b and d into a score using the named formula.
        /// The diagonal is set to 0, and an unknown name throws NotSupportedException, though only
        /// when at least one off-diagonal cell exists.
        /// </summary>
        private static double[,] ApplySimilarityFormula(int[,,] matrix, string formula)
        {
            int size = matrix.GetLength(0);
            var similarity = new double[size, size];
            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    // Self-pairs are never scored, so the diagonal cells of the count matrix are
                    // irrelevant here.
                    if (j == i)
                    {
                        similarity[i, j] = 0;
                        continue;
                    }

                    // The names follow the layers: c = both tokens, a = row only, b = column only,
                    // d = neither.
                    int c = matrix[i, j, 0];
                    int a = matrix[i, j, 1];
                    int b = matrix[i, j, 2];
                    int d = matrix[i, j, 3];
                    int cA = c + a;
                    int dB = d + b;
                    int cB = c + b;
                    int aD = a + d;
                    int n = cA + dB;
                    // These are the expected counts under independence, from the margins over n.
                    // The Max guard keeps an empty table from dividing by zero.
                    double chance1 = cA * cB * 1d / Math.Max(1, n);
                    double chance0 = cA * aD * 1d / Math.Max(1, n);
                    double chance3 = dB * cB * 1d / Math.Max(1, n);
                    double chance2 = dB * aD * 1d / Math.Max(1, n);

                    // "Dice" and "Jaccard" share one expression, 1 − c/(c+a+b). For c=1, a=1 and
                    // b=1 that gives 1 − 1/3 ≈ 0.667. Chi2 is 1000 minus the chi-square statistic,
                    // and it is 0 when any margin is empty. The small floors inside the logs and
                    // divisions keep zero counts from producing infinities.
                    similarity[i, j] = formula switch
                    {
                        "Chi2" => (1d * cA * dB * cB * aD) > 0 ? (1000d - 1d * n * (1d * c * d - 1d * a * b) * (1d * c * d - 1d * a * b) / (1d * cA * dB * cB * aD)) : 0d,
                        "TAP" => Math.Log(1d * Math.Max(1e-13, c) / Math.Max(1e-13, chance1)),
                        "Dice" or "Jaccard" => 1d - 1d * c / Math.Max(1e-11, c + a + b),
                        "RBF" => 1d - Math.Log(Math.Max(1e-11, (c / 1d) * d / Math.Max(1e-11, (a / 1d) * b))),
                        "T2sim" => 1d - (c - chance1) / 1d / Math.Max(1e-11, Math.Sqrt(chance1)),
                        "phi4" => 1d - (c * Math.Log(Math.Max(1e-11, c / 1d) / Math.Max(1e-11, chance1)) + a * Math.Log(Math.Max(1e-11, a / 1d) / Math.Max(1e-11, chance0)) + b * Math.Log(Math.Max(1e-11, b / 1d) / Math.Max(1e-11, chance3)) + d * Math.Log(Math.Max(1e-11, d / 1d) / Math.Max(1e-11, chance2))),
                        _ => throw new NotSupportedException("Unsupported tree-cloud formula: " + formula + ".")
                    };
                }
            }
            return similarity;
        }

        /// <summary>
        /// Scales the matrix in place and returns the same array.
        /// </summary>
        private static double[,] NormalizeMatrix(double[,] matrix)
        {
            int rows = matrix.GetLength(0);
            int columns = matrix.GetLength(1);
            // max starts at 1, so a matrix whose values are all at most 1 is left unchanged. Chi2
            // scores near 1000 are scaled down by the largest one.
            double max = 1;
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    max = Math.Max(max, matrix[row, column]);
                }
            }

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    matrix[row, column] = matrix[row, column] / max;
                }
            }
            return matrix;
        }

        /// <summary>
        /// Builds one leaf node per label. The label's index becomes the node Id, matching its row
        /// in the similarity matrix.
        /// </summary>
        private static List<TreeNode> BuildNodes(IReadOnlyList<string> labels)
        {
            var nodes = new List<TreeNode>(labels.Count);
            for (int index = 0; index < labels.Count; index++)
            {
                nodes.Add(new TreeNode
                {
                    Name = labels[index],
                    IsLeaf = true,
                    Id = index
                });
            }
            return nodes;
        }

        /// <summary>
        /// Sets each node's FontSize from its count, then sets FontColor by colour mode. The three
        /// "Segment color" modes (weight modes 1 to 3) colour by where the token sits in the
        /// stream. "Token Locating" colours by rank around the located word. Other modes store the
        /// entry at the same index from BlackFonts or RedFonts.
        /// </summary>
        private static string ComputeNodeFonts(List<TreeNode> nodes, Dictionary<string, int> finalMap, int[] stopAwareFrequency, List<string> tokens, string colorMode, double[,] similarityMatrix, string? locateTarget)
        {
            string designation = "Token ranking by local frequency";
            var twoComponentWeights = new Dictionary<string, double>(StringComparer.Ordinal);
            var distanceWeights = new Dictionary<string, double>(StringComparer.Ordinal);
            // Only these exact strings select a segment mode. Anything else, including "Token
            // Locating", starts at mode 0.
            int weightMode = colorMode switch
            {
                "Segment color (full range)" => 1,
                "Segment color (full range) + Token Locating in custom-metadata contexts" => 2,
                "Segment color (full range) + Token Locating in other contexts" => 3,
                _ => 0
            };
            if (weightMode > 0)
            {
                designation = "Segment-based Categorization and Token Ranking by local frequency";
                (twoComponentWeights, distanceWeights) = ComputeSegmentWeights(tokens);
            }

            // "Token Locating" raises the mode from 0 to 1, so it uses mode 1's colour formula. If
            // the located word was not kept, the weights stay empty and every node gets the colour
            // for weight 0.
            if (string.Equals(colorMode, "Token Locating", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(locateTarget))
            {
                weightMode++;
                var locateWeights = ComputeLocateWeights(locateTarget!, finalMap, similarityMatrix);
                if (locateWeights.FirstWeights.Count > 0)
                {
                    twoComponentWeights = locateWeights.FirstWeights;
                    distanceWeights = locateWeights.SecondWeights;
                }
            }

            // Counts below 1 are raised to 1, and the maximum is kept at least equal to the
            // minimum, before font indexing. An empty label set leaves both at 1.
            int minimumFrequency = stopAwareFrequency.Length != 0 ? stopAwareFrequency.Min() : 0;
            int maximumFrequency = stopAwareFrequency.Length != 0 ? stopAwareFrequency.Max() : 0;
            minimumFrequency = Math.Max(1, minimumFrequency);
            maximumFrequency = Math.Max(minimumFrequency, maximumFrequency);

            foreach (var node in nodes)
            {
                // node.Name is a key of finalMap because the nodes were built from finalLabels.
                var frequency = stopAwareFrequency[finalMap[node.Name]];
                var fontIndex = GetFontSizeIndex(frequency, minimumFrequency, maximumFrequency);
                node.FontSize = SequentialFonts[fontIndex];

                if (weightMode > 0)
                {
                    twoComponentWeights.TryGetValue(node.Name, out var firstTotal);
                    distanceWeights.TryGetValue(node.Name, out var distanceTotal);
                    int red;
                    int blue;
                    // In mode 1 the first channel is 255 minus the weight and the third channel is
                    // the weight. A weight of 100.4 gives 100 and floor(154.6) = 154, so the
                    // colour is "rgb(154, 0, 100)". A missing weight reads as 0 and gives
                    // "rgb(255, 0, 0)".
                    if (weightMode == 1)
                    {
                        red = (int)Math.Max(0, Math.Floor(firstTotal));
                        blue = (int)Math.Max(0, Math.Floor(255 - firstTotal));
                    }
                    else if (weightMode == 2)
                    {
                        // Mode 2 dims the mode-1 colour by the position spread. A distance of 50
                        // on the 0 to 100 scale multiplies both channels by 1 − 0.4 = 0.6.
                        red = (int)Math.Max(0, Math.Floor(firstTotal) * (100 - 0.8 * distanceTotal) / 100);
                        blue = (int)Math.Max(0, Math.Floor(255 - firstTotal) * (100 - 0.8 * distanceTotal) / 100);
                    }
                    else
                    {
                        // Mode 3 ignores the mean position and maps the spread from 0–100 onto
                        // 0–255.
                        red = (int)Math.Max(0, Math.Floor(distanceTotal * 255 / 100));
                        blue = (int)Math.Max(0, Math.Floor(255 - distanceTotal * 255 / 100));
                    }
                    node.FontColor = $"rgb({blue}, 0, {red})";
                }
                else
                {
                    // The font arrays are read at the same index as the node's FontSize entry.
                    node.FontColor = colorMode switch
                    {
                        "Black" => BlackFonts[fontIndex],
                        "Red" => RedFonts[fontIndex],
                        _ => RedFonts[fontIndex]
                    };
                }
            }
            return designation;
        }

        /// <summary>
        /// Computes, for each non-empty token, the mean and the spread of its positions, with
        /// position scaled as index × 255 / token count. Means are then rescaled to 0–255 and
        /// spreads to 0–100. Empty tokens are skipped but still take up positions, so positions
        /// refer to the full stream.
        /// </summary>
        private static (Dictionary<string, double> TwoComponentWeights, Dictionary<string, double> DistanceWeights) ComputeSegmentWeights(IReadOnlyList<string> tokens)
        {
            var first = new Dictionary<string, double>(StringComparer.Ordinal);
            var distance = new Dictionary<string, double>(StringComparer.Ordinal);
            var frequencies = new Dictionary<string, double>(StringComparer.Ordinal);
            int denominator = Math.Max(1, tokens.Count);

            // This is a running mean. For a token at positions 0 and 50 of 100 tokens, the scaled
            // positions are 0 and 127.5, and the mean is 63.75.
            for (int index = 0; index < tokens.Count; index++)
            {
                string token = tokens[index];
                if (token.Length == 0)
                {
                    continue;
                }
                if (frequencies.TryGetValue(token, out var frequency))
                {
                    first[token] = (first[token] * frequency + index * 255d / denominator) / (frequency + 1d);
                    frequencies[token] = frequency + 1d;
                }
                else
                {
                    frequencies[token] = 1d;
                    first[token] = index * 255d / denominator;
                }
            }

            // A second pass over the stream is needed because the squared offsets use the final
            // mean. For the example above, both offsets are ±63.75, so the mean square is 4064.06.
            var frequencies2 = new Dictionary<string, double>(StringComparer.Ordinal);
            for (int index = 0; index < tokens.Count; index++)
            {
                string token = tokens[index];
                if (token.Length == 0)
                {
                    continue;
                }
                if (frequencies2.TryGetValue(token, out var frequency))
                {
                    double offset = index * 255d / denominator - first[token];
                    distance[token] = (distance[token] * frequency + offset * offset) / (frequency + 1d);
                    frequencies2[token] = frequency + 1d;
                }
                else
                {
                    frequencies2[token] = 1d;
                    double offset = index * 255d / denominator - first[token];
                    distance[token] = offset * offset;
                }
            }

            // The starting bounds lie above the largest possible values, 255 for a mean and 255² =
            // 65025 for a mean square, so the first token always replaces them.
            double minFirst = 256d;
            double maxFirst = 0d;
            double minDistance = 65536d;
            double maxDistance = 0d;
            foreach (var item in first)
            {
                minFirst = Math.Min(minFirst, item.Value);
                maxFirst = Math.Max(maxFirst, item.Value);
                if (distance.TryGetValue(item.Key, out var offsetCarre))
                {
                    maxDistance = Math.Max(maxDistance, offsetCarre);
                    minDistance = Math.Min(minDistance, offsetCarre);
                }
            }
            // Taking the square root turns the mean squares into standard deviations, so the 0–100
            // scale below is linear in spread.
            maxDistance = Math.Sqrt(maxDistance);
            minDistance = Math.Sqrt(minDistance);

            // When all means are equal, they are left unscaled rather than divided by zero.
            if (maxFirst > minFirst)
            {
                double delta = maxFirst - minFirst;
                foreach (var key in first.Keys.ToList())
                {
                    first[key] = (first[key] - minFirst) * 255d / delta;
                }
            }
            // When all spreads are equal, the stored mean squares are left as they are. Only the
            // rescaling branch takes their square root.
            if (maxDistance > minDistance)
            {
                double delta = maxDistance - minDistance;
                foreach (var key in distance.Keys.ToList())
                {
                    distance[key] = (Math.Sqrt(distance[key]) - minDistance) * 100d / delta;
                }
            }
            return (first, distance);
        }

        /// <summary>
        /// Returns rank-based weights keyed by every kept token. Each token's weight is floor(255 ×
        /// (position + 1) / count), taken in the order the keys enumerate, and the located word
        /// gets 0. The second dictionary is always returned empty.
        /// </summary>
        private static (Dictionary<string, double> FirstWeights, Dictionary<string, double> SecondWeights) ComputeLocateWeights(string target, Dictionary<string, int> tokenMap, double[,] similarityMatrix)
        {
            // If the target did not survive the reduction to finalMap, no weights are returned.
            if (!tokenMap.ContainsKey(target))
            {
                return (new Dictionary<string, double>(StringComparer.Ordinal), new Dictionary<string, double>(StringComparer.Ordinal));
            }

            // tokenMap here is finalMap, so its values are the matrix indices.
            var first = new Dictionary<string, double>(StringComparer.Ordinal);
            var second = new Dictionary<string, double>(StringComparer.Ordinal);
            var keys = tokenMap.Keys.ToList();
            for (int index = 0; index < keys.Count; index++)
            {
                string token = keys[index];
                int tokenId = tokenMap[token];
                int targetId = tokenMap[target];
                first[token] = similarityMatrix[targetId, tokenId];
            }

            // With 30 kept tokens, the first key gets floor(255/30) = 8 and the last gets 255.
            for (int index = 0; index < keys.Count; index++)
            {
                string token = keys[index];
                int rankedIndex = index + 1;
                first[token] = string.Equals(token, target, StringComparison.Ordinal)
                    ? 0
                    : Math.Floor(255d * rankedIndex / keys.Count);
            }
            return (first, second);
        }

        /// <summary>
        /// Copies the 2-D matrix into nested lists row by row, the form the layout's cluster
        /// builder takes.
        /// </summary>
        private static List<List<double>> BuildMatrixLines(double[,] matrix)
        {
            int rows = matrix.GetLength(0);
            int columns = matrix.GetLength(1);
            var lines = new List<List<double>>(rows);
            for (int row = 0; row < rows; row++)
            {
                var line = new List<double>(columns);
                for (int column = 0; column < columns; column++)
                {
                    line.Add(matrix[row, column]);
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Builds a file-name-safe base name of at most 40 characters, followed by "_" and the
        /// local time in the pattern yyyyMMdd_HHmmss.
        /// </summary>
        private static string GetOutputBaseName(TreeCloudRequest request, string inputPath)
        {
            string baseName = request.OutputBaseName;
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = Path.GetFileNameWithoutExtension(inputPath);
                // Without an explicit name, the part between the first and second underscores of
                // the input name is used. "concord_house_2" becomes "house", and "a_b" becomes
                // "b". A name whose first underscore is at position 0 or at the very end is kept
                // whole.
                int prefixSeparator = baseName.IndexOf('_');
                if (prefixSeparator > 0 && baseName.Length > prefixSeparator + 1)
                {
                    var suffix = baseName[(prefixSeparator + 1)..];
                    int splitIndex = suffix.IndexOf('_');
                    baseName = splitIndex > 0 ? suffix[..splitIndex] : suffix;
                }
            }
            // Every character invalid in a file name becomes "_", so the name cannot reach another
            // directory.
            char[] invalid = Path.GetInvalidFileNameChars();
            var safe = new StringBuilder(baseName.Length);
            foreach (char c in baseName)
            {
                safe.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            // Trimming underscores, spaces and dots can leave nothing, for example from a name
            // made only of invalid characters. The fixed fallback name covers that case.
            string cleanName = safe.ToString().Trim('_', ' ', '.');
            if (cleanName.Length == 0)
            {
                cleanName = "tree_cloud";
            }
            // The 40-character limit applies before the timestamp, which always adds 16 more
            // characters.
            if (cleanName.Length > 40)
            {
                cleanName = cleanName[..40];
            }
            // The invariant culture keeps the digits of the timestamp independent of the machine's
            // culture.
            return string.Create(CultureInfo.InvariantCulture, $"{cleanName}_{DateTime.Now:yyyyMMdd_HHmmss}");
        }
    }
}
