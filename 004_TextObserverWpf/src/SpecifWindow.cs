using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TextObserver.Core;

namespace TextObserver.Wpf;

/// <summary>
/// Specificity window. Two independent analyses live here, both based on the Lafon hypergeometric
/// test, computed exactly from log-factorials:
///
/// 1. Word specificity — "is this word (or group) specific to a corpus part?" For a single word,
///    the per-part column shows its exact frequency and its specificity in each partition.
///    For a group (phrase or regex pattern), the column shows the COMBINED frequency of all
///    member forms and their combined specificity, so a sentence can be analysed as a unit.
///
/// 2. Partition specificity — "which words are specific to this part?" For each type of the
///    vocabulary, we compute its specificity in the part and show the positive and negative ones
///    above an adjustable threshold.
/// </summary>
public partial class SpecifWindow : Window
{
    private readonly VocabularyTable? _vocabTable;
    private readonly Action<string>? _copyToRegexCallback;

    // Result rows cached for CSV export
    private List<WordSpecifRow> _wordRows  = new();
    private List<PartSpecifRow> _partRows  = new();

    /// <summary>
    /// vocabTable may be null. In that case the part combo stays empty and both Compute buttons
    /// show a warning instead of running.
    /// </summary>
    public SpecifWindow(VocabularyTable? vocabTable, Action<string>? copyToRegexCallback = null)
    {
        InitializeComponent();
        _vocabTable         = vocabTable;
        _copyToRegexCallback = copyToRegexCallback;

        // The language is read once at construction. Some labels built later read it again for
        // each call.
        ApplyLanguage(MainWindow.IsFrenchUiStatic());
        PopulatePartCombo();
    }

    // ═══════════════════════════════════════════════════════════════
    // Language
    // ═══════════════════════════════════════════════════════════════

    private void ApplyLanguage(bool fr)
    {
        Title             = fr ? Txt.LbSpecifWindowTitle   : Txt.LbSpecifWindowTitleEn;
        FooterLabel.Text  = fr ? Txt.LbSpecifFooter        : Txt.LbSpecifFooterEn;
    }

    // ═══════════════════════════════════════════════════════════════
    // Setup
    // ═══════════════════════════════════════════════════════════════

