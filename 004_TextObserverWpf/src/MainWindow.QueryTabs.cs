/*
 * Handles the Concordance and Collocations "Go" clicks of the main window. Both handlers read a
 * trimmed query and the shared left and right window sizes, stop early when no text source can be
 * resolved for a lexical table, await a core service, and write a plain-text report into the
 * output box. The concordance result is joined with stored annotations, filtered by the selected
 * part, shown in a grid, and broadcast to collaborators unless it came from a remote peer. The
 * collocation result may be extended by a recursive pass before it is stored and handed to the
 * shared filter-and-render step. Any exception is reported in both languages through
 * ShowOperationalError.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Controls;
using TextObserver.Core;
using TextObserver.Core.Collaboration;

namespace TextObserver.Wpf;

public partial class MainWindow
{
    // ── Concordance ───────────────────────────────────────────────────────

    private async void ConcordanceGo_Click(object sender, RoutedEventArgs e)
    {
        // The remote flag is read and cleared at once, so it applies only to this invocation. The
        // captured copy decides, after the await, whether to switch tabs and broadcast.
        bool applyingRemote = _applyingRemoteConcordance;
        _applyingRemoteConcordance = false;

        try
        {
            bool isFrench = IsFrenchUi();
            string query = ConcordanceQueryTextBox.Text?.Trim() ?? string.Empty;
            // An empty or whitespace-only query writes a prompt and returns, leaving the grid, the
            // counts and collaborators untouched.
            if (string.IsNullOrWhiteSpace(query))
            {
                OutputTextBox.Text = isFrench
                    ? "Saisissez une expression du concordancier."
                    : "Enter a concordance expression.";
                return;
            }

            // The collocation handler reads the same two text boxes, so both tools share one
            // context width.
            int left = ReadWindowSize(LeftWindowTextBox.Text, 5);
            int right = ReadWindowSize(RightWindowTextBox.Text, 5);

            string? textOverride = ResolveCorpusTextSource(InputPathTextBox.Text, true);
            // The handler stops only when no text source resolves and the input counts as a
            // lexical table. If it is not a table, the raw input path is used with a null
            // override.
            if (textOverride is null && CorpusTextSource.IsLexicalTableSafe(InputPathTextBox.Text))
            {
                OutputTextBox.Text = CorpusTextSource.NoTextSourceMessage(InputPathTextBox.Text, isFrench);
                ShowOutputTab();
                return;
            }
            // When the input path starts with the indexed-document prefix, compared
            // case-insensitively, the text after the prefix becomes CorpusId. For any other path
            // CorpusId is null. MaxLines caps the rows at 200.
            var result = await _concordanceService.BuildAsync(new ConcordanceRequest(
                InputPathTextBox.Text,
                query,
                left,
                right,
                MaxLines: 200,
                CorpusId: InputPathTextBox.Text.StartsWith(IndexedDocumentReader.Prefix, StringComparison.OrdinalIgnoreCase)
                         ? InputPathTextBox.Text[IndexedDocumentReader.Prefix.Length..]
                         : null,
                LimitStructure: ReadLimitStructure(),
                LimitAttribute: ReadLimitAttribute(),
                LimitValue: ReadLimitValue(),
                PAttribute: ReadPAttribute(),
                LimitValues: ReadLimitValues(),
                LimitExclude: ReadLimitExclude(),
                PartitionAttribute: CurrentPartitionAttribute,
                SourceCorpusPath: textOverride,
                SearchDirectories: CorpusSearchDirectories()));

            // The store is loaded before the rows are built because each row looks up its
            // annotation by a key built from its start and end token indexes. A missing store or a
            // missing entry gives an empty string.
            EnsureAnnotationStoreLoaded();
            var allRows = result.Lines.Select(l => new ConcordanceGridRow(
                l.MatchIndex,
                l.LeftContext,
                l.Keyword,
                _annotationStore?.TryGet(BuildAnnotationKey(l.StartTokenIndex, l.EndTokenIndex)) ?? string.Empty,
                l.RightContext,
                l.StartTokenIndex,
                l.EndTokenIndex,
                l.Partition)).ToList();

            // The part combo is refreshed from this result's partitions before its selection is
            // read. The unfiltered rows are kept in _concordanceAllRows.
            SyncConcordancePartCombo(allRows.Select(r => r.Partition));
            _concordanceAllRows = allRows;

            var partFilter = ConcordancePartCombo.SelectedItem as string ?? string.Empty;
            var filteredRows = FilterConcordanceRowsByPart(allRows, partFilter);

            // The keyword count shows TotalMatches from the service, while the shown count is the
            // filtered rows, so the two can differ. Each line looks like "#3 [10-11] left
            // «keyword» right".
            OutputTextBox.Text =
                $"{(isFrench ? "Concordancier" : "Concordance")}{Environment.NewLine}" +
                $"{(isFrench ? "Requête" : "Query")}: {result.Query}{Environment.NewLine}" +
                $"{(isFrench ? "Mots-clés chargés" : "Keywords")}: {result.TotalMatches}{Environment.NewLine}" +
                $"{(isFrench ? "Mots-clés affichés" : "Keywords shown")}: {filteredRows.Count}{Environment.NewLine}{Environment.NewLine}" +
                string.Join(Environment.NewLine, filteredRows.Select(l => $"#{l.MatchIndex} [{l.StartTokenIndex}-{l.EndTokenIndex}] {l.LeftContext} «{l.Keyword}» {l.RightContext}"));

            ConcordanceGrid.ItemsSource = filteredRows;
            // The frequency update gets the total match count, not the filtered count.
            UpdateConcordanceFrequency(query, result.TotalMatches);
            ConcordanceCountLabel.Text = isFrench
                ? $"{filteredRows.Count} mots-clés affichés."
                : $"{filteredRows.Count} keywords shown.";
            SetStatus(isFrench
                ? $"Concordancier mis à jour : {filteredRows.Count} mots-clés affichés."
                : $"Concordance updated: {filteredRows.Count} keywords shown.");
            // Only a local run selects the tab and broadcasts, which keeps a remotely applied
            // state from being sent back out. The broadcast task is discarded, so its faults never
            // reach the catch below.
            if (!applyingRemote)
            {
                ResultsTabControl.SelectedItem = ConcordanceTabItem;
                _ = _collab.BroadcastStateAsync(MessageTypes.Merge,
                    new ConcordanceSyncState(query, left, right, partFilter));
            }
        }
        catch (Exception ex)
        {
            // Service failures and UI errors alike end here.
            ShowOperationalError(
                "Could not build the concordance.",
                "Impossible de construire le concordancier.", ex);
        }
    }

    // ── Collocations ─────────────────────────────────────────────────────

    private async void CoocGo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            bool isFrench = IsFrenchUi();
            string query = CoocQueryTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(query))
            {
                OutputTextBox.Text = isFrench
                    ? "Saisissez un terme pour calculer les collocations."
                    : "Enter a token to compute collocations.";
                return;
            }

            // The pole box mirrors the query when that control exists.
            if (CoocTabPoleBox is not null)
                CoocTabPoleBox.Text = query;

            int left = ReadWindowSize(LeftWindowTextBox.Text, 5);
            int right = ReadWindowSize(RightWindowTextBox.Text, 5);

            string? textOverride = ResolveCorpusTextSource(InputPathTextBox.Text, true);
            if (textOverride is null && CorpusTextSource.IsLexicalTableSafe(InputPathTextBox.Text))
            {
                OutputTextBox.Text = CorpusTextSource.NoTextSourceMessage(InputPathTextBox.Text, isFrench);
                ShowOutputTab();
                return;
            }
            // Unlike the concordance request, a resolved text override replaces the input path
            // here rather than being sent separately. The minimums of 1 and the score floor of
            // negative infinity apply no score cut in this request. MaxResults caps the output at
            // 500.
            var result = await _cooccurrenceService.ComputeAsync(new CooccurrenceRequest(
                textOverride ?? InputPathTextBox.Text,
                query,
                left,
                right,
                MinFrequency: 1,
                MinCount: 1,
                MinScore: double.NegativeInfinity,
                MaxResults: 500,
                CorpusId: InputPathTextBox.Text.StartsWith(IndexedDocumentReader.Prefix, StringComparison.OrdinalIgnoreCase)
                         ? InputPathTextBox.Text[IndexedDocumentReader.Prefix.Length..]
                         : null,
                LimitStructure: ReadLimitStructure(),
                LimitAttribute: ReadLimitAttribute(),
                LimitValue: ReadLimitValue(),
                PAttribute: ReadPAttribute(),
                LimitValues: ReadLimitValues(),
                LimitExclude: ReadLimitExclude(),
                FilterList: CoocFilterListWindow.Active,
                PartitionAttribute: CurrentPartitionAttribute,
                PartFilter: ReadCoocPartFilter()));

            // The report is written before any recursive pass, so it lists first-pass lines even
            // when finalLines is replaced later.
            OutputTextBox.Text =
                $"{(isFrench ? "Collocations" : "Collocations")}{Environment.NewLine}" +
                $"{(isFrench ? "Requête" : "Query")}: {result.Query}{Environment.NewLine}" +
                $"Focus positions: {result.FocusCount}{Environment.NewLine}" +
                $"Corpus windows: {result.CorpusWindowCount}{Environment.NewLine}{Environment.NewLine}" +
                string.Join(Environment.NewLine, result.Lines.Select(l => $"{l.Token}\tcount={l.Count}\tfreq={l.Frequency}\tscore={l.Score:0.###}\tdist={l.AverageDistance:0.##}"));

            int recursivity = ReadCoocRecursivity();
            IReadOnlyList<CooccurrenceLine> finalLines = result.Lines;

            // Recursion runs only when recursivity exceeds 1 and the first pass found lines. For
            // example, a recursivity of 3 asks for depth 3, at most 40 terms per level and 8 in
            // parallel, seeded with the first-pass lines.
            if (recursivity > 1 && result.Lines.Count > 0)
            {
                ShowLoadingOverlay(isFrench
                    ? $"Récursivité ×{recursivity}…"
                    : $"Recursive pass ×{recursivity}…");
                try
                {
                    var recursive = new RecursiveCooccurrenceService(_concordanceService, _cooccurrenceService);
                    finalLines = await recursive.LinesAsync(new RecursiveCooccurrenceService.Request(
                        InputPath: textOverride ?? InputPathTextBox.Text,
                        Pole: query,
                        Depth: recursivity,
                        LeftWindow: left,
                        RightWindow: right,
                        MinCoFrequency: ReadCoocMinFrequency(),
                        PartitionAttribute: CurrentPartitionAttribute,
                        ExcludedWords: CoocFilterListWindow.Active?.Words,
                        MaxPerLevel: 40,
                        MaxParallelism: 8,
                        PartFilter: ReadCoocPartFilter()),
                        result.Lines);
                }
                finally
                {
                    // The overlay is hidden even when the recursive pass throws; the exception
                    // then reaches the outer catch.
                    HideLoadingOverlay();
                }
            }

            // The level columns follow the requested recursivity, not whether recursion actually
            // ran. With recursivity 2 and no first-pass lines, the columns still show. The slider
            // is fitted to the final lines before filtering and rendering use them.
            _cooccurrenceAllLines = finalLines;
            SetCoocLevelColumnsVisible(recursivity > 1);
            FitCoocThresholdSliderTo(finalLines);
            ApplyCooccurrenceFiltersAndRender();
            ResultsTabControl.SelectedItem = CooccurrenceTabItem;
        }
        catch (Exception ex)
        {
            // Any failure in either pass lands here, after the overlay has already been hidden.
            ShowOperationalError(
                "Could not compute collocations.",
                "Impossible de calculer les collocations.", ex);
        }
    }
}