    private void PopulatePartCombo()
    {
        if (_vocabTable == null) return;
        foreach (string col in _vocabTable.ColumnNames)
            PartCombo.Items.Add(new ComboBoxItem { Content = col });
        // The first part is preselected so the partition analysis can run without a choice being
        // made.
        if (PartCombo.Items.Count > 0) PartCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Total token count per partition = sum of all word counts in that column.
    /// </summary>
    private static int[] ComputePartitionSizes(VocabularyTable table)
    {
        int nParts = table.ColumnNames.Count;
        // Each entry is indexed like ColumnNames and gives the n used for that part in
        // ComputeSpecif.
        return Enumerable.Range(0, nParts)
            .Select(i => table.GetTotalByPart(i))
            .ToArray();
    }

    // ═══════════════════════════════════════════════════════════════
    // Log-factorial cache for the binomial coefficients
    // ═══════════════════════════════════════════════════════════════

    private static readonly double[] LogFactCache = BuildLogFactCache(200_000);

    private static double[] BuildLogFactCache(int maxN)
    {
        // cache[0] stays 0, which is log(0!) = log 1. Each entry adds log i to the one before it,
        // so cache[n] = log(n!).
        double[] cache = new double[maxN + 1];
        for (int i = 1; i <= maxN; i++)
            cache[i] = cache[i - 1] + Math.Log(i);
        return cache;
    }

    private static double LogFact(int n)
    {
        // Past the cache the sum is rebuilt on every call, so the cost grows with n - 200,000 each
        // time.
        if (n > 200_000)
        {
            // Beyond the cache: extend the log-factorial on the fly.
            double acc = LogFactCache[200_000];
            for (int i = 200_001; i <= n; i++) acc += Math.Log(i);
            return acc;
        }
        return LogFactCache[n];
    }

    private static double LogBinom(int n, int k)
    {
        // Out-of-range k stands for an empty choice. Its log of zero is passed on so DHyper can
        // map it to probability 0.
        if (k < 0 || k > n) return double.NegativeInfinity;
        return LogFact(n) - LogFact(k) - LogFact(n - k);
    }

    /// <summary>
    /// Hypergeometric probability mass function.
    /// x: number of successes drawn, Np: population of successes, N_Np: population of failures,
    /// n: sample size.
    /// </summary>
    private static double DHyper(int x, int Np, int N_Np, int n)
    {
        // Working in logs keeps the large factorials from overflowing. Only the final ratio is
        // exponentiated.
        double logP = LogBinom(Np, x) + LogBinom(N_Np, n - x) - LogBinom(Np + N_Np, n);
        // Any impossible draw, such as x > Np or n - x > N - Np, yields exactly 0 here.
        return double.IsNegativeInfinity(logP) ? 0 : Math.Exp(logP);
    }

    /// <summary>
    /// Exact specificity, with the mode M = (Np+1)·(n+1)/(N+2):
    ///   E = Pr(≥K)  if K > M     (overrepresented → upper tail, returned as -log10, positive)
    ///   E = Pr(≤K)  if K ≤ M     (underrepresented → lower tail, returned as log10, negative)
    /// </summary>
    private static double ComputeSpecif(int N, int Np, int n, int k)
    {
        int         N_Np      = N - Np;
        double      expected  = (double)(Np + 1) * (n + 1) / (N + 2);
        double      p         = 0.0;

        // k equal to M counts as not over-represented, so it falls through to the lower tail and
        // gets a score of zero or below.
        if (k > expected)
        {
            // Overrepresented: Pr(X ≥ k), return -log10(p) so it sorts naturally
            int kMax = Math.Min(Np, n);
            for (int i = k; i <= kMax; i++)
                p += DHyper(i, Np, N_Np, n);
            // The score is rounded to a whole number. A p that sums to zero, for example through
            // underflow, is reported as 0 rather than as an infinite score.
            return p <= 0 ? 0.0 : Math.Round(-Math.Log10(p));
        }
        else
        {
            // Underrepresented (or expected): Pr(X ≤ k)
            int kMin = Math.Max(0, n - N_Np);
            for (int i = kMin; i <= k; i++)
                p += DHyper(i, Np, N_Np, n);
            // The log10 of a probability at or below 1 is at most zero, so the lower-tail score is
            // never positive.
            return p <= 0 ? 0.0 : Math.Round(Math.Log10(p));
        }
    }

    // ═══════════════════════════════════════════════════════════════
    // § 1  Word specificity
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Analyzes a single word or a multi-word input for each corpus part.
    ///
    /// Single-word mode (one token): K = exact frequency; Np = total occurrences.
    /// Grouped modes: K = combined frequency (all forms summed); Np = combined total.
    /// This lets the user test the specificity of a phrase or a regex pattern.
    /// </summary>
    private void WordSpecif_Click(object sender, RoutedEventArgs e)
    {
        if (_vocabTable == null) { MessageBox.Show(MainWindow.IsFrenchUiStatic() ? Txt.LbSpecifOpenVocab : Txt.LbSpecifOpenVocabEn, MainWindow.IsFrenchUiStatic() ? Txt.LbSpecifWindowTitle : Txt.LbSpecifWindowTitleEn, MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        string input = WordBox.Text.Trim();
        if (string.IsNullOrEmpty(input)) return;

        // Split by spaces; mode 1 analyses several words one by one, other modes group them.
        string[] words    = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "Each word" mode (index 1) with a single word still takes the single-word path. Group
        // and Regex modes always group.
        bool treatAsPhrase = ModeCombo.SelectedIndex != 1 || words.Length == 1;
        bool isRegexMode   = ModeCombo.SelectedIndex == 2; // Whole-string regex

        int N       = _vocabTable.GetTotal();
        int[] partSizes = ComputePartitionSizes(_vocabTable);
        int nParts  = _vocabTable.ColumnNames.Count;

        // Regex mode uses the whole trimmed input as one pattern. It never uses the space-split
        // words and never looks up exact forms.
        if (isRegexMode)
        {
            var matched = MatchVocabularyByRegex(input, out string? badPattern, out string? unsupportedAttribute);
            // An invalid pattern and an unavailable attribute are both reported before the
            // empty-match case, so the user sees why nothing matched.
            if (badPattern != null)
            {
                bool frRegex = MainWindow.IsFrenchUiStatic();
                MessageBox.Show(frRegex ? Txt.LbSpecifRegexInvalid + badPattern : Txt.LbSpecifRegexInvalidEn + badPattern, frRegex ? Txt.LbSpecifWindowTitle : Txt.LbSpecifWindowTitleEn, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (unsupportedAttribute != null)
            {
                bool frRegex = MainWindow.IsFrenchUiStatic();
                string currentAttribute = _vocabTable?.PropertiesName ?? Txt.VocabModePlain;
                string msg = frRegex
                    ? $"L'attribut [{unsupportedAttribute}] n'est pas disponible dans la table ouverte.\nAttribut courant\u00a0: {currentAttribute}. Ouvrez une table -c {unsupportedAttribute} (analyse) ou -t {unsupportedAttribute} (sens)."
                    : $"Attribute [{unsupportedAttribute}] is not available in the open table.\nCurrent attribute: {currentAttribute}. Open a table with -c {unsupportedAttribute} (analysis) or -t {unsupportedAttribute} (sense).";
                MessageBox.Show(msg, frRegex ? Txt.LbSpecifWindowTitle : Txt.LbSpecifWindowTitleEn, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (matched.Count == 0)
            {
                bool frNoMatch = MainWindow.IsFrenchUiStatic();
                string describeEmpty = TextObserver.Core.FormPattern.Describe(input, _vocabTable?.PropertiesName);
                MessageBox.Show(frNoMatch
                    ? $"Aucune forme du vocabulaire ne correspond à {describeEmpty}.{(describeEmpty != input ? " («\u00a0" + input + "\u00a0»)" : "")}"
                    : $"No vocabulary form matches {describeEmpty}.{(describeEmpty != input ? " («\u00a0" + input + "\u00a0»)" : "")}",
                    frNoMatch ? Txt.LbSpecifWindowTitle : Txt.LbSpecifWindowTitleEn, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Each matched row's Signature serves as its label, so labels and rows stay aligned
            // index for index.
            RenderGroupWords(matched.Select(r => r.Signature).ToArray(), matched.ToArray(), N, partSizes, nParts, true, input);
            return;
        }

        // Otherwise, find the corresponding VocabularyRow for each word in the input.
        var rows = words.Select(t => _vocabTable.Rows.FirstOrDefault(
            r => string.Equals(r.Signature, t, StringComparison.OrdinalIgnoreCase))).ToArray();

        // A single unknown word aborts the whole run. Every unknown word is listed together in one
        // message.
        if (rows.Any(r => r == null))
        {
            bool fr        = MainWindow.IsFrenchUiStatic();
            var notFound   = Enumerable.Zip(words, rows)
                             .Where(x => x.Second == null)
                             .Select(x => x.First);
            MessageBox.Show(fr
                ? Txt.LbSpecifNotFoundFr + string.Join(Txt.LbCommaSep, notFound)
                : Txt.LbSpecifNotFoundEn + string.Join(Txt.LbCommaSep, notFound),
                fr ? Txt.LbSpecifWindowTitle : Txt.LbSpecifWindowTitleEn,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (treatAsPhrase && words.Length == 1)
        {
            // Single word — exact frequency
            RenderSingleWord(words[0], rows[0]!, N, partSizes, nParts);
        }
        else if (treatAsPhrase && words.Length > 1)
        {
            // Grouped mode — sum counts across all member forms.
            RenderGroupWords(words, rows!, N, partSizes, nParts, grouped: true);
        }
        else
        {
            // Per-word mode: one chart series per word.
            RenderGroupWords(words, rows!, N, partSizes, nParts, grouped: false);
        }
    }

    private void RenderSingleWord(string word, VocabularyRow row, int N, int[] partSizes, int nParts)
    {
        int Np = row.Total;
        FreqBox.Text = Np.ToString();

        _wordRows = Enumerable.Range(0, nParts).Select(i =>
        {
            // Counts may be shorter than the number of parts. Any missing part counts as zero
            // occurrences.
            int k    = i < row.Counts.Length ? row.Counts[i] : 0;
            int ni   = partSizes[i];
            double sp = ComputeSpecif(N, Np, ni, k);
            bool frSign = MainWindow.IsFrenchUiStatic();
            string sign = sp > 0 ? (frSign ? Txt.SpecifPositiveFr : Txt.SpecifPositiveEn)
                        : sp < 0 ? (frSign ? Txt.SpecifNegativeFr : Txt.SpecifNegativeEn)
                        : (frSign ? Txt.SpecifStandardFr : Txt.SpecifStandardEn);
            // One row per part, in ColumnNames order. The chart relies on the same order for its
            // categories.
            return new WordSpecifRow(_vocabTable!.ColumnNames[i], k, sp, sign);
        }).ToList();

        WordSpecifGrid.ItemsSource = _wordRows;
        WordStatusLabel.Text = word + Txt.FreqVsCorpusMid + Np + Txt.FreqVsCorpusEnd + N;

        RenderWordChart(new[] { word }, new[] { _wordRows.Select(r => r.Specif).ToArray() });
        FooterLabel.Text = WordStatusLabel.Text;
    }

    /// <summary>
    /// Applies <paramref name="input"/> as a regex to every vocabulary form and returns the
    /// matching rows. Returns an empty list when the pattern cannot be compiled (caller warns).
    /// </summary>
    private List<VocabularyRow> MatchVocabularyByRegex(string input, out string? badPattern, out string? unsupportedAttribute)
    {
        var rx = TextObserver.Core.FormPattern.TryCompile(input, _vocabTable?.PropertiesName, out badPattern, out unsupportedAttribute);
        if (rx == null) return new List<VocabularyRow>();
        return _vocabTable!.Rows.Where(r => rx.IsMatch(r.Signature)).ToList();
    }

    private void RenderGroupWords(string[] words, VocabularyRow[] rows,
        int N, int[] partSizes, int nParts, bool grouped, string? motifLabel = null)
    {
        if (grouped)
        {
            // Sum counts across rows for each part — one hypergeometric run.
            int Np = rows.Sum(r => r.Total);
            FreqBox.Text = Np.ToString();

            _wordRows = Enumerable.Range(0, nParts).Select(i =>
            {
                // K for each part is the sum of every member form's count in that part, with
                // absent parts counting as zero.
                int K  = rows.Sum(r => i < r.Counts.Length ? r.Counts[i] : 0);
                int ni = partSizes[i];
                double sp = ComputeSpecif(N, Np, ni, K);
                string sign = sp > 0 ? Txt.SpecifPositiveFr : sp < 0 ? Txt.SpecifNegativeFr : Txt.SpecifStandardFr;
                return new WordSpecifRow(_vocabTable!.ColumnNames[i], K, sp, sign);
            }).ToList();

            WordSpecifGrid.ItemsSource = _wordRows;
            // A regex label lists at most 12 matched forms, followed by an ellipsis when there are
            // more.
            WordStatusLabel.Text = motifLabel != null
                ? Txt.WordStatusPfxRegex + motifLabel + Txt.WordMatchedN + words.Length + Txt.WordFormsParen + string.Join(Txt.LbCommaSep, words.Take(12)) + (words.Length > 12 ? Txt.LbEllipsis : Txt.LbEmpty)
                : Txt.WordStatusPrefix + string.Join(Txt.LbSpace, words) + Txt.LrtUnitGroupSuffix;

            RenderWordChart(new[] { motifLabel ?? string.Join(Txt.LbPlus, words) },
                new[] { _wordRows.Select(r => r.Specif).ToArray() });
        }
        else
        {
            // Per-word: one specif array per word, one chart series per word.
            FreqBox.Text = Txt.LbEmpty;

            double[][] allSpecifs = new double[words.Length][];
            _wordRows = new List<WordSpecifRow>();

            for (int wi = 0; wi < words.Length; wi++)
            {
                int Np = rows[wi].Total;
                allSpecifs[wi] = Enumerable.Range(0, nParts).Select(i =>
                {
                    int k  = i < rows[wi].Counts.Length ? rows[wi].Counts[i] : 0;
                    int ni = partSizes[i];
                    return ComputeSpecif(N, Np, ni, k);
                }).ToArray();
            }

            // The grid shows the first word — single-column layout fits the grid header model;
            // the chart holds the head-to-head view.
            _wordRows = Enumerable.Range(0, nParts).Select(i =>
            {
                double sp = allSpecifs[0][i];
                string sign = sp > 0 ? Txt.SpecifPositiveAlt : sp < 0 ? Txt.SpecifNegativeAlt : Txt.SpecifStandardAlt;
                return new WordSpecifRow(
                    _vocabTable!.ColumnNames[i],
                    rows[0].Counts.Length > i ? rows[0].Counts[i] : 0,
                    sp,
                    sign);
            }).ToList();

            WordSpecifGrid.ItemsSource = _wordRows;
            WordStatusLabel.Text = words.Length + Txt.WordsEachStatusSuffix;
            RenderWordChart(words, allSpecifs);
        }

        FooterLabel.Text = WordStatusLabel.Text;
    }

    private void RenderWordChart(string[] seriesLabels, double[][] specifPerSeries)
    {
        // The null check guards the ColumnNames read, which supplies one category per part.
        var vt = _vocabTable;
        if (vt == null) return;

        string[] partLabels = vt.ColumnNames.ToArray();

        var axisColor = OxyColor.FromRgb(160, 170, 210);
        var gridColor = OxyColor.FromRgb(40, 45, 65);
        var model = new PlotModel
        {
            Background = OxyColor.FromRgb(18, 20, 31),
            PlotAreaBorderColor = OxyColor.FromRgb(46, 51, 73),
            TextColor = OxyColor.FromRgb(192, 204, 238),
            IsLegendVisible = seriesLabels.Length > 1
        };
        // A legend is added only when there are several series. One series is already named by the
        // axis and label.
        if (seriesLabels.Length > 1)
            model.Legends.Add(new OxyPlot.Legends.Legend
            {
                LegendTextColor  = OxyColor.FromRgb(192, 204, 238),
                LegendBackground = OxyColor.FromRgb(22, 24, 40),
                LegendBorder     = OxyColor.FromRgb(46, 51, 73),
            });

        var cat = GroupedBarChart.CategoryAxis(partLabels, rotateLabels: partLabels.Length > 6);
        cat.TextColor = axisColor;
        cat.TicklineColor = gridColor;
        cat.MajorGridlineStyle = LineStyle.Solid;
        cat.MajorGridlineColor = gridColor;
        cat.FontSize = 10;
        model.Axes.Add(cat);

        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = MainWindow.IsFrenchUiStatic() ? Txt.SpecifAxisTitleFr : Txt.SpecifAxisTitleEn,
            TitleColor = axisColor,
            TextColor = axisColor,
            TicklineColor = gridColor,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = gridColor,
            ExtraGridlines = new[] { 0.0 },
            ExtraGridlineColor = OxyColor.FromRgb(80, 90, 120),
            ExtraGridlineStyle = LineStyle.Solid
        });

        // Palette — blue, red, green, amber, purple cycle.
        OxyColor[] palette =
        {
            OxyColor.FromRgb( 45, 108, 223),
            OxyColor.FromRgb(232,  17,  35),
            OxyColor.FromRgb( 16, 185, 129),
            OxyColor.FromRgb(245, 158,  11),
            OxyColor.FromRgb(139,  92, 246)
        };

        var groups = new List<GroupedBarChart.Group>(seriesLabels.Length);
        for (int si = 0; si < seriesLabels.Length; si++)
        {
            // Series colours repeat after five, so the sixth word shares the first word's colour.
            groups.Add(new GroupedBarChart.Group(seriesLabels[si], specifPerSeries[si], palette[si % palette.Length]));
        }
        // AddGroups lets the bars extend below zero, which negative scores need. The extra
        // gridline at 0 marks the baseline.
        GroupedBarChart.AddGroups(model, partLabels.Length, groups, 220, 130);

        WordSpecifPlot.Model = model;
    }

    // ═══════════════════════════════════════════════════════════════
    // § 2  Partition specificity
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// For each type in the vocabulary, computes the hypergeometric specificity in the selected
    /// partition and returns the types above the threshold.
    ///
    /// Threshold value: any type with |specificity| ≥ threshold is shown.
    /// Default threshold of 2 ≈ p &lt; 0.01 under the hypergeometric model.
    /// </summary>
    private void PartSpecif_Click(object sender, RoutedEventArgs e)
    {
        if (_vocabTable == null) { MessageBox.Show(MainWindow.IsFrenchUiStatic() ? Txt.LbSpecifOpenVocab : Txt.LbSpecifOpenVocabEn, MainWindow.IsFrenchUiStatic() ? Txt.LbSpecifWindowTitle : Txt.LbSpecifWindowTitleEn, MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var selectedItem = PartCombo.SelectedItem as ComboBoxItem;
        string? partitionName = selectedItem?.Content?.ToString();
        if (string.IsNullOrEmpty(partitionName)) return;

        // The combo items were filled in ColumnNames order, so IndexOf recovers the part index. If
        // two columns share a name, the first one is used.
        int partIdx = _vocabTable.ColumnNames.IndexOf(partitionName);
        if (partIdx < 0) return;

        // Text that does not parse falls back to 2. A threshold of 0 or below keeps every type.
        if (!int.TryParse(ThreshBox.Text, out int threshold)) threshold = 2;

        // N = total tokens in the entire corpus (all partitions combined).
        // n = total tokens in this partition.
        int N  = _vocabTable.GetTotal();
        int[] partSizes = ComputePartitionSizes(_vocabTable);
        // n is this part's total tokens, while N covers the whole corpus. Each row's Np is its
        // corpus-wide total.
        int n  = partSizes[partIdx];

        PartStatusLabel.Text = MainWindow.IsFrenchUiStatic() ? Txt.LbSpecifComputing : Txt.LbSpecifComputingEn;

        _partRows = _vocabTable.Rows
            .Select(row =>
            {
                int Np = row.Total;
                int k  = partIdx < row.Counts.Length ? row.Counts[partIdx] : 0;

                double sp = ComputeSpecif(N, Np, n, k);
                string sign = sp > 0 ? (MainWindow.IsFrenchUiStatic() ? Txt.SpecifPositiveFr : Txt.SpecifPositiveEn)
                            : sp < 0 ? (MainWindow.IsFrenchUiStatic() ? Txt.SpecifNegativeFr : Txt.SpecifNegativeEn)
                            : (MainWindow.IsFrenchUiStatic() ? Txt.SpecifStandardFr : Txt.SpecifStandardEn);

                return new PartSpecifRow(row.Signature, Np, k, sp, sign);
            })
            .Where(r => Math.Abs(r.Specif) >= threshold)
            .OrderByDescending(r => r.Specif)
            .ToList();

        PartSpecifGrid.ItemsSource  = _partRows;
        PartStatusLabel.Text = _partRows.Count + Txt.PartStatusMid + threshold + Txt.PlusLeftQuote + partitionName + Txt.PartStatusFromN + n + Txt.RightParenWordspace;
        FooterLabel.Text     = PartStatusLabel.Text;
    }

    private void CopyToRegex_Click(object sender, RoutedEventArgs e)
    {
        // Take ALL selected rows (not capped), falling back to the first 30 rows
        // only when nothing is selected.
        var sel = PartSpecifGrid.SelectedItems.Cast<PartSpecifRow>().ToList();
        // With no selection, the first 30 rows in score order are used, which means the most
        // positive ones.
        if (sel.Count == 0) sel = _partRows.Take(30).ToList();
        // No rows at all means there is nothing to copy, so the callback is never called with an
        // empty pattern.
        if (sel.Count == 0) return;

        // Each form is escaped so characters such as '.' or '?' in a word match literally inside
        // the alternation.
        string pattern = string.Join(Txt.RegexOrJoinSpaced, sel.Select(r => Regex.Escape(r.Word)));
        // The callback is optional. Without one, the button builds the pattern and does nothing
        // with it.
        _copyToRegexCallback?.Invoke(pattern);
    }

    // ═══════════════════════════════════════════════════════════════
    // § Help
    // ═══════════════════════════════════════════════════════════════

    private void Help_Click(object sender, RoutedEventArgs e)
        => new HelpWindow(HelpWindow.HelpTopic.Specificites) { Owner = this }.Show();

    // ═══════════════════════════════════════════════════════════════
    // Export
    // ═══════════════════════════════════════════════════════════════

    private void ExportWordSpecif_Click(object sender, RoutedEventArgs e)
    {
        // The export covers the last result computed, not what is currently typed in the box.
        if (_wordRows.Count == 0) return;
        SaveCsv(Txt.SpecifDefaultCsvWror, sb =>
        {
            sb.AppendLine(Txt.CsvHeaderWord);
            foreach (var r in _wordRows)
                sb.AppendLine(Txt.CsvQuote + r.Partition + Txt.CsvQuoteSep + r.K + Txt.CsvFieldSep + r.SpecifStr + Txt.CsvSepQuote + r.Sign + Txt.CsvQuote);
        });
    }

    private void ExportPartSpecif_Click(object sender, RoutedEventArgs e)
    {
        if (_partRows.Count == 0) return;
        SaveCsv(Txt.SpecifDefaultCsvPart, sb =>
        {
            sb.AppendLine(Txt.CsvHeaderPart);
            foreach (var r in _partRows)
                sb.AppendLine(Txt.CsvQuote + r.Word + Txt.CsvQuoteSep + r.Total + Txt.CsvFieldSep + r.K + Txt.CsvFieldSep + r.SpecifStr + Txt.CsvSepQuote + r.Sign + Txt.CsvQuote);
        });
    }

    private void SaveCsv(string defaultName, Action<StringBuilder> write)
    {
        var d = new SaveFileDialog { Filter = Txt.LbCsvFilter, FileName = defaultName };
        // Closing or cancelling the dialog writes nothing.
        if (d.ShowDialog(this) != true) return;

        var sb = new StringBuilder();
        write(sb);
        // UTF-8 so accented corpus forms round-trip correctly.
        System.IO.File.WriteAllText(d.FileName, sb.ToString(), Encoding.UTF8);
        FooterLabel.Text = (MainWindow.IsFrenchUiStatic() ? Txt.LbSpecifCsvSaved : Txt.LbSpecifCsvSavedEn) + d.FileName;
    }
}
